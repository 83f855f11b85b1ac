// Uploads a file to the storage stand-in through CloudObjectStorager, downloads it back, and
// reports analytics through SensorsDataReporter to the analytics stand-in.
// Usage: dotnet run -- [analytics server url] [storage folder]
using System.Text;
using AIPetDesktop.Infrastructure.App;
using AIPetDesktop.Infrastructure.CloudObjectStorage;
using AIPetDesktop.Infrastructure.DataReport;
using Microsoft.Extensions.Logging.Abstractions;

// The first argument, when given, replaces the default analytics URL. It is kept on the static
// ExampleContext, which is the type argument of the reporter made below.
ExampleContext.SensorsServerUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:8106/";
var storageFolder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "aipet-cloud");
// Creates the folder for the bucket named in LocalStorage's config ("pet-bucket") under the
// storage folder. Objects are then stored as files inside it.
Directory.CreateDirectory(Path.Combine(storageFolder, "pet-bucket"));

var reporter = new SensorsDataReporter<ExampleContext>(NullLogger.Instance);
var storager = new CloudObjectStorager(NullLogger<CloudObjectStorager>.Instance, new LocalStorage(storageFolder), reporter);

// put can be null, which is why ETag is read with ?. below. The tests show a null result when
// every upload attempt failed or no credentials could be fetched.
var put = await storager.UploadAsync("avatars/pet.jpeg", new MemoryStream(Encoding.UTF8.GetBytes("pet picture")), CancellationToken.None);
Console.WriteLine($"uploaded avatars/pet.jpeg to bucket {storager.BucketName}: ETag {put?.ETag}");

// This overload returns the object's content as a MemoryStream, which the using block disposes.
using (var memory = await storager.Download("Example", "avatars/pet.jpeg", retryWhen404: null))
{
    Console.WriteLine($"downloaded into memory: \"{Encoding.UTF8.GetString(memory.ToArray())}\"");
}

var file = Path.Combine(storageFolder, "downloads", "pet.jpeg");
// The file overload writes the object to the path and returns whether it did, together with the
// object's ETag.
var (success, eTag) = await storager.Download("avatars/pet.jpeg", file, bucket: null);
Console.WriteLine($"downloaded to {file}: success {success}, ETag {eTag}");
// Passing the ETag just received means the object is unchanged. As the tests show, that gives
// (false, "") and writes no file, so the line below prints False.
var unchanged = await storager.Download("avatars/pet.jpeg", file, eTag: eTag);
Console.WriteLine($"downloaded again with that ETag: success {unchanged.sucess} (unchanged)");

// A missing key is tried up to retryWhen404 times, here twice with a 100 ms wait between attempts,
// and then gives null.
var missing = await storager.Download("Example", "avatars/none.jpeg", retryWhen404: 2);
Console.WriteLine($"downloaded a missing key: {(missing == null ? "null" : "content")}");

reporter.TrackPublicProperty(PublicPropertyEnum.PetDisplayMode, "desktop");
reporter.TrackEvent("ExampleRun", new Dictionary<string, object> { ["storage_etag"] = eTag });
reporter.TrackSignUp("example-user");
reporter.SetUserProfile(new() { [UserPropertyEnum.Language] = "en" });
reporter.SetUserProfileOnce(new() { [UserPropertyEnum.FirstStartTime] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
reporter.SetUserProfileAppend(new() { ["games"] = new List<string> { "chess" } });
reporter.SetUserProfileIncrement(new() { ["start_count"] = 1 });
reporter.Flush();
Console.WriteLine($"analytics flushed to {ExampleContext.SensorsServerUrl}");

/// <summary>
/// Supplies the static IAppContext values that SensorsDataReporter&lt;ExampleContext&gt; is typed
/// with.
/// </summary>
class ExampleContext : IAppContext
{
    public static string SensorsServerUrl { get; set; } = "";
    public static string AppVersion => "1.0.0";
    public static string AppChannel => "example";
}

/// <summary>
/// Credentials for the storage stand-in, whose endpoint is a local folder.
/// </summary>
class LocalStorage(string folder) : ICloudObjectStorageConfigProvider
{
    /// <summary>
    /// Every call returns a new config whose endpoint is the local folder, with fixed example
    /// credentials. The bucket must match the folder created at startup.
    /// </summary>
    public Task<CloudObjectStorageConfig> GetCloudObjectStorageConfig() => Task.FromResult(new CloudObjectStorageConfig
    {
        Provider = "aliyun", EndPoint = folder, AK = "example-ak", SK = "example-sk", SecurityToken = "example-token",
        Region = "local", IMStorageBucket = "pet-bucket", Duration = 3600
    });
}
