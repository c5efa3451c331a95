/*
 * Creates MongoDB-backed connection providers, handing the given service settings unchanged to
 * each new MongoDataStoreConnectionProvider.
 */
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;

#nullable enable

namespace NationalInstruments.Skyline.DataStore
{
    public class DataStoreConnectionProviderFactory : IDataStoreConnectionProviderFactory
    {
        public IDataStoreConnectionProvider CreateMongoDataStoreConnectionProvider(IServiceSettings serviceSettings)
        {
            return new MongoDataStoreConnectionProvider(serviceSettings);
        }
    }
}
