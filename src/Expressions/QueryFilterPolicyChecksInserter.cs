using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    /// <summary>
    /// Contains a method to add additional checks on a provided lambda expression.
    /// </summary>
    public static class QueryFilterPolicyChecksInserter
    {
        /// <summary>
        /// Adds policy checks to the provided filter expression to ensure that the query results
        /// do not contain records that the defined policy says cannot be read.
        /// </summary>
        /// <typeparam name="T">The type of resource we are doing checks for. (e.g. Measurement, TestStand, etc.).</typeparam>
        /// <param name="expression">A <see cref="LambdaExpression"/> containing a filter.</param>
        /// <param name="resourcesGroupedByMemberAccessRights">Contains resources that have access to read specific members of the resource class.</param>
        /// <param name="idProperty">The property on what <typeparamref name="T"/> class to identify the resource id.</param>
        /// <returns>A <see cref="LambdaExpression"/> containing the policy checks for every conditional present in the filter.</returns>
        public static LambdaExpression InsertPolicyChecksInFilter<T>(LambdaExpression expression, ResourcesByMemberAccessRights<T> resourcesGroupedByMemberAccessRights, Expression<Func<T, string>> idProperty)
        {
            // A new visitor is made per call because the visitor keeps per-walk stack state.
            return new QueryFilterPolicyChecksInserterVisitor<T>(resourcesGroupedByMemberAccessRights, idProperty).InsertPolicyChecksInExpression(expression);
        }
    }
}
