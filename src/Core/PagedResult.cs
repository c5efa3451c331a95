using System.Collections.Generic;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Represents the resulting paginated query
    /// </summary>
    public class PagedResult<T>
    {
        /// <summary>
        /// PagedResult constructor
        /// </summary>
        public PagedResult(int count, IEnumerable<T> data)
        {
            // Count is the total across all pages, not the size of Data; the constructor does not
            // check that they agree or that data is non-null.
            Count = count;
            Data = data;
        }

        /// <summary>
        /// PagedResult constructor
        /// </summary>
        public PagedResult()
        {
            Count = 0;
            // An empty list rather than null, so callers can enumerate Data without a null check.
            Data = new List<T>();
        }

        /// <summary>
        /// Contains the total count of data matching filters
        /// </summary>
        public int Count { get; }

        /// <summary>
        /// Contains the data of the resulting page of the query
        /// </summary>
        public IEnumerable<T> Data { get; }
    }
}
