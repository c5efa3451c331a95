using System.Collections.Generic;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    /// <summary>
    /// Encapsulates common MongoDB index parameters.
    /// </summary>
    /// <typeparam name="T">The type of the model.</typeparam>
    public class MongoIndexSpecification<T>
        where T : class
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MongoIndexSpecification{T}" /> class.
        /// </summary>
        /// <param name="keysDefinition">Defines the key fields for this index.</param>
        /// <param name="name">The record key.</param>
        /// <param name="unique">If true, unique index will be created.</param>
        /// <param name="partialFilterExpression">Partial filter expression to limit index size.</param>
        public MongoIndexSpecification(
            IndexKeysDefinition<T> keysDefinition,
            string name,
            bool unique,
            FilterDefinition<T> partialFilterExpression)
        {
            // The partial filter is stored as given; the shorter constructors pass
            // FilterDefinition.Empty so it is never null from them.
            KeysDefinition = keysDefinition;
            Name = name;
            Unique = unique;
            PartialFilterExpression = partialFilterExpression;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MongoIndexSpecification{T}" /> class.
        /// </summary>
        /// <param name="keysDefinition">Defines the key fields for this index.</param>
        /// <param name="name">The record key.</param>
        /// <param name="unique">If true, unique index will be created.</param>
        public MongoIndexSpecification(
            IndexKeysDefinition<T> keysDefinition,
            string name,
            bool unique)
            : this(keysDefinition, name, unique, FilterDefinition<T>.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MongoIndexSpecification{T}" /> class.
        /// </summary>
        /// <param name="keysDefinition">Defines the key fields for this index.</param>
        /// <param name="name">The record key.</param>
        public MongoIndexSpecification(
            IndexKeysDefinition<T> keysDefinition,
            string name)
            : this(keysDefinition, name, false, FilterDefinition<T>.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MongoIndexSpecification{T}" /> class.
        /// </summary>
        /// <param name="indexSpecification"> The <see cref="IndexSpecification{T}"/> that will be used create the <see cref="MongoIndexSpecification{T}"/>.</param>
        public MongoIndexSpecification(IndexSpecification<T> indexSpecification)
            : this(CreateIndexKeysDefinitionFromKeySelectors(indexSpecification.KeySelectors), indexSpecification.Name, indexSpecification.IsUnique, FilterDefinition<T>.Empty)
        {
        }

        /// <summary>
        /// Gets a definition of the keys for this index.
        /// </summary>
        public IndexKeysDefinition<T> KeysDefinition { get; }

        /// <summary>
        /// Gets the name of the index.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets a value indicating whether gets or sets a flag indicating whether
        /// the specified key should be unique.
        /// </summary>
        public bool Unique { get; }

        /// <summary>
        /// Gets an expression used to filter which types of record are to be included in this index.
        /// </summary>
        public FilterDefinition<T> PartialFilterExpression { get; }

        /// <summary>
        /// Key order in the combined index follows the enumeration order of the selectors, which
        /// matters for compound index use and sort coverage.
        /// </summary>
        private  static IndexKeysDefinition<T> CreateIndexKeysDefinitionFromKeySelectors(IEnumerable<IndexKeySelector<T>> keySelectors)
        {
                var builder = Builders<T>.IndexKeys;
                var list =  new List<IndexKeysDefinition<T>>();
                foreach (var keySelector in keySelectors)
                {
                    IndexKeysDefinition<T> keysDefinition;
                    // Any order value other than Ascending becomes a descending key.
                    if (keySelector.Properties.OrderBy == IndexKeyOrderBy.Ascending)
                    {
                        keysDefinition = builder.Ascending(keySelector.Selector);
                    }
                    else
                    {
                        keysDefinition = builder.Descending(keySelector.Selector);
                    }
                    list.Add(keysDefinition);
                }

                // With a single selector the combined definition behaves as that one key.
                return builder.Combine(list);
        }
    }
}
