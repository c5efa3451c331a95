/*
 * Exposes the MongoDB database that a data context works against.
 */
using MongoDB.Driver;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public interface IMongoDataContext
    {
        IMongoDatabase Database { get; }
    }
}
