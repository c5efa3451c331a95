using System;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public class FilterParser<T> : IFilterParser<T>
    {
        // DateTime literals in filters are read as UTC. The config is part of the cache key, so
        // one config is kept for every parse to find the cached lambdas.
        private static readonly ParsingConfig _config = new ParsingConfig
        {
            DateTimeIsParsedAsUTC = true
        };

        public Expression<Func<T, bool>> Parse(string filter)
        {
            return FilterExpressionParser.Parse<T, bool>(_config, filter);
        }
    }
}
