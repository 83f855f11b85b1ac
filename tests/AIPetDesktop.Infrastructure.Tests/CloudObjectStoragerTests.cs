/*
 * Tests CloudObjectStorager against LocalStorageConfig, a folder-backed provider, with a reporter
 * and a logger that record what they receive. Each test gets a storager from NewStorager, which
 * uses the shared _storage unless another provider is given; Dispose disposes the shared storage.
 * The tests cover round trips for both providers, ETags, retries on 404, retrying an upload after
 * a failed read, fetching credentials again after failures, and the single failure report once
 * upload retries run out.
 */
using System.Security.Cryptography;
using System.Text;
using AIPetDesktop.Infrastructure.CloudObjectStorage;
using AIPetDesktop.Infrastructure.DataReport;
using Microsoft.Extensions.Logging;

namespace AIPetDesktop.Infrastructure.Tests;

public sealed class CloudObjectStoragerTests : IDisposable
{
    /// <summary>
    /// The shared storage uses the "volc" provider; the theory below makes its own for each
    /// provider.
    /// </summary>
    private readonly LocalStorageConfig _storage = new("volc");
    private readonly RecordingReporter _reporter = new();
    private readonly RecordingLogger<CloudObjectStorager> _logger = new();

    private CloudObjectStorager NewStorager(ICloudObjectStorageConfigProvider? storage = null) => new(_logger, storage ?? _storage, _reporter);

    public void Dispose() => _storage.Dispose();

    [Theory]
    [InlineData("aliyun")]
    [InlineData("volc")]
    public async Task Upload_then_download_into_memory_returns_the_content(string provider)
    {
        // A separate storage per provider, disposed when the test ends.
        using var storage = new LocalStorageConfig(provider);
        var storager = NewStorager(storage);

        var put = await storager.UploadAsync("pics/cat.jpeg", new MemoryStream(Encoding.UTF8.GetBytes("meow")), CancellationToken.None, meta: new() { ["owner"] = "me" });
        using var downloaded = await storager.Download("LoadCat", "pics/cat.jpeg", retryWhen404: null);

        Assert.NotNull(put);
        Assert.Equal("meow", Encoding.UTF8.GetString(downloaded.ToArray()));
        // BucketName is the bucket of the config, which LocalStorageConfig names "bucket".
        Assert.Equal("bucket", storager.BucketName);
        Assert.Contains(_reporter.Events, e => e.name == "TosInitResult" && (bool)e.props!["is_success"]);
        Assert.Contains(_reporter.Events, e => e.name.StartsWith("TosUpload") && (string)e.props!["key"] == "pics/cat.jpeg");
    }

    [Fact]
    public async Task Download_to_file_gives_the_etag_and_an_unchanged_etag_gives_false_without_retry()
    {
        var storager = NewStorager();
        await storager.UploadAsync("data.bin", new MemoryStream(new byte[] { 1, 2, 3 }), CancellationToken.None);
        // Downloads into a subfolder of the storage root.
        var path = Path.Combine(_storage.Root, "out", "data.bin");

        var (success, eTag) = await storager.Download("data.bin", path, bucket: null);
        var again = await storager.Download("data.bin", path + ".2", eTag: eTag);

        Assert.True(success);
        // Here the ETag is the uppercase hex MD5 of the content.
        Assert.Equal(Convert.ToHexString(MD5.HashData(new byte[] { 1, 2, 3 })), eTag);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
        // An unchanged ETag gives (false, "") and writes no file, yet it logs no error.
        Assert.Equal((false, ""), again);
        Assert.False(File.Exists(path + ".2"));
        Assert.DoesNotContain(_logger.Entries, e => e.level == LogLevel.Error);
    }

