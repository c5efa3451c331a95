/*
 * Collects property-and-value pairs for an update, each kept as a Change whose expression returns
 * object. Add and AddRange return the same instance, so calls can be chained one after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public class Changes<TEntry> : IEnumerable<Change<TEntry>>
    {
        private List<Change<TEntry>> _changes = new List<Change<TEntry>>();

        public Changes<TEntry> Add<TField>(Expression<Func<TEntry, TField>> propertyExpression, TField value)
        {
            Expression<Func<TEntry, object>> expression;
            // A body of another type, such as int, is wrapped in a Convert to object, so every
            // stored expression has the same Func<TEntry, object> shape; e.g. x => x.Count becomes
            // x => (object)x.Count.
            if (!IsExpressionBodyOfTypeObject(propertyExpression))
            {
                expression = Expression.Lambda<Func<TEntry, object>>(
                    Expression.Convert(propertyExpression.Body, typeof(object)), propertyExpression.Parameters);
            }
            else
            {
                // Here the body already returns object, so the lambda is reused as it is.
                expression = propertyExpression as Expression<Func<TEntry, object>>;
            }

            // If the cast above yields null, nothing is added.
            if (expression != null)
            {
                _changes.Add(new Change<TEntry>(expression, value));
            }

            return this;
        }

        private bool IsExpressionBodyOfTypeObject<TField>(Expression<Func<TEntry, TField>> expression)
        {
            return expression.Body.Type == typeof(object);
        }

        public Changes<TEntry> AddRange(Changes<TEntry> changes)
        {
            // Appends the other collection's entries in their order. The Change objects are
            // shared, not copied.
            _changes.AddRange(changes);
            return this;
        }

        public IEnumerator<Change<TEntry>> GetEnumerator() => _changes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _changes.GetEnumerator();
    }
}
