using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    /// <summary>
    /// Modifies Linq expression based on a resource allowed member access rights, that is,
    /// for each property in the resulting projection an additional expression is added to
    /// project the property only if the resource is allowed to read that property based
    /// on the policy defined on the <paramref name="resourcesGroupedByMemberAccessRights"/>.
    /// </summary>
    /// <typeparam name="T">Type of the resource we are checking policy in.</typeparam>
    public class QueryProjectionPolicyVisitor<T> : ExpressionVisitor
    {
        private readonly ResourcesByMemberAccessRights<T> _resourcesGroupedByMemberAccessRights;

        private string _propertyAccess = null;

        /// <summary>
        /// Gets the checks for each property in the projection to be done after fetching data
        /// following allowed access policies. Maps a key of type <see cref="string"/> to a <see cref="ISet{string}"/>.
        /// </summary>
        /// <remarks>
        /// This is intended to be used to filter resulting fetched data accordingly, by
        /// checking if a given allowed member resource to be projected can be found in
        /// the resulting checks. If not projected.
        /// The key is the property/member name, and the value is the set containing resources
        /// allowed to include the property/member on the projection.
        /// </remarks>
        public IDictionary<string, ISet<string>> Checks { get; } = new Dictionary<string, ISet<string>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryProjectionPolicyVisitor{T}"/> class.
        /// </summary>
        /// <param name="resourcesGroupedByMemberAccessRights">Contains resources that have access
        /// to read specific members of the resource class.</param>
        public QueryProjectionPolicyVisitor(ResourcesByMemberAccessRights<T> resourcesGroupedByMemberAccessRights)
        {
            _resourcesGroupedByMemberAccessRights = resourcesGroupedByMemberAccessRights;
        }

        /// <summary>
        /// Project only allowed members for specific resources based on access policy.
        /// </summary>
        /// <param name="expression">An expression to be modified based on allowed member access policies.</param>
        /// <returns>A modified expression to only project allowed members based on resource access policies.</returns>
        public LambdaExpression Execute(LambdaExpression expression)
        {
            // Visiting only fills Checks; the expression itself is returned unchanged.
            Visit(expression);
            return expression;
        }

        /// <inheritdoc />
        protected override MemberAssignment VisitMemberAssignment(MemberAssignment node)
        {
            // Reset per assignment so a projected value with no member access adds no check.
            _propertyAccess = null;

            Visit(node.Expression);

            if (_propertyAccess is not null)
            {
                var resources = _resourcesGroupedByMemberAccessRights.GetResourcesThatCanAccessMember(_propertyAccess);
                // Add throws if the same target member is assigned twice in one projection.
                Checks.Add(node.Member.Name, resources);
            }

            return node;
        }

        /// <inheritdoc />
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            if (IsGetItemMethodCall(node))
            {
                // For indexer access the key text becomes the policy lookup name; a constant key is
                // read by its value, so a string key has no quotes.
                _propertyAccess = (node.Arguments[0] as ConstantExpression)?.Value?.ToString() ?? node.Arguments[0].ToString();
            }

            if (node.Object != null)
            {
                // Arguments are not visited, so members used only as method arguments add no
                // check.
                Visit(node.Object);
            }

            return node;
        }

        /// <inheritdoc />
        protected override Expression VisitMember(MemberExpression node)
        {
            // Visiting inward overwrites the name, so for x.A.B the outermost recorded access wins
            // as A.
            _propertyAccess = node.Member.Name;
            return Visit(node.Expression);
        }

        private bool IsGetItemMethodCall(MethodCallExpression node)
        {
            return node.Method.Name == "get_Item" && node.Arguments.Count == 1;
        }
    }
}
