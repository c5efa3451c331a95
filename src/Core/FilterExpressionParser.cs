using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using Microsoft.Extensions.Caching.Memory;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Parses text into lambdas and caches them in one process-wide cache, keyed by parsing config,
    /// filter text, types and argument values.
    /// </summary>
    public static class FilterExpressionParser
    {
        private static readonly TimeSpan _slidingExpiration = TimeSpan.FromMinutes(60);
        /// <summary>
        /// Each entry is given a size of 1, so the limit caps the cache at 10000 parsed
        /// expressions.
        /// </summary>
        private static readonly MemoryCacheOptions _cacheOptions = new MemoryCacheOptions { SizeLimit = 10000 };
        /// <summary>
        /// Static and never disposed, so the cache lives for the whole process.
        /// </summary>
        private static readonly MemoryCache _cache = new MemoryCache(_cacheOptions);

        public static Expression<Func<T, TResult>> Parse<T, TResult>(string filter)
        {
            return Parse<T, TResult>(ParsingConfig.Default, filter);
        }

        public static LambdaExpression Parse(Type itType, Type resultType, string filter, params object[] values)
        {
            return Parse(ParsingConfig.Default, itType, resultType, filter, values);
        }

        public static LambdaExpression Parse(
            ParsingConfig parsingConfig,
            Type itType,
            Type resultType,
            string filter,
            params object[] values)
        {
            // The parsing config is part of the key, so the same text parsed under different
            // configs gets an entry for each.
            var cacheKey = GetCacheKey(parsingConfig, filter, itType, resultType, values);
            var lambdaExpression = _cache.Get<LambdaExpression>(cacheKey);

            if (lambdaExpression != null)
            {
                return lambdaExpression;
            }

            // A parse failure throws before anything is cached, so bad input is re-parsed on every
            // call.
            lambdaExpression = DynamicExpressionParser.ParseLambda(parsingConfig, false, itType, resultType,
                                                                   filter, values);
            // Sliding expiration keeps entries in use alive; one idle for 60 minutes is evicted.
            var cacheEntryOptions = new MemoryCacheEntryOptions().SetSize(1).SetSlidingExpiration(_slidingExpiration);

            _cache.Set(cacheKey, lambdaExpression, cacheEntryOptions);

            return lambdaExpression;
        }

        public static Expression<Func<T, TResult>> Parse<T, TResult>(ParsingConfig parsingConfig, string filter)
        {
            // A null values array adds no values, so these keys match the other overload called
            // with no values.
            var cacheKey = GetCacheKey(parsingConfig, filter, typeof(T), typeof(TResult), null);
            var lambdaExpression = _cache.Get<Expression<Func<T, TResult>>>(cacheKey);

            if (lambdaExpression != null)
            {
                return lambdaExpression;
            }

            lambdaExpression = DynamicExpressionParser.ParseLambda<T, TResult>(parsingConfig, false, filter);
            var cacheEntryOptions = new MemoryCacheEntryOptions().SetSize(1).SetSlidingExpiration(_slidingExpiration);

            _cache.Set(cacheKey, lambdaExpression, cacheEntryOptions);

            return lambdaExpression;
        }

        /// <summary>
        /// The values themselves are kept in the key and compared with Equals, so different values
        /// that print the same text do not share a key.
        /// </summary>
        private static object GetCacheKey(ParsingConfig parsingConfig, string filter, Type itType, Type resultType, object[] values)
        {
            // Example: filter "A > 1", types Foo and Boolean, values [2, 3] give
            // (((config, "A > 1_Foo_System.Boolean"), 2), 3).
            return (values ?? Array.Empty<object>()).Aggregate<object, object>((parsingConfig, $"{filter}_{itType}_{resultType}"), (key, value) => (key, value));
        }
    }
}
