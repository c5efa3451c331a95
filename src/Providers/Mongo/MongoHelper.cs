using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    /// <summary>
    /// Mongo Driver specific utility functions.
    /// </summary>
    public static class MongoHelper
    {
        /// <summary>
        /// Helper method that builds a single sort definition clause.
        /// </summary>
        /// <param name="orderBy">Identifies the model field to be used for sort.</param>
        /// <param name="orderByDescending">Boolean flag that signals if ordering should be descending.
        /// If descending is false, ascending ordering is assumed.
        /// </param>
        /// <typeparam name="T">A mongodb CLR model type.</typeparam>
        /// <returns>MongoDB driver specific sort definition object.</returns>
        public static SortDefinition<T> BuildMongoDbSortDefinition<T>(string orderBy, bool orderByDescending)
        {
            SortDefinition<T> sortDefinition = null;
            // Null or empty orderBy returns a null sort definition, which callers treat as no
            // ordering.
            if (!string.IsNullOrEmpty(orderBy))
            {
                sortDefinition = orderByDescending
                    ? Builders<T>.Sort.Descending(orderBy)
                    : Builders<T>.Sort.Ascending(orderBy);
            }

            return sortDefinition;
        }

        /// <summary>
        /// Adds filter clause for fields with _id values specified in given list.
        /// This helper can be used to retrieve multiple records identified by a list of _ids.
        /// </summary>
        /// <param name="objectIds">ID(s) to add as filter clause.</param>
        /// <typeparam name="T">A mongodb CLR model type.</typeparam>
        /// <returns>MongoDB driver specific filter definition object.</returns>
        public static FilterDefinition<T> BuildMongoDbIdsFilter<T>(List<string> objectIds)
        {
            // No ids yields an empty document filter, which matches every record rather than none.
            if (objectIds == null || !objectIds.Any())
            {
                return new BsonDocument();
            }

            var objectIdList = new List<BsonObjectId>();
            foreach (var objectId in objectIds)
            {
                try
                {
                    // Each id must parse as an ObjectId; one bad entry aborts the whole filter
                    // instead of being skipped.
                    var id = ObjectId.Parse(objectId);
                    objectIdList.Add(id);
                }
                catch (Exception exception) when (exception is BsonException || exception is FormatException)
                {
                    // The offending string is carried on the exception so callers can report which
                    // id failed.
                    throw new InvalidObjectIdException(
                        "Invalid id format.",
                        objectId);
                }
            }

            // Ids are compared as ObjectId values, so a string-typed _id would never match this
            // filter.
            return Builders<T>.Filter.In("_id", objectIdList);
        }
    }
}
