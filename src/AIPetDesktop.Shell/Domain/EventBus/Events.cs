using Prism.Events;

namespace AIPetDesktop.Domain.EventBus
{
    /// <summary>A setting was written: its key and new value.</summary>
    public class SettingChanedEvent : PubSubEvent<TaggedKeyValueEntry>
    {
    }

    /// <summary>A page reported a successful sign-in.</summary>
    public class LogInEvent : PubSubEvent
    {
    }

    public class OpenPerformanceWindowEvent : PubSubEvent
    {
    }

    /// <summary>A page reported an analytics event: its name and properties.</summary>
    public class DataReportEvent : PubSubEvent<(string, Dictionary<string, object?>)>
    {
    }

    /// <summary>The Intel AI SDK was switched on (true) or off.</summary>
    public class IntelSdkEnabledChangeEvent : PubSubEvent<bool>
    {
    }

    /// <summary>Open the partner home window on this page (empty: no page).</summary>
    public class OpenHomeWindowEvent : PubSubEvent<string>
    {
    }

    public class TaggedKeyValueEntry
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }
}
