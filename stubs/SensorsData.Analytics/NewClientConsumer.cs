// Stand-in for the SensorsData analytics SDK's consumer: queues records and POSTs them as one JSON
// array to the server URL on Flush, when bulkSize records wait, and every flushIntervalMs. A failed
// send calls ICallback.OnFailed and appends the records, one JSON line each, to the local log file.
using System.Net.Http.Json;
using System.Text.Json;

namespace SensorsData.Analytics
{
    public class NewClientConsumer
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string _serverUrl;
        private readonly string _localLogFile;
        private readonly int _bulkSize;
        private readonly ICallback _callback;
        private readonly List<Dictionary<string, object>> _queue = new List<Dictionary<string, object>>();
        private readonly object _sendLock = new object();
        private readonly Timer _timer;
        private readonly int _maxCacheSize;

        /// <param name="maxCacheSize">Most records kept waiting; older ones are dropped past it.</param>
        public NewClientConsumer(string serverUrl, string localLogFile, int bulkSize, int flushIntervalMs, ICallback callback, ScheduledStyle style, int maxCacheSize)
        {
            _serverUrl = serverUrl;
            _localLogFile = localLogFile;
            _bulkSize = bulkSize;
            _callback = callback;
            _maxCacheSize = maxCacheSize;
            _timer = new Timer(_ => Flush(), null, flushIntervalMs, flushIntervalMs);
        }

        public void Send(Dictionary<string, object> record)
        {
            bool full;
            lock (_queue)
            {
                _queue.Add(record);
                if (_queue.Count > _maxCacheSize)
                {
                    _queue.RemoveAt(0);
                    _callback?.OnFailed(new FailedData(FailedData.TYPE_OTHER_ERROR, "cache is full, the oldest record was dropped"));
                }
                full = _queue.Count >= _bulkSize;
            }
            if (full)
            {
                Task.Run(Flush);
            }
        }

        /// <summary>Sends every waiting record now.</summary>
        public void Flush()
        {
            lock (_sendLock)
            {
                List<Dictionary<string, object>> batch;
                lock (_queue)
                {
                    batch = new List<Dictionary<string, object>>(_queue);
                    _queue.Clear();
                }
                if (batch.Count == 0)
                {
                    return;
                }
                try
                {
                    if (string.IsNullOrEmpty(_serverUrl))
                    {
                        throw new InvalidOperationException("the server url is empty");
                    }
                    using var response = _http.PostAsJsonAsync(_serverUrl, batch).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    try
                    {
                        File.AppendAllLines(_localLogFile, batch.Select(r => JsonSerializer.Serialize(r)));
                    }
                    catch (IOException)
                    {
                    }
                    _callback?.OnFailed(new FailedData(FailedData.TYPE_SEND_ERROR, ex.Message));
                }
            }
        }

        /// <summary>Stops the timer and sends what waits.</summary>
        public void Close()
        {
            _timer.Dispose();
            Flush();
        }
    }
}
