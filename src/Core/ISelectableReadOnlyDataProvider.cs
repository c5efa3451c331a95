/*
 * Adds to the read-only provider overloads that apply a selector to each matching item, so callers
 * receive TResult values instead of whole entries. Filtering, sorting and paging take the same
 * forms as in the base interface.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public interface ISelectableReadOnlyDataProvider<T> : IReadOnlyDataProvider<T>
    {
        Task<IEnumerable<TResult>> Get<TResult>(Expression<Func<T, bool>> match,
                                                Expression<Func<T, TResult>> selector);

        Task<IEnumerable<TResult>> Get<TResult>(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy,
                                                Expression<Func<T, TResult>> selector);

        Task<IEnumerable<TResult>> Get<TResult>(Expression<Func<T, bool>> match, PaginationQuery pagination,
                                                Expression<Func<T, TResult>> selector);

        Task<IEnumerable<TResult>> Get<TResult>(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy,
                                                PaginationQuery pagination, Expression<Func<T, TResult>> selector);

        /// <summary>
        /// Projects every item, with no filter applied.
        /// </summary>
        Task<IEnumerable<TResult>> GetAll<TResult>(Expression<Func<T, TResult>> selector);
    }
}
