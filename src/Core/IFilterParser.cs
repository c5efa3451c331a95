/*
 * Turns filter text into a predicate expression over T.
 */
using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public interface IFilterParser<T>
    {
        Expression<Func<T, bool>> Parse(string filter);
    }
}
