// Stand-in for the SensorsData analytics SDK: only the calls SensorsDataTracker makes. It builds
// each record (type, event, distinct id, time, super properties + properties) and hands it to
// NewClientConsumer, which batches the records and POSTs them as a JSON array to the server URL.
namespace SensorsData.Analytics
{
    public class SensorsAnalytics
    {
        private readonly NewClientConsumer _consumer;
        private Dictionary<string, object> _superProperties = new Dictionary<string, object>();

        /// <param name="enableTimeFree">Not used: each record takes the time it is made.</param>
        public SensorsAnalytics(NewClientConsumer consumer, bool enableTimeFree)
        {
            _consumer = consumer;
        }

        /// <summary>Properties added to every later track record.</summary>
        public void RegisterSuperPropperties(Dictionary<string, object> properties)
        {
            var merged = new Dictionary<string, object>(_superProperties);
            foreach (var item in properties)
            {
                merged[item.Key] = item.Value;
            }
            _superProperties = merged;
        }

        public void Track(string distinctId, string eventName, Dictionary<string, object> properties)
        {
            Send("track", distinctId, eventName, WithSuperProperties(properties), null);
        }

        /// <summary>Links the anonymous id to the login id.</summary>
        public void TrackSignUp(string loginId, string anonymousId)
        {
            Send("track_signup", loginId, "$SignUp", WithSuperProperties(null), anonymousId);
        }

        public void ProfileSet(string distinctId, Dictionary<string, object> properties) => Send("profile_set", distinctId, null, properties, null);

        public void ProfileSetOnce(string distinctId, Dictionary<string, object> properties) => Send("profile_set_once", distinctId, null, properties, null);

        public void ProfileIncrement(string distinctId, Dictionary<string, object> properties) => Send("profile_increment", distinctId, null, properties, null);

        public void ProfileAppend(string distinctId, Dictionary<string, object> properties) => Send("profile_append", distinctId, null, properties, null);

        public void Flush() => _consumer.Flush();

        public void Shutdown() => _consumer.Close();

        private Dictionary<string, object> WithSuperProperties(Dictionary<string, object>? properties)
        {
            var merged = new Dictionary<string, object>(_superProperties);
            foreach (var item in properties ?? new Dictionary<string, object>())
            {
                merged[item.Key] = item.Value;
            }
            return merged;
        }

        /// <summary>
        /// Only an empty distinct id is rejected in this stub, whereas the SensorsData SDK also
        /// checks event and property names and adds its own preset properties, such as the library
        /// name, to each record; none of those are added here.
        /// </summary>
        private void Send(string type, string distinctId, string? eventName, Dictionary<string, object>? properties, string? originalId)
        {
            if (string.IsNullOrEmpty(distinctId))
            {
                throw new ArgumentException("distinct id is empty", nameof(distinctId));
            }
            var props = new Dictionary<string, object>(properties ?? new Dictionary<string, object>());
            var record = new Dictionary<string, object>
            {
                ["type"] = type,
                ["distinct_id"] = distinctId,
                ["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["properties"] = props
            };
            if (eventName != null)
            {
                record["event"] = eventName;
            }
            if (originalId != null)
            {
                record["original_id"] = originalId;
            }
            _consumer.Send(record);
        }
    }

    public enum ScheduledStyle
    {
        /// <summary>Sends on a timer of its own.</summary>
        NEW
    }

    public interface ICallback
    {
        void OnFailed(FailedData failedData);
    }

    public class FailedData
    {
        public const string TYPE_OTHER_ERROR = "other_error";
        public const string TYPE_SEND_ERROR = "send_error";

        public FailedData(string type, string message)
        {
            Type = type;
            Message = message;
        }

        public string Type { get; }
        public string Message { get; }
    }
}
