namespace AIPetDesktop.Infrastructure.DataReport
{
    /// <summary>
    /// Analytics reporting as the program and the storage code use it.
    /// </summary>
    public interface IDataReporter
    {
        void TrackEvent(string eventName, Dictionary<string, object>? props = null, Func<string>? customDistinctIdFun = null);
    }
}
