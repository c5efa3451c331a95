/*
 * Stores and reads typed settings by string key, including a read that falls back to a default.
 */
namespace NationalInstruments.Skyline.DataStore
{
    public interface IServiceSettings
    {
        void AddSetting<T>(string key, T value);

        T GetSetting<T>(string key);

        T GetSettingOrDefault<T>(string key, T defaultValue);
    }
}
