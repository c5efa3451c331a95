/*
 * Supplies the ConnectionSettings used to reach the data store.
 */
namespace NationalInstruments.Skyline.DataStore.Core
{
    public interface IDataStoreConnectionProvider
    {
        ConnectionSettings GetDataStoreConnectionSettings();
    }
}