    [Fact]
    public async Task A_missing_key_is_tried_retryWhen404_times_and_gives_null()
    {
        var storager = NewStorager();
        var started = DateTime.UtcNow;

        // retryWhen404 of 5 means five attempts in all before null is returned.
        var result = await storager.Download("LoadMissing", "missing.txt", retryWhen404: 5);

        Assert.Null(result);
        // Four 100 ms waits between five attempts, and one failure event for the whole call.
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromMilliseconds(390));
        Assert.Single(_reporter.Events, e => e.name == TrackEvents.GetTosEvent("LoadMissing"));
        // One warning and one error are logged for the whole call, not one per attempt.
        Assert.Single(_logger.Entries, e => e.level == LogLevel.Warning);
        Assert.Single(_logger.Entries, e => e.level == LogLevel.Error);
    }

    [Fact]
    public async Task An_upload_retried_after_a_partial_read_stores_the_whole_content()
    {
        var storager = NewStorager();

        // The first attempt fails after reading 4 bytes. The test passes only if the retry sends
        // the stream again from its start instead of from byte 4.
        var put = await storager.UploadAsync("broken.bin", new BreaksOnceStream(Encoding.UTF8.GetBytes("the whole picture")), CancellationToken.None);

        Assert.NotNull(put);
        Assert.Equal("the whole picture", File.ReadAllText(Path.Combine(_storage.Root, "bucket", "broken.bin")));
    }

    /// <summary>Gives its content four bytes a read; the second read of all throws once.</summary>
    private sealed class BreaksOnceStream(byte[] content) : MemoryStream(content)
    {
        private bool _broken;

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            // Position is above 0 only after a read, so the second read throws, and only once.
            // Later reads work, including those after the stream is rewound.
            if (!_broken && Position > 0)
            {
                _broken = true;
                throw new IOException("connection reset");
            }
            // Capping each read at 4 bytes forces several reads: the 17 bytes of "the whole
            // picture" take five reads.
            return base.ReadAsync(buffer[..Math.Min(buffer.Length, 4)], ct);
        }
    }

    [Fact]
    public async Task After_every_credential_fetch_failed_the_next_call_fetches_them_again()
    {
        var storager = NewStorager(new FailsFirst(_storage, failures: 3));

        // Three failed fetches, 10 s apart, leave no client: the call gives null.
        var first = await storager.UploadAsync("late.bin", new MemoryStream(new byte[] { 1 }), CancellationToken.None);
        var second = await storager.UploadAsync("late.bin", new MemoryStream(new byte[] { 2 }), CancellationToken.None);

        Assert.Null(first);
        // The second call fetches the credentials again. The three failures are used up by then,
        // so it gets a client and stores its own bytes.
        Assert.NotNull(second);
        Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(_storage.Root, "bucket", "late.bin")));
    }

    /// <summary>Fails the first fetches of the credentials, as while the network is down.</summary>
    private sealed class FailsFirst(LocalStorageConfig storage, int failures) : ICloudObjectStorageConfigProvider
    {
        /// <summary>
        /// failures is the captured constructor parameter, decremented on each call. With 3, calls
        /// one to three fail and the fourth returns the real config.
        /// </summary>
        public Task<CloudObjectStorageConfig> GetCloudObjectStorageConfig() => failures-- > 0
            ? Task.FromException<CloudObjectStorageConfig>(new HttpRequestException("network is down"))
            : storage.GetCloudObjectStorageConfig();
    }

    [Fact]
    public async Task A_failing_upload_is_tried_maxRetry_times_and_reports_one_failure()
    {
        var storager = NewStorager();

        // An unknown bucket makes every attempt fail. Three error logs that mention NoSuchBucket
        // and one failure event are expected.
        var result = await storager.UploadAsync("x.jpeg", new MemoryStream(new byte[] { 1 }), CancellationToken.None, bucket: "no-such-bucket");

        Assert.Null(result);
        Assert.Equal(3, _logger.Entries.Count(e => e.level == LogLevel.Error && e.message.Contains("NoSuchBucket")));
        Assert.Single(_reporter.Events, e => e.name == TrackEvents.GetTosEvent("UploadAsync") && !(bool)e.props!["is_success"]);
    }
}
