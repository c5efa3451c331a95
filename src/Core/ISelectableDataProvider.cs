namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Write operations together with typed projections.
    /// </summary>
    public interface ISelectableDataProvider<T> : IDataProvider<T>, ISelectableReadOnlyDataProvider<T>
    {
    }
}
