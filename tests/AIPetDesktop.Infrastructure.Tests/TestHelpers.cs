/*
 * Supplies the fakes these tests plug into the infrastructure code. AnalyticsListener accepts HTTP
 * posts on a free loopback port, takes each body as a JSON array and keeps every element.
 * TestAppContext gives the static URL, version and channel that a reporter reads. The callback,
 * reporter and logger classes store what they are handed in lists. LocalStorageConfig sets up a
 * temporary folder holding a bucket and hands it out as the storage endpoint.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AIPetDesktop.Infrastructure.App;
using AIPetDesktop.Infrastructure.CloudObjectStorage;
using AIPetDesktop.Infrastructure.DataReport;
using Microsoft.Extensions.Logging;
using SensorsData.Analytics;

namespace AIPetDesktop.Infrastructure.Tests;

/// <summary>
/// A loopback HTTP listener that collects the analytics records posted to it.
/// </summary>
public sealed class AnalyticsListener : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<JsonElement> _records = new();

    public AnalyticsListener()
    {
        // Port 0 makes the OS pick a free port; the probe is stopped so HttpListener can bind the
        // same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Receive runs in the background for the listener's whole life; its task is discarded.
        _ = Task.Run(Receive);
    }

    public string Url { get; }

    public List<JsonElement> Records
    {
        // Returns a copy taken under the lock, so callers can enumerate it while Receive keeps
        // adding.
        get { lock (_records) return _records.ToList(); }
    }

    private async Task Receive()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // After Dispose closes the listener this call throws, and returning ends the loop.
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                // Each body must be a JSON array; Clone gives elements that do not depend on the
                // parsed document.
                var batch = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement;
                lock (_records) _records.AddRange(batch.EnumerateArray().Select(r => r.Clone()));
            }
            // Closing the response answers the sender so its request completes.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// The program's context as the tests set it; the server URL is read when a reporter is made.
/// </summary>
public class TestAppContext : IAppContext
{
    /// <summary>
    /// Shared by every reporter built on this context; it starts empty.
    /// </summary>
    public static string SensorsServerUrl { get; set; } = "";
    public static string AppVersion => "1.2.3";
    public static string AppChannel => "test";
}

public class FailedCallback : ICallback
{
    public List<FailedData> Failures { get; } = new();
    public void OnFailed(FailedData failedData) => Failures.Add(failedData);
}

public class RecordingReporter : IDataReporter
{
    public List<(string name, Dictionary<string, object>? props)> Events { get; } = new();

    public void TrackEvent(string eventName, Dictionary<string, object>? props = null, Func<string>? customDistinctIdFun = null)
    {
        lock (Events) Events.Add((eventName, props));
    }
}

public class RecordingLogger<T> : ILogger<T>
{
    public List<(LogLevel level, string message)> Entries { get; } = new();
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // The formatter turns state and exception into the stored message text.
        lock (Entries) Entries.Add((logLevel, formatter(state, exception)));
    }
}

/// <summary>
/// Credentials for the storage stand-in: its endpoint is a temporary folder with one bucket.
/// </summary>
public sealed class LocalStorageConfig : ICloudObjectStorageConfigProvider, IDisposable
{
    public LocalStorageConfig(string provider)
    {
        // CreateTempSubdirectory adds a random suffix, so each instance gets its own root; the
        // bucket folder's name matches IMStorageBucket.
        Root = Directory.CreateTempSubdirectory("cos-test").FullName;
        Directory.CreateDirectory(Path.Combine(Root, "bucket"));
        Config = new CloudObjectStorageConfig { Provider = provider, EndPoint = Root, AK = "ak", SK = "sk", SecurityToken = "token", Region = "local", IMStorageBucket = "bucket", Duration = 3600 };
    }

    public string Root { get; }
    public CloudObjectStorageConfig Config { get; }

    public Task<CloudObjectStorageConfig> GetCloudObjectStorageConfig() => Task.FromResult(Config);

    /// <summary>
    /// A recursive delete removes the root and everything written beneath it.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}
