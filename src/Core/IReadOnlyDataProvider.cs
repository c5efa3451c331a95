/*
 * Reads the items that match a predicate, optionally sorted and paged, and counts them.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public interface IReadOnlyDataProvider<T>
    {
        Task<IEnumerable<T>> Get(Expression<Func<T, bool>> match);

        Task<IEnumerable<T>> Get(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy);

        Task<IEnumerable<T>> Get(Expression<Func<T, bool>> match, PaginationQuery pagination);

        Task<IEnumerable<T>> Get(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy,
                                 PaginationQuery pagination);

        Task<IEnumerable<T>> GetAll();

        Task<long> Count(Expression<Func<T, bool>> match);

        Task<long> CountAll();

        /// <summary>
        /// Unlike the typed overloads, this one takes the sort order as text and a projection
        /// lambda that shapes each result, so items come back as object.
        /// </summary>
        Task<IEnumerable<object>> Get(Expression<Func<T, bool>> filter, string orderBy,
                                      PaginationQuery paginationQuery, LambdaExpression projection);
    }
}
