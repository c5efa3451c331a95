using MongoDB.Driver;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo 
{
    /// <summary>
    /// Encapsulates filter and update parameters for <see cref="MongoDB.Driver.IMongoCollection{T}.BulkWrite(IEnumerable{WriteModel{T}}, BulkWriteOptions, CancellationToken)" />
    /// method.
    /// </summary>
    /// <typeparam name="T">The type of the model.</typeparam>
    public class MongoUpdateOperation<T> where T : class
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MongoUpdateOperation{T}" /> class.
        /// </summary>
        /// <param name="filter">Filter definition to identify the documents to update.</param>
        /// <param name="update">The update definition to use.</param>
        /// <param name="isUpsert">Used to indicate if upsert should be performed if documents specified in filter does not exist.</param>
        public MongoUpdateOperation(FilterDefinition<T> filter, UpdateDefinition<T> update, bool isUpsert)
        {
            Filter = filter;
            Update = update;
            // IsUpsert stays settable so a caller can switch an operation to upsert after
            // construction.
            IsUpsert = isUpsert;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MongoUpdateOperation{T}" /> class.
        /// </summary>
        /// <param name="filter">Filter definition to identify the documents to update.</param>
        /// <param name="update">The update definition to use.</param>
        public MongoUpdateOperation(FilterDefinition<T> filter, UpdateDefinition<T> update)
        : this(filter, update, false)
        {
        }

        /// <summary>
        /// Gets filter definition to identify the documents to update.
        /// </summary>
        public FilterDefinition<T> Filter { get; }

        /// <summary>
        /// Gets update definition to use.
        /// </summary>
        public UpdateDefinition<T> Update { get; }

        /// <summary>
        /// Gets or sets used to indicate if upsert should be performed if documents specified in filter does not exist.
        /// </summary>
        public bool IsUpsert { get; set; }

        /// <summary>
        /// Returns a <see cref="MongoDB.Driver.UpdateOneModel{TDocument}" /> composed of
        /// the current <see cref="MongoUpdateOperation{T}"/> filter, update and isUpsert fields.
        /// </summary>
        /// <returns>Returns the current <see cref="MongoUpdateOperation{T}"/> as a <see cref="MongoDB.Driver.UpdateOneModel{TDocument}"/>.</returns>
        public UpdateOneModel<T> ToUpdateOneModel()
        {
            // Each operation affects at most one matching document, even when the filter matches
            // several.
            return new UpdateOneModel<T>(Filter, Update)
            {
                IsUpsert = IsUpsert,
            };
        }
    }
}
