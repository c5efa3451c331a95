/*
 * Converts connection settings to MongoDB client settings by parsing only the connection string;
 * the database name and other fields are not read here.
 */
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public static class ConnectionSettingsExtensions
    {
        public static MongoClientSettings AsMongoClientSettings(this ConnectionSettings connectionSettings)
        {
            return MongoClientSettings.FromConnectionString(connectionSettings.ConnectionString);
        }

    }
}
