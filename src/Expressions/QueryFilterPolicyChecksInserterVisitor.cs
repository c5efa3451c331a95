using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    /// <summary>
    /// Modifies the visited expression by adding additional criteria to any boolean operation
    /// ensuring that only select resources can access select members in a provided resource class.
    /// </summary>
    /// <typeparam name="T">Type of the resource we are checking policy in.</typeparam>
    internal class QueryFilterPolicyChecksInserterVisitor<T> : ExpressionVisitor
    {
        private readonly ResourcesByMemberAccessRights<T> _resourcesGroupedByMemberAccessRights;

        private readonly Expression<Func<T, string>> _resourceIdProperty;

        /// <summary>
        /// Holds the innermost boolean expressions being rebuilt; the top is the one receiving
        /// policy checks from member accesses beneath it.
        /// </summary>
        private Stack<Expression> ExpressionsToBePatched { get; set; }

        /// <summary>
        /// Holds the ancestors of the current node so a boolean node can see what contains it.
        /// </summary>
        private Stack<Expression> ParentExpressions { get; set; }

        private ParameterExpression _lambdaParameterExpression;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryFilterPolicyChecksInserterVisitor{T}"/> class.
        /// </summary>
        /// <param name="resourcesGroupedByMemberAccessRights">Contains resources that have access to read specific members of the resource class.</param>
        /// <param name="idProperty">The property on what <typeparamref name="T"/> class to identify the resource id.</param>
        public QueryFilterPolicyChecksInserterVisitor(
            ResourcesByMemberAccessRights<T> resourcesGroupedByMemberAccessRights,
            Expression<Func<T, string>> idProperty)
        {
            _resourcesGroupedByMemberAccessRights = resourcesGroupedByMemberAccessRights;
            _resourceIdProperty = idProperty;

            ExpressionsToBePatched = new Stack<Expression>();
            ParentExpressions = new Stack<Expression>();
        }

        /// <summary>
        /// Adds policy checks to the provided filter expression to ensure that the query results
        /// do not contain records that the defined policy says cannot be read.
        /// </summary>
        /// <param name="expression">Lambda expression containing a filter.</param>
        /// <returns>Lambda expression containing additional member accesses based on policy checks.</returns>
        public LambdaExpression InsertPolicyChecksInExpression(LambdaExpression expression)
        {
            // Only the first lambda parameter counts as the resource, so members of other
            // parameters get no checks.
            _lambdaParameterExpression = expression.Parameters.First();
            return Visit(expression) as LambdaExpression;
        }

        /// <summary>Visits the <see cref="T:System.Linq.Expressions.Expression" />.</summary>
        /// <param name="node">The expression to visit.</param>
        /// <returns>The modified expression, if it or any subexpression was modified; otherwise, returns the original expression.</returns>
        public override Expression Visit(Expression node)
        {
            if (node == null)
            {
                return node;
            }

            // The node is pushed before its children are visited so member accesses below can wrap
            // it in checks.
            if (NeedsPolicyChecks(node))
            {
                ExpressionsToBePatched.Push(node);
            }

            ParentExpressions.Push(node);
            var result = base.Visit(node);
            ParentExpressions.Pop();

            // NeedsPolicyChecks is evaluated again after the parent stack was restored, so it
            // gives the same answer as before and the push and pop stay paired.
            if (NeedsPolicyChecks(node))
            {
                var expressionToBePatched = ExpressionsToBePatched.Pop();
                // A changed top means checks were added; they wrap the visited result, so checks
                // added beneath it (e.g. in a nested lambda) are kept.
                if (expressionToBePatched != node)
                {
                    return WrapVisitedResult(expressionToBePatched, node, result);
                }
            }

            return result;
        }

        private static Expression WrapVisitedResult(Expression patched, Expression node, Expression result)
        {
            // The patched tree is a chain of AndAlso(check, ...) ending in the original node.
            return patched == node
                ? result
                : Expression.AndAlso(((BinaryExpression)patched).Left, WrapVisitedResult(((BinaryExpression)patched).Right, node, result));
        }

        private bool NeedsPolicyChecks(Expression node)
        {
            // Booleans under an equality, Equals call or cast are skipped so checks wrap the whole
            // comparison, not its operand; constants need none.
            return node.Type == typeof(bool) &&
                   node.NodeType != ExpressionType.Constant &&
                   (!TryGetParent(out var parent) || !IsBooleanComparisonOrCast(parent));
        }

        private static bool IsBooleanComparisonOrCast(Expression node)
        {
            return node.NodeType is ExpressionType.Equal or ExpressionType.NotEqual || IsEqualsCall(node) ||
                   node.NodeType == ExpressionType.Convert;
        }

        /// <summary>
        /// Checks whether the <see cref="Expression"/> is an Equals call (i.e. <code>a.Equals(b)</code>).
        /// </summary>
        /// <param name="parent">The expression being checked.</param>
        /// <returns><c>True</c> if the provided <see cref="Expression"/> is an Equals call; otherwise <c>false</c>.</returns>
        private static bool IsEqualsCall(Expression parent)
        {
            return parent.NodeType == ExpressionType.Call && ((MethodCallExpression)parent).Method.Name == "Equals";
        }

        private bool TryGetParent(out Expression node)
        {
            return ParentExpressions.TryPeek(out node);
        }

        /// <inheritdoc />
        protected override Expression VisitMember(MemberExpression node)
        {
            return ExpressionsToBePatched.Count == 0
                ? base.VisitMember(node)
                : IsRootMemberExpression(node)
                    ? AddPolicyCheckToCurrentBooleanExpression(node)
                    : base.VisitMember(node);
        }

        /// <summary>
        /// Checks whether this is a root expression (there isn't any other expression access this one).
        /// </summary>
        /// <param name="node">The expression to be evaluated.</param>
        /// <returns><c>true</c> if the expresion is a root expression; otherwise <c>false</c>.</returns>
        private bool IsRootMemberExpression(MemberExpression node)
        {
            // Only direct properties of the lambda parameter are checked; nested paths like x.A.B
            // are checked once, at x.A, and static members have no owner to check.
            return node.Member.MemberType == MemberTypes.Property && node.Expression?.NodeType == ExpressionType.Parameter && node.Expression == _lambdaParameterExpression;
        }

        /// <summary>
        /// Creates a policy check so that the member specified in <paramref name="node"/> can only
        /// be read by resources allowed by policy to do so.
        /// </summary>
        /// <param name="node">The member being checked for policy.</param>
        /// <returns>A <see cref="MethodCallExpression"/> to assert policy checks.</returns>
        private Expression CreateIsAllowedCall(MemberExpression node)
        {
            var resources = _resourcesGroupedByMemberAccessRights.GetResourcesThatCanAccessMember(node.Member);
            // Builds resources.Contains(id) with the resource id taken from the current lambda
            // parameter, so it is evaluated per record.
            return Expression.Call(
                Expression.Constant(resources),
                typeof(HashSet<string>).GetMethod(nameof(HashSet<string>.Contains)),
                new[] { ParameterReplacerVisitor.ReplaceParameterInExpression(_resourceIdProperty.Body, _lambdaParameterExpression) });
        }

        /// <summary>
        /// Adds policy checks to the current expression to ensure user is allowed access to read this resource member.
        /// </summary>
        /// <param name="node">A <see cref="MemberExpression"/> containing information about the class resource member.</param>
        /// <returns>The <paramref name="node"/> provided.</returns>
        private Expression AddPolicyCheckToCurrentBooleanExpression(MemberExpression node)
        {
            if (ExpressionsToBePatched.Count == 0)
            {
                throw new InvalidOperationException();
            }

            var lastExpression = ExpressionsToBePatched.Pop();
            // The check goes first so AndAlso short-circuits; several members give nested ANDs,
            // e.g. Allowed(B) && (Allowed(A) && cond).
            ExpressionsToBePatched.Push(Expression.AndAlso(CreateIsAllowedCall(node), lastExpression));
            return node;
        }
    }
}
