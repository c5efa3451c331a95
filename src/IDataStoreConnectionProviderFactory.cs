/*
 * Creates a MongoDB connection provider from service settings and returns it through the general
 * connection-provider interface.
 */
using NationalInstruments.Skyline.DataStore.Core;

namespace NationalInstruments.Skyline.DataStore
{
    public interface IDataStoreConnectionProviderFactory
    {
        public IDataStoreConnectionProvider CreateMongoDataStoreConnectionProvider(IServiceSettings serviceSettings);
    }
}
