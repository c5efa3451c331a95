/*
 * Two forms of a sort request: one with a typed key expression over T, the other with the key
 * given as text. Both sort ascending unless orderDescending is true.
 */
using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public class OrderByQuery<T>
    {
        public OrderByQuery(Expression<Func<T, object>> orderBy)
        {
            OrderBy = orderBy;
            OrderDescending = false;
        }

        public OrderByQuery(Expression<Func<T, object>> orderBy, bool orderDescending)
        {
            OrderBy = orderBy;
            OrderDescending = orderDescending;
        }

        public Expression<Func<T, object>> OrderBy { get; }
        public bool OrderDescending { get; }
    }

    public class OrderByQuery
    {
        public OrderByQuery(string orderBy)
        {
            OrderBy = orderBy;
            OrderDescending = false;
        }

        public OrderByQuery(string orderBy, bool orderDescending)
        {
            OrderBy = orderBy;
            OrderDescending = orderDescending;
        }

        /// <summary>
        /// The text is stored as given and is not parsed or checked here.
        /// </summary>
        public string OrderBy { get; }
        public bool OrderDescending { get; }
    }
}
