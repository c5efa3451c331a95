/*
 * Describes one key of an index: an expression that picks a property of T, plus the key's sort
 * direction, which is ascending unless stated otherwise.
 */
using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public enum IndexKeyOrderBy
    {
        Ascending,
        Descending
    }

    public class IndexKeySelectorProperties
    {
        public IndexKeySelectorProperties()
        {
            OrderBy = IndexKeyOrderBy.Ascending;
        }

        public IndexKeySelectorProperties(IndexKeyOrderBy orderBy)
        {
            OrderBy = orderBy;
        }

        public IndexKeyOrderBy OrderBy { get; set; }
    }

    public class IndexKeySelector<T>
    {
        public IndexKeySelector(Expression<Func<T, object>> selector)
        {
            Selector = selector;
            Properties = new IndexKeySelectorProperties();
        }

        public IndexKeySelector(
            Expression<Func<T, object>> selector, IndexKeySelectorProperties properties)
        {
            Selector = selector;
            // The properties object is stored as given; a null here is not replaced by a default.
            Properties = properties;
        }

        public Expression<Func<T, object>> Selector { get; private set; }
        /// <summary>
        /// Properties stays settable after construction, unlike Selector.
        /// </summary>
        public IndexKeySelectorProperties Properties { get; set; }
    }
}
