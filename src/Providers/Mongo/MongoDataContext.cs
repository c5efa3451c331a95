/*
 * Holds the MongoDB client settings and database name taken from connection settings, and opens
 * the database only on first use. The Database getter creates a MongoClient and an IMongoDatabase
 * once, then returns the same cached instance on every later call.
 */
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public class MongoDataContext : IMongoDataContext
    {
        private readonly MongoClientSettings _clientSettings;
        private readonly string _databaseName;

        private IMongoDatabase _database;

        public MongoDataContext(ConnectionSettings connectionSettings)
        {
            // Parsing happens here, so an invalid connection string fails at construction rather
            // than on the first database access.
            _clientSettings = connectionSettings.AsMongoClientSettings();
            _databaseName = connectionSettings.Database;
        }

        private MongoCredential Credential => _clientSettings.Credential;
        public IMongoDatabase Database
        {
            get
            {
                this.EstablishDatabaseConnectionIfNoneExists();
                return _database;
            }
        }

        private void EstablishDatabaseConnectionIfNoneExists()
        {
            // Once _database is set, later calls reuse it instead of creating another client.
            if(_database != null)
            {
                return;
            }
            var mongoClient = new MongoClient(_clientSettings);
            _database = mongoClient.GetDatabase(_databaseName);
        }
    }
}
