using NationalInstruments.Skyline.DataStore.Core;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    /// <summary>
    /// A MongoDB implementation of <see cref="IDataStoreConnectionProvider"/>.
    /// </summary>
    internal class MongoDataStoreConnectionProvider : IDataStoreConnectionProvider
    {
        private readonly IServiceSettings _serviceSettings;

        /// <summary>
        /// Initializes a new instance of the <see cref="MongoDataStoreConnectionProvider" /> class.
        /// </summary>
        /// <param name="serviceSettings">Settings accessor.</param>
        public MongoDataStoreConnectionProvider(IServiceSettings serviceSettings)
        {
            _serviceSettings = serviceSettings;
        }

        /// <inheritdoc />
        public ConnectionSettings GetDataStoreConnectionSettings()
        {
            // An absent setting yields an empty connection string rather than null, so
            // ConnectionSettings always receives a non-null value.
            var connectionString = _serviceSettings.GetSettingOrDefault(SettingsConstants.MongoCustomConnectionString, string.Empty);
            return new ConnectionSettings(connectionString);
        }
    }
}
