/*
 * Turns a set of property changes into one MongoDB update that sets each changed property to its
 * new value, by building one Set per change and then combining them.
 */
using MongoDB.Driver;
using System.Collections.Generic;
using NationalInstruments.Skyline.DataStore.Core;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public static class ChangesExtensions
    {
        public static UpdateDefinition<TEntry> AsMongoUpdateDefinition<TEntry>(this Changes<TEntry> changes)
        {
            var updateDefinitions = new List<UpdateDefinition<TEntry>>();

            foreach(var change in changes)
            {
                updateDefinitions.Add(Builders<TEntry>.Update.Set(change.PropertyExpression, change.Value));
            }

            // Combine merges all Set operations into a single update definition, so every change
            // is applied together.
            var update = Builders<TEntry>.Update.Combine(updateDefinitions);
            return update;
        }
    }
}
