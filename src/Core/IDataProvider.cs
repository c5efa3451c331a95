/*
 * Extends the read-only provider with writes: inserts, plus update, delete and replace of the
 * items a predicate matches, each returning a long count, and index setup.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public interface IDataProvider<T> : IReadOnlyDataProvider<T>
    {
        Task Insert(T newItem);

        Task Insert(IEnumerable<T> newItems);

        Task<long> Update(Expression<Func<T, bool>> match, Changes<T> changes);

        Task<long> Delete(Expression<Func<T, bool>> match);

        Task<long> Replace(Expression<Func<T, bool>> match, T newItem);

        Task CreateOrUpdateIndexes(IEnumerable<IndexSpecification<T>> indexSpecifications);
    }
}
