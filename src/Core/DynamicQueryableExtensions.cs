using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Adds overloads that take a transform, which can rewrite the parsed lambda before it reaches
    /// the query provider.
    /// </summary>
    public static class DynamicQueryableExtensions
    {
        /// <summary>
        /// Creates a projection query from a selector string.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="selector">An expression like 'IntProp' or as anonymous type like 'new (IntProp, StringProp)'.</param>
        /// <param name="selectExpressionTransform">A transform to pass the lambda expression after parsing.</param>
        /// <param name="args">Optional parameters to the selector</param>
        /// <returns>Queryable after projection.</returns>
        public static IQueryable Select(this IQueryable source, string selector, Func<LambdaExpression, LambdaExpression> selectExpressionTransform, params object[] args)
        {
            // Throws ArgumentException, not ArgumentNullException, with an empty message; callers
            // catching by type should expect this.
            if (source == null)
            {
                throw new ArgumentException(String.Empty, nameof(source));
            }

            if (String.IsNullOrEmpty(selector))
            {
                throw new ArgumentException(String.Empty, nameof(selector));
            }

            // Uses the shared default config, so DateTime text is not forced to UTC here, unlike
            // FilterParser.
            var config = ParsingConfig.Default;
            // Result type is null, so the parser infers it from the selector, for example an
            // anonymous type for 'new (A, B)'.
            var selectorLambda = FilterExpressionParser.Parse(config, source.ElementType, null, selector, args);

            // The args are passed on but only used by the parse above.
            return source.Select(selectorLambda, selectExpressionTransform, args);
        }

        /// <summary>
        /// Creates a projection query from a lambda expression
        /// </summary>
        /// <param name="source"></param>
        /// <param name="selectorLambda">An lambda expression like 'it.IntProp' or as anonymous type like '(IntProp, StringProp)'.</param>
        /// <param name="selectExpressionTransform">A transform to pass the lambda expression.</param>
        /// <param name="args">Optional parameters to the selector</param>
        /// <returns>Queryable after projection.</returns>
        public static IQueryable Select(this IQueryable source, LambdaExpression selectorLambda, Func<LambdaExpression, LambdaExpression> selectExpressionTransform, params object[] args)
        {
            // The transform runs before the Select call is built, so its returned body type
            // decides the projection's element type.
            if (selectExpressionTransform != null)
            {
                selectorLambda = selectExpressionTransform(selectorLambda);
            }

            // Builds Queryable.Select<TSource, TResult> by hand because the result type is only
            // known at runtime.
            var methodCallExpression = Expression.Call(
                typeof(Queryable),
                nameof(Queryable.Select),
                new Type[] { source.ElementType, selectorLambda.Body.Type },
                source.Expression,
                Expression.Quote(selectorLambda));

            Expression optimizationCandidateExpression = methodCallExpression;

            // Allow query optimizer.
            if (ExtensibilityPoint.QueryOptimizer != null)
            {
                // The library's global optimizer hook, if set, may rewrite the whole call before
                // the provider sees it.
                optimizationCandidateExpression = ExtensibilityPoint.QueryOptimizer(optimizationCandidateExpression);
            }

            return source.Provider.CreateQuery(optimizationCandidateExpression);
        }

        /// <summary>Constructs an expression tree from the specified predicate expression, and passes it to the query provider for execution.</summary>
        /// <param name="source">An <see cref="T:System.Linq.IQueryable" /> to call Where on.</param>
        /// <param name="config">The <see cref="T:System.Linq.Dynamic.ParsingConfig" /> to use while parsing the predicate.</param>
        /// <param name="predicate">An expression tree that represents a Boolean condition.</param>
        /// <param name="filterExpressionTransform">A transform to pass the lambda expression after parsing.</param>
        /// <returns>An <see cref="T:System.Linq.IQueryable" /> that contains elements from the input sequence that satisfy the condition, specified by the predicate parameter.</returns>
        public static IQueryable Where<T>(this IQueryable source, ParsingConfig config, string predicate, Func<LambdaExpression, LambdaExpression> filterExpressionTransform)
        {
            // Parsed lambdas come from a shared cache, so the transform must return a new
            // expression rather than rely on mutating the cached one.
            var lambdaExpression = FilterExpressionParser.Parse<T, bool>(config, predicate);

            if (filterExpressionTransform != null)
            {
                // The transform must return an Expression<Func<T, bool>>; any other lambda type
                // makes this cast throw InvalidCastException.
                lambdaExpression = (Expression<Func<T, bool>>)filterExpressionTransform(lambdaExpression);
            }

            return System.Linq.Dynamic.Core.DynamicQueryableExtensions.Where(source, lambdaExpression);
        }

        /// <summary>Constructs an expression tree from the specified predicate expression, and passes it to the query provider for execution.</summary>
        /// <param name="source">An <see cref="T:System.Linq.IQueryable" /> to call Where on.</param>
        /// <param name="predicate">An expression tree that represents a Boolean condition.</param>
        /// <param name="filterExpressionTransform">A transform to pass the lambda expression after parsing.</param>
        /// <returns>An <see cref="T:System.Linq.IQueryable" /> that contains elements from the input sequence that satisfy the condition, specified by the predicate parameter.</returns>
        public static IQueryable Where<T>(this IQueryable source, string predicate, Func<LambdaExpression, LambdaExpression> filterExpressionTransform)
        {
            return Where<T>(source, ParsingConfig.Default, predicate, filterExpressionTransform);
        }
    }
}
