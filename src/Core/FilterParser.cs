using System;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public class FilterParser<T> : IFilterParser<T>
    {
        public Expression<Func<T, bool>> Parse(string filter)
        {
            // DateTime literals in filters are read as UTC. The config is not part of the cache
            // key, so a parse of the same text with another config may be returned instead.
            var config = new ParsingConfig
            {
                DateTimeIsParsedAsUTC = true
            };
            return FilterExpressionParser.Parse<T, bool>(config, filter);
        }
    }
}
