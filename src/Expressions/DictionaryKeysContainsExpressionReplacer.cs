using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    /// <summary>
    /// On an expression, search for x => [IDictionary{TKey, TValue}/IDictionary{TKey, IDictionary{TKey, TValue}}].Keys.Contains(parameter) and replaces it with x => [IDictionary{TKey, TValue}/IDictionary{TKey, IDictionary{TKey, TValue}}].ContainsKey(parameter).
    /// </summary>
    /// <typeparam name="TKey">The key type for the dictionary.</typeparam>
    /// <typeparam name="TValue">The value type for the dictionary.</typeparam>
    public class DictionaryKeysContainsExpressionReplacer<TKey, TValue> : ExpressionVisitor
    {
        /// <summary>
        /// Replaces `dictionary.Keys.Contains(parameter)` with `dictionary.ContainsKey(parametrer)` in a given Linq expression.
        /// </summary>
        /// <param name="expression">The expression who will have its subExpressions modified.</param>
        /// <returns>An <see cref="Expression"/>.</returns>
        public Expression Modify(Expression expression)
        {
            return Visit(expression);
        }

        /// <inheritdoc />
        /// <param name="node">The Expression to look into for x => [IDictionary{TKey, TValue}/IDictionary{TKey, IDictionary{TKey, TValue}}].Keys.Contains(parameter).</param>
        /// <returns>An expression where if there were any matches in the visited node, it has been replaced by an x => [IDictionary{TKey, TValue}/IDictionary{TKey, IDictionary{TKey, TValue}}].ContainsKey(parameter).</returns>
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            if (TryReplaceKeysContain(node, out var expression))
            {
                // The rewritten call is visited further so nested dictionary accesses inside it
                // are also rewritten.
                return base.VisitMethodCall((MethodCallExpression)expression);
            }

            return base.VisitMethodCall(node);
        }

        private static bool TryReplaceKeysContain(MethodCallExpression node, out Expression expression)
        {
            expression = null;
            if (!IsKeysContain(node, out var member, out var constant))
            {
                return false;
            }

            // ContainsKey is resolved by name on the dictionary expression, so the dictionary type
            // must expose that method.
            expression = Expression.Call(member, "ContainsKey", null, constant);
            return true;
        }

        private static bool IsKeysContain(MethodCallExpression node, out Expression member, out Expression constant)
        {
            member = null;
            constant = null;
            if (node.Method.Name != "Contains")
            {
                return false;
            }

            // The static Enumerable.Contains form takes the keys as its first argument; the keys
            // collection's own Contains, which newer frameworks bind to, has them as its object.
            IList<Expression> arguments = node.Object == null ? node.Arguments : node.Arguments.Prepend(node.Object).ToList();
            if (arguments.Count != 2)
            {
                return false;
            }

            Expression keysExpression = arguments[0];
            if (keysExpression.NodeType != ExpressionType.MemberAccess)
            {
                return false;
            }

            var memberExpression = keysExpression as MemberExpression;
            MemberInfo memberInfo = memberExpression?.Member;

            // ReflectedType must be exactly one of the two concrete Dictionary shapes;
            // interface-typed or derived dictionaries are not rewritten.
            if (memberInfo == null
                || (memberInfo.ReflectedType != typeof(Dictionary<TKey, TValue>)
                    && memberInfo.ReflectedType != typeof(Dictionary<TKey, Dictionary<TKey, TValue>>))
                || memberInfo.Name != "Keys")
            {
                return false;
            }

            member = memberExpression.Expression;
            constant = arguments[1];

            // A key argument of another type, such as a boxed or converted value, leaves the node
            // unchanged.
            return constant.Type == typeof(TKey);
        }
    }
}
