using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    /// <summary>
    /// An Expression visitor that replaces all the <see cref="ParameterExpression"/>
    /// in the visited expression to a provided expression.
    /// </summary>
    internal class ParameterReplacerVisitor : ExpressionVisitor
    {
        private ParameterReplacerVisitor(ParameterExpression replaceWith)
        {
            ReplaceWith = replaceWith;
        }

        private ParameterExpression ReplaceWith { get; }

        /// <inheritdoc/>
        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Every parameter is replaced, so this suits only expressions with a single lambda
            // parameter.
            return ReplaceWith;
        }

        /// <summary>
        /// Replaces all the <see cref="ParameterExpression"/>s in the provide <see cref="Expression"/>
        /// with the provided <see cref="ParameterExpression"/>.
        /// </summary>
        /// <param name="expression">The <see cref="Expression"/> containing the <see cref="ParameterExpression"/>s
        /// that will be replaced with <paramref name="newParameter"/>.</param>
        /// <param name="newParameter">The <see cref="ParameterExpression"/> that will replace all the
        /// <see cref="ParameterExpression"/>s present inside <paramref name="expression"/>.</param>
        /// <returns>An <see cref="Expression"/> where all the <see cref="ParameterExpression"/>s have been replaced with <paramref name="newParameter"/>.</returns>
        public static Expression ReplaceParameterInExpression(Expression expression, ParameterExpression newParameter)
        {
            return new ParameterReplacerVisitor(newParameter).Visit(expression);
        }
    }
}
