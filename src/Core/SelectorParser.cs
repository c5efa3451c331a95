/*
 * Turns selector text into a lambda from T to TResult, using the shared parser's default config
 * and its process-wide cache.
 */
using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public interface ISelectorParser<T>
    {
        public Expression<Func<T, TResult>> Parse<TResult>(string selector);
    }

    public class SelectorParser<T> : ISelectorParser<T>
    {
        public Expression<Func<T, TResult>> Parse<TResult>(string selector)
        {
            return FilterExpressionParser.Parse<T, TResult>(selector);
        }
    }
}
