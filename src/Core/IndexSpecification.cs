/*
 * Builds a named index definition from key selectors and a uniqueness flag. Callers chain the
 * Builder's methods and then call Build. Build is the only way to create a specification, since
 * its constructor is private and only the nested Builder can reach it.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public class IndexSpecification<T>
    {
        private IndexSpecification(IEnumerable<IndexKeySelector<T>> keySelectors, bool isUnique, string name)
        {
            // Copies the builder's list, so changing the builder after Build leaves the built
            // spec's selectors as they were.
            KeySelectors = new List<IndexKeySelector<T>>(keySelectors);
            IsUnique = isUnique;
            Name = name;
        }

        public IEnumerable<IndexKeySelector<T>> KeySelectors { get; private set; }
        public bool IsUnique { get; private set; }
        public string Name { get; private set; }

        public class Builder
        {
            private List<IndexKeySelector<T>> _keySelectors;
            private bool _isUnique;
            private string _name;

            public Builder()
            {
                _keySelectors = new List<IndexKeySelector<T>>();
                _isUnique = false;
            }

            public IndexSpecification<T> Build()
            {
                // A name is required: if WithName is never called, or is passed null or an empty
                // string, Build throws. The order of the other builder calls does not matter.
                if (String.IsNullOrEmpty(_name))
                {
                    throw new ArgumentException("The name of an index can not be null or empty.");
                }

                // Selectors are kept in the order they were added; nothing checks for an empty
                // list or for duplicates.
                return new IndexSpecification<T>(_keySelectors, _isUnique, _name);
            }

            public Builder AddKeySelector(IndexKeySelector<T> selector)
            {
                _keySelectors.Add(selector);
                return this;
            }

            public Builder ExtendSelectors(IEnumerable<IndexKeySelector<T>> selectors)
            {
                // Appends the selectors in their given order; passing a null sequence makes
                // List.AddRange throw.
                _keySelectors.AddRange(selectors);
                return this;
            }

            public Builder WithUnique(bool unique)
            {
                // Calling WithUnique or WithName again overwrites the earlier value.
                _isUnique = unique;
                return this;
            }

            public Builder WithName(string name)
            {
                _name = name;
                return this;
            }
        }
    }
}
