/*
 * Pairs an expression naming a property of an entry with the value to give it. Changes builds
 * these, and it boxes value-typed property bodies to object first.
 */
using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public class Change<TEntry>
    {
        public Expression<Func<TEntry, object>> PropertyExpression { get; protected set; }
        public object Value { get; protected set; }

        public Change(Expression<Func<TEntry, object>> propertyExpression, object value)
        {
            PropertyExpression = propertyExpression;
            Value = value;
        }
    }
}
