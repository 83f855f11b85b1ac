/*
 * Checks what the reporter sends by reading the records as they arrive at a loopback listener.
 * Each test points the static server URL at a fresh AnalyticsListener and drives the reporter or
 * its tracker. It then flushes, polls the listener and asserts on the JSON fields. NewReporter
 * must set the URL before it builds the reporter, because the reporter reads it only then. Some
 * tests put their own SensorsDataTracker into the reporter's sensorsDataTracker field, so they
 * choose the target URL, the failure callback and when the tracker is disposed.
 */
using System.Text.Json;
using AIPetDesktop.Infrastructure.DataReport;
using AIPetDesktop.Infrastructure.Device;

namespace AIPetDesktop.Infrastructure.Tests;

// The server URL is static per reporter type, so these tests run one after another.
public sealed class SensorsDataReporterTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets its own listener on its
    /// own port, and Dispose closes it.
    /// </summary>
    private readonly AnalyticsListener _server = new();

    public void Dispose() => _server.Dispose();

    private SensorsDataReporter<TestAppContext> NewReporter(string serverUrl)
    {
        // The reporter reads this static when it is constructed, so it must be set first; each
        // test overwrites the value left by the one before.
        TestAppContext.SensorsServerUrl = serverUrl;
        return new SensorsDataReporter<TestAppContext>(null);
    }

    /// <summary>
    /// Polls up to 100 times at 20 ms, about two seconds, and stops as soon as count records have
    /// arrived. On timeout it returns whatever came, so the assertion reports the real count, which
    /// may also be larger than count.
    /// </summary>
    private List<JsonElement> WaitForRecords(int count)
    {
        for (var i = 0; i < 100 && _server.Records.Count < count; i++)
        {
            Thread.Sleep(20);
        }
        return _server.Records;
    }

    private static JsonElement Props(JsonElement record) => record.GetProperty("properties");

    [Fact]
    public void An_event_carries_common_public_and_caller_properties()
    {
        var reporter = NewReporter(_server.Url);

        reporter.TrackPublicProperty(PublicPropertyEnum.PetDisplayMode, "desktop");
        // The list value is expected to arrive as the JSON text "[1,2]", not as an array.
        reporter.TrackEvent("OpenChat", new Dictionary<string, object> { ["from"] = "tray", ["tags"] = new List<int> { 1, 2 } });
        reporter.Flush();

        var record = Assert.Single(WaitForRecords(1));
        Assert.Equal("track", record.GetProperty("type").GetString());
        Assert.Equal("OpenChat", record.GetProperty("event").GetString());
        Assert.Equal(DeviceInfoManager.GetNativeDeviceId(), record.GetProperty("distinct_id").GetString());
        Assert.Equal("1.2.3", Props(record).GetProperty("$app_version").GetString());
        Assert.Equal("desktop", Props(record).GetProperty("pet_display_mode").GetString());
        Assert.Equal("tray", Props(record).GetProperty("from").GetString());
        Assert.Equal("[1,2]", Props(record).GetProperty("tags").GetString());
        // Before any sign-up, the device id is the distinct id and the login flag is false.
        Assert.False(Props(record).GetProperty("$is_login_id").GetBoolean());
    }

    [Fact]
    public void Caller_properties_win_over_public_ones_and_null_values_are_dropped()
    {
        var reporter = NewReporter(_server.Url);

        reporter.TrackPublicProperty(PublicPropertyEnum.PetDisplayMode, "desktop");
        // null! gets past the nullable warning so a null value reaches the reporter; the test
        // expects that key to be missing from the record.
        reporter.TrackEvent("SwitchMode", new Dictionary<string, object> { ["pet_display_mode"] = "suspended", ["gone"] = null! });
        reporter.Flush();

        var props = Props(Assert.Single(WaitForRecords(1)));
        Assert.Equal("suspended", props.GetProperty("pet_display_mode").GetString());
        Assert.False(props.TryGetProperty("gone", out _));
    }

    [Fact]
    public void The_login_flag_and_distinct_id_follow_TrackSignUp()
    {
        var reporter = NewReporter(_server.Url);

        reporter.TrackSignUp("user-1");
        reporter.TrackEvent("LoggedIn");
        // A null id is expected to log out: the next event goes back to the device id with the
        // login flag false.
        reporter.TrackSignUp(null!);
        reporter.TrackEvent("LoggedOut");
        reporter.Flush();

        // The test expects three records, not four, so the null sign-up sends no record of its
        // own.
        var records = WaitForRecords(3);
        Assert.Equal(3, records.Count);
        Assert.Equal("track_signup", records[0].GetProperty("type").GetString());
        Assert.Equal("user-1", records[0].GetProperty("distinct_id").GetString());
        Assert.Equal(DeviceInfoManager.GetNativeDeviceId(), records[0].GetProperty("original_id").GetString());
        Assert.Equal("user-1", records[1].GetProperty("distinct_id").GetString());
        Assert.True(Props(records[1]).GetProperty("$is_login_id").GetBoolean());
        Assert.Equal(DeviceInfoManager.GetNativeDeviceId(), records[2].GetProperty("distinct_id").GetString());
        Assert.False(Props(records[2]).GetProperty("$is_login_id").GetBoolean());
    }

    [Fact]
    public void User_profile_set_once_append_and_increment_reach_the_server()
    {
        var reporter = NewReporter(_server.Url);

        reporter.SetUserProfile(new() { [UserPropertyEnum.Language] = "zh" });
        reporter.SetUserProfileOnce(new() { [UserPropertyEnum.FirstStartTime] = "2026-12-14 10:00:00" });
        reporter.SetUserProfileAppend(new() { ["games"] = new List<string> { "chess" } });
        reporter.SetUserProfileIncrement(new() { ["start_count"] = 1 });
        reporter.Flush();

        var records = WaitForRecords(4);
        // The types arrive in call order, so the reporter keeps queued records in order across
        // profile operations.
        Assert.Equal(new[] { "profile_set", "profile_set_once", "profile_append", "profile_increment" }, records.Select(r => r.GetProperty("type").GetString()));
        Assert.Equal("zh", Props(records[0]).GetProperty("language").GetString());
        Assert.Equal("2026-12-14 10:00:00", Props(records[1]).GetProperty("first_start_time").GetString());
        Assert.Equal("chess", Props(records[2]).GetProperty("games")[0].GetString());
        Assert.Equal(1, Props(records[3]).GetProperty("start_count").GetInt32());
        // Profile records carry no event field.
        Assert.False(records[0].TryGetProperty("event", out _));
    }

    [Fact]
    public void Nothing_is_sent_while_the_server_url_is_empty()
    {
        // The reporter's own URL is empty while the injected tracker points at the live listener,
        // so an empty listener shows that the reporter forwards nothing.
        var reporter = NewReporter("");
        var tracker = new SensorsDataTracker();
        tracker.Init("device", _server.Url, new FailedCallback(), "log.data", new Dictionary<string, object>());
        reporter.sensorsDataTracker = tracker;

        reporter.TrackEvent("Ignored");
        reporter.SetUserProfile(new() { [UserPropertyEnum.Language] = "zh" });
        reporter.Flush();
        tracker.Flush();

        // Absence cannot be polled for, so a fixed wait gives any stray send time to arrive.
        Thread.Sleep(200);
        Assert.Empty(_server.Records);
    }

    [Fact]
    public void A_failed_send_reaches_the_callers_failure_callback()
    {
        var closedUrl = _server.Url;
        // Closing the listener first leaves a URL where nothing answers, so the send must fail.
        _server.Dispose();
        var logFile = Path.GetTempFileName();
        var callback = new FailedCallback();
        var tracker = new SensorsDataTracker();
        tracker.Init("device", closedUrl, callback, logFile, new Dictionary<string, object>());

        tracker.TrackEvent("Lost", null);
        tracker.Flush();

        // The assertion runs straight after Flush, so the failure must reach the callback before
        // Flush returns.
        Assert.Contains(callback.Failures, f => f.Type == SensorsData.Analytics.FailedData.TYPE_SEND_ERROR);
        File.Delete(logFile);
    }

    [Fact]
    public void Dispose_sends_what_waits_and_nothing_is_sent_after_it()
    {
        var reporter = NewReporter(_server.Url);
        var callback = new FailedCallback();
        var tracker = new SensorsDataTracker();
        tracker.Init("device", _server.Url, callback, "log.data", new Dictionary<string, object>());
        reporter.sensorsDataTracker = tracker;

        reporter.TrackEvent("Before");
        // Disposing is expected to send the waiting "Before" event. The later "After" call is
        // refused and reported as an other-error failure rather than sent.
        tracker.Dispose();
        reporter.TrackEvent("After");

        Thread.Sleep(200);
        var record = Assert.Single(_server.Records);
        Assert.Equal("Before", record.GetProperty("event").GetString());
        Assert.Contains(callback.Failures, f => f.Type == SensorsData.Analytics.FailedData.TYPE_OTHER_ERROR);
    }
}
