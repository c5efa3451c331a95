using System;
using System.Linq.Expressions;
using System.Reflection;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    /// <summary>
    /// Contains helper generation methods to create <see cref="MemberEqualsToValueExpression{TMemberType}"/>(S) from an expression tree.
    /// </summary>
    public static class MemberEqualsToValueExpression
    {
        /// <summary>
        /// Parses an expression to represent a member equals to value.
        /// </summary>
        /// <param name="memberEqualsValueLambdaExpression">A lambda expression representing a member with a value.</param>
        /// <param name="memberLambdaExpression">The expression representing a class with a member.</param>
        /// <typeparam name="TClass">An object type.</typeparam>
        /// <typeparam name="TMember">The member type.</typeparam>
        /// <returns>An instance of the MemberEqualsToValueExpression class.</returns>
        public static MemberEqualsToValueExpression<TMember> FromLinqExpression<TClass, TMember>(
            Expression<Func<TClass, bool>> memberEqualsValueLambdaExpression,
            Expression<Func<TClass, TMember>> memberLambdaExpression)
        {
            var bodyExpression = memberEqualsValueLambdaExpression.Body;
            // Only a single equality is accepted; combined conditions such as AndAlso throw.
            if (bodyExpression.NodeType != ExpressionType.Equal)
            {
                throw new NotSupportedException();
            }

            var binaryExpression = bodyExpression as BinaryExpression;

            var memberAccess = RemoveConvert(binaryExpression.Left) as MemberExpression;
            var memberEqualTo = binaryExpression.Right;

            // The member may sit on either side, so x.A == 5 and 5 == x.A are both accepted.
            if (memberAccess == null)
            {
                memberAccess = RemoveConvert(binaryExpression.Right) as MemberExpression;
                memberEqualTo = binaryExpression.Left;
            }

            if (memberAccess == null)
            {
                throw new NotSupportedException();
            }

            var memberName = GetMember(memberLambdaExpression.Body).Name;

            // The compared member must be the one the second lambda names; any other member is
            // rejected.
            if (memberAccess.Member.Name != memberName)
            {
                throw new NotSupportedException();
            }

            try
            {
                // The other operand is compiled and run to get a constant, so it must not
                // reference the lambda parameter.
                var convert = Expression.Convert(memberEqualTo, typeof(TMember));
                var lambda = Expression.Lambda<Func<TMember>>(convert);
                var function = lambda.Compile();
                return new MemberEqualsToValueExpression<TMember>(memberAccess.Member.Name, function.Invoke());
            }
            catch (Exception)
            {
                throw new NotSupportedException();
            }
        }

        private static Expression RemoveConvert(Expression expression)
        {
            // An enum member is compared through a conversion to its underlying type.
            return expression.NodeType == ExpressionType.Convert ? (expression as UnaryExpression).Operand : expression;
        }

        private static MemberInfo GetMember(Expression memberExpression)
        {
            // Convert wrappers are unwrapped, e.g. a boxed value-type member selected as object.
            if (memberExpression.NodeType == ExpressionType.Convert)
            {
                return GetMember((memberExpression as UnaryExpression).Operand);
            }

            if (memberExpression.NodeType == ExpressionType.MemberAccess)
            {
                return (memberExpression as MemberExpression).Member;
            }

            throw new NotSupportedException();
        }
    }

    /// <summary>
    ///  An expression tree promising to result in member equals to value when executed.
    /// </summary>
    /// <typeparam name="TMember">The member type.</typeparam>
    public class MemberEqualsToValueExpression<TMember>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MemberEqualsToValueExpression{TMemberType}"/> class.
        /// </summary>
        /// <param name="memberName">The memberName.</param>
        /// <param name="value">The value.</param>
        public MemberEqualsToValueExpression(string memberName, TMember value)
        {
            MemberName = memberName;
            Value = value;
        }

        /// <summary>
        /// Gets the member name.
        /// </summary>
        public string MemberName { get; }

        /// <summary>
        /// Gets the value of the member.
        /// </summary>
        public TMember Value { get; }
    }
}
