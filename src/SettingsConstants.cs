/*
 * Holds the settings key for a custom MongoDB connection string.
 */
namespace NationalInstruments.Skyline.DataStore
{
    public static class SettingsConstants
    {
        public const string MongoCustomConnectionString = "Mongo.CustomConnectionString";
    }
}
