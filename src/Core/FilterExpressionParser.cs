using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using Microsoft.Extensions.Caching.Memory;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Parses text into lambdas and caches them in one process-wide cache, keyed by filter text,
    /// types and argument values.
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
            // The parsing config is not part of the key: the same text parsed under different
            // configs shares one entry, and the first parse wins.
            var cacheKey = GetCacheKey(filter, itType, resultType, values);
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
            // A null values array adds an empty suffix, so these keys end in "_" and match the
            // other overload called with no values.
            var cacheKey = GetCacheKey(filter, typeof(T), typeof(TResult), null);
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
        /// Values are joined using their ToString output, so different values that print the same
        /// text share a key.
        /// </summary>
        private static string GetCacheKey(string filter, Type itType, Type resultType, object[] values)
        {
            string valueString = null;
            if (values != null)
            {
                valueString = string.Join(",", values);
            }

            // Example: filter "A > 1", types Foo and Boolean, values [2, 3] give "A >
            // 1_Foo_System.Boolean_2,3".
            return $"{filter}_{itType}_{resultType}_{valueString}";
        }
    }
}
