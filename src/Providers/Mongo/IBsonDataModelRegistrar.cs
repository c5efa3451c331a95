/*
 * Contract for a single call that registers a data model.
 */
namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public interface IBsonDataModelRegistrar
    {
        void RegisterModel();
    }
}
