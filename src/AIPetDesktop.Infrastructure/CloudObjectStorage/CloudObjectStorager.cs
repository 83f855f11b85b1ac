/*
 * Wraps a cloud object storage client with credentials that are fetched lazily and refreshed on a
 * timer, and puts a retry loop around every upload and download. Init runs InitializeInternalAsync
 * through a Lazy task. GetTOSKeys fetches the config under a lock, builds _client and _bucketName,
 * and schedules the next refresh. Each public operation hands a lambda to DoTosWorkWithRetry, and
 * each lambda awaits Init and returns null or false while _client is still null. Every credential
 * fetch gets a fresh token from ReplaceTokenSource, which cancels the previous fetch and its
 * scheduled refresh.
 */
using AIPetDesktop.Infrastructure.DataReport;
using AIPetDesktop.Infrastructure.Lock;
using Microsoft.Extensions.Logging;

namespace AIPetDesktop.Infrastructure.CloudObjectStorage
{
    /// <summary>
    /// 火山或阿里云tos的原始sdk没有对接口进行重试处理，代码里全部走这个做了最大3次重试
    /// </summary>
    public class CloudObjectStorager
    {
        /// <summary>
        /// Replaced on each successful credential fetch. It stays null until the first fetch
        /// succeeds, and every operation checks it after awaiting Init.
        /// </summary>
        private ICloudObjectStorageClient _client;
        /// <summary>
        /// Source of the token used by the newest credential fetch and its scheduled refresh;
        /// cancelling it stops both.
        /// </summary>
        private CancellationTokenSource _cts;
        private string _bucketName = "";
        private ILogger<CloudObjectStorager> logger;
        private ICloudObjectStorageConfigProvider cloudObjectStorageConfigProvider;
        private readonly SemaphoreLock _tosKeyLock = new SemaphoreLock();
        /// <summary>
        /// Holds the shared init task. It is swapped for a new Lazy when init ends without a client
        /// and on Dispose, so the next Init fetches again.
        /// </summary>
        private Lazy<Task> initTsk;
        private IDataReporter _dataReport;

        public CloudObjectStorager(ILogger<CloudObjectStorager> logger, ICloudObjectStorageConfigProvider cloudObjectStorageConfigProvider,IDataReporter dataReport)
        {
            this.logger = logger;
            this.cloudObjectStorageConfigProvider = cloudObjectStorageConfigProvider;
            this._dataReport = dataReport;
            initTsk = new Lazy<Task>(InitializeInternalAsync);
        }

        public string BucketName
        {
            get { return _bucketName; }
        }

        public Task Init()
        {
            // Concurrent callers get the same task, because a Lazy built from just a factory runs
            // InitializeInternalAsync once. A failed fetch is not rethrown here, since GetTOSKeys
            // catches its own errors.
            return initTsk.Value;
        }
        private async Task InitializeInternalAsync()
        {
            await GetTOSKeys(ReplaceTokenSource());
            // With no client after every fetch failed, the next Init fetches the credentials again.
            if (_client == null)
            {
                initTsk = new Lazy<Task>(InitializeInternalAsync);
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Cancelling the current token stops a fetch loop that is still running and the
            // scheduled refresh bound to that token.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;

            // Resetting the Lazy makes the next Init fetch credentials again instead of reusing
            // the finished task.
            initTsk = new Lazy<Task>(InitializeInternalAsync);
        }

        /// <summary>
        /// The whole retry loop runs on a pool thread. A seekable content stream is rewound to
        /// where it started before each attempt, so a retry uploads the whole content again.
        /// </summary>
        public async Task<PutObjectOutput> UploadAsync(string objectKey, Stream content, CancellationToken ctk, int maxRetry = 3, string callerFuncName = "UploadAsync", Dictionary<string, string> meta = null, string bucket = null)
        {
            // Captured before Task.Run, so every attempt rewinds to where the caller left the
            // stream, not to zero. A non-seekable stream is not rewound, so a retry reads on from
            // wherever the failed attempt stopped.
            var contentStart = content.CanSeek ? content.Position : 0;
            return await Task.Run(async () =>
            {
                return await DoTosWorkWithRetry(callerFuncName, objectKey, async () =>
                {
                    await Init();

                    if (_client == null)
                    {
                        return null;
                    }
                    if (content.CanSeek)
                    {
                        content.Position = contentStart;
                    }

                    var uploadStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    // An explicit bucket overrides the one from the credential config; ctk and
                    // meta are passed straight to the client.
                    PutObjectOutput ret = await _client.PutObjectAsync(bucket ?? this._bucketName, objectKey, content, ctk, meta);

                    var uploadEndime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    // Reporting errors are swallowed because an exception here would reach
                    // DoTosWorkWithRetry and upload the object again.
                    try
                    {
                        long interval = uploadEndime - uploadStartTime;
                        // Only keys ending in .jpeg are timed, in milliseconds, in half-open
                        // ranges. For example, 250 ms falls in 200 to 300 and reports
                        // TosUpload200, while a negative interval from a clock change reports
                        // nothing.
                        if (objectKey.EndsWith(".jpeg") && 0 <= interval && interval < 50)
                        {
                            _dataReport.TrackEvent("TosUploadTime0", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", bucket??this._bucketName},{ "key", objectKey },{"duration", interval }
                                    });
                        }
                        else if (objectKey.EndsWith(".jpeg") && 50 <= interval &&  interval < 100)
                        {
                            _dataReport.TrackEvent("TosUploadTime50", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", bucket??this._bucketName},{ "key", objectKey },{"duration", interval }
                                    });
                        }
                        else if (objectKey.EndsWith(".jpeg") && 100 <= interval &&  interval < 200)
                        {
                            _dataReport.TrackEvent("TosUpload100", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", bucket??this._bucketName},{ "key", objectKey },{"duration", interval }
                                    });
                        }
                        else if (objectKey.EndsWith(".jpeg") && 200 <= interval && interval < 300)
                        {
                            _dataReport.TrackEvent("TosUpload200", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", bucket??this._bucketName},{ "key", objectKey },{"duration", interval }
                                    });
                        }
                        // This check and the next are not chained with else, but their ranges are
                        // disjoint from all those above, so at most one event is sent per upload.
                        if (objectKey.EndsWith(".jpeg") && 300 <= interval && interval <400)
                        {
                            _dataReport.TrackEvent("TosUpload300", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", bucket??this._bucketName},{ "key", objectKey },{"duration", interval }
                                    });
                        } 
                        if (objectKey.EndsWith(".jpeg") && 400 <= interval)
                        {
                            _dataReport.TrackEvent("TosUpload400", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", bucket??this._bucketName},{ "key", objectKey },{"duration", interval }
                                    });
                        }
                    }
                    catch { }
                    

                    // A null from here and a default from exhausted retries both reach the caller
                    // as null.
                    return ret;
                }, maxRetry ,null );
            });
        }

        /// <summary>
        /// retryWhen404 sets how many attempts to make, 100 ms apart, while the key or bucket is
        /// missing; other failures get three attempts. Returns null when there is no client or
        /// every attempt fails.
        /// </summary>
        public async Task<MemoryStream> Download(string caller, string key, int? retryWhen404 = null)
        {
            return await DoTosWorkWithRetry(caller, key, async () =>
            {
                await Init();

                if (_client == null)
                {
                    return null;
                }
                var downloadStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // Only the bucket from the config is used here. The timer stops when GetObject
                // returns, before the content is copied below, so the copy is not part of the
                // reported duration.
                using (var getObjectOutput = _client.GetObject(_bucketName, key, null))
                {
                    var downloadEndTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    try
                    {
                        long interval = downloadEndTime - downloadStartTime;
                        // Downloads under 100 ms report nothing. Each range is half-open, so
                        // exactly 100 ms counts as TosDownload100 and 400 ms or more as
                        // TosDownload400.
                        if (100 <= interval && interval < 200)
                        {
                            _dataReport.TrackEvent("TosDownload100", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", _bucketName},{ "key", key },{"duration", interval }
                                    });
                        }
                        else if (200 <= interval && interval < 300)
                        {
                            _dataReport.TrackEvent("TosDownload200", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", _bucketName },{ "key", key },{"duration", interval }
                                    });
                        }
                        else if (300 <= interval && interval < 400)
                        {
                            _dataReport.TrackEvent("TosDownload300", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", _bucketName },{ "key", key },{"duration",interval }
                                    });
                        }
                        else if (400 <= interval)
                        {
                            _dataReport.TrackEvent("TosDownload400", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", _bucketName },{ "key", key },{"duration",interval }
                                    });
                        }
                    }
                    catch { }
                    // The body is buffered in memory so the output can be disposed; rewinding to 0
                    // lets the caller read from the start.
                    MemoryStream ms = new MemoryStream();
                    await getObjectOutput.Content.CopyToAsync(ms);

                    ms.Position = 0;
                    return ms;
                }
            }, maxRetry: 3, maxRetryWhen404: retryWhen404);
        }

        /// <summary>
        /// Writes the object to path and returns its ETag. Passing eTag lets a NotModified reply
        /// return (false, empty) at once. When every attempt fails, the result is the default
        /// tuple, (false, null).
        /// </summary>
        public async Task<(bool sucess, string eTag)> Download(string key, string path, string bucket = null, string eTag = null)
        {
            return await DoTosWorkWithRetry("Download", key, async () =>
            {
                try
                {
                    await Init();

                    if (_client == null)
                    {
                        return (false, string.Empty);
                    }
                    var downloadStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    using (GetObjectOutput tosObj = _client.GetObject(bucket ?? _bucketName, key, eTag))
                    {
                        var downloadEndTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        try
                        {
                            long interval = downloadEndTime - downloadStartTime;
                            if (100 <= interval && interval < 200)
                            {
                                _dataReport.TrackEvent("TosDownload100", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", _bucketName},{ "key", key },{"duration", interval }
                                    });
                            }
                            else if (200 <= interval && interval < 300)
                            {
                                _dataReport.TrackEvent("TosDownload200", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", _bucketName },{ "key", key },{"duration", interval }
                                    });
                            }
                            else if (300 <= interval && interval < 400)
                            {
                                _dataReport.TrackEvent("TosDownload300", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", _bucketName },{ "key", key },{"duration",interval }
                                    });
                            }
                            else if (400 <= interval)
                            {
                                _dataReport.TrackEvent("TosDownload400", new Dictionary<string, object>
                                 {
                                        { "is_success", true },{ "bucket", _bucketName },{ "key", key },{"duration",interval }
                                    });
                            }
                        }
                        catch { }
                        using (Stream content = tosObj.Content)
                        {
                            // Path.GetDirectoryName gives null or empty for a bare file name; that
                            // skips directory creation, and the file is written relative to the
                            // working directory.
                            string dir = Path.GetDirectoryName(path);

                            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }
                            // File.Create truncates an existing file, so a retry after a partial
                            // write starts the file over.
                            using (FileStream fs = File.Create(path))
                            {
                                await content.CopyToAsync(fs);
                            }
                        }
                        
                        return (true, tosObj.ETag);
                    }
                }
                catch (TosException ex) when (ex.ErrorCode == "NotModified")
                {
                    return (false, string.Empty);
                }
            }, maxRetry: 3);
        }

        /// <summary>
        /// Serialized by _tosKeyLock so a scheduled refresh and an expiry-triggered refresh cannot
        /// rebuild _client at the same time. Makes up to three attempts 10 seconds apart; if all
        /// fail, _client keeps its earlier value, which is null before the first success: callers
        /// then return null or false, and the next Init fetches again.
        /// </summary>
        private async Task GetTOSKeys(CancellationToken ctk)
        {
            // A token already cancelled by a newer ReplaceTokenSource means a newer fetch owns the
            // refresh, so this one returns without taking the lock.
            if (ctk.IsCancellationRequested)
            {
                return;
            }
            using (await _tosKeyLock.LockAsync())
            {
                try
                {
                    int retry = 0;
                    while (retry < 3)
                    {
                        try
                        {
                            // Checked after the lock is won and again after the config call. A
                            // fetch superseded while waiting or loading therefore never overwrites
                            // the client built by a newer one.
                            if (ctk.IsCancellationRequested)
                            {
                                return;
                            }
                            var keyInfo = await cloudObjectStorageConfigProvider.GetCloudObjectStorageConfig();
                            if (ctk.IsCancellationRequested)
                            {
                                return;
                            }
                            // If Build throws, the previous client and bucket stay in place and
                            // the failure counts as one attempt.
                            _client = TosClientFactory.Build(keyInfo.Provider, keyInfo.EndPoint, keyInfo.AK, keyInfo.SK, keyInfo.SecurityToken, keyInfo.Region, timeout: 30 * 1000);
                            _bucketName = keyInfo.IMStorageBucket;
                            // Scheduled with the same token, so replacing the token also drops
                            // this timer.
                            ScheduleDelayRefreshTosToken(keyInfo.Duration, ctk);


                            _dataReport.TrackEvent("TosInitResult", new Dictionary<string, object>
                                 {
                                        { "is_success", true }
                                    });
                            break;
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, "获取TosKey信息失败," + (retry < 2 ? "准备重试" : "达到最大重试次数"));

                            _dataReport.TrackEvent("TosInitResult", new Dictionary<string, object>
                                 {
                                        { "is_success", false },{ "error_msg", ex.Message},{ "error_stack", ex.ToString() }
                                    });
                            // The 10 second wait also follows the third failure. A cancelled wait
                            // throws from inside this catch, leaves the loop and is logged by the
                            // outer catch.
                            await Task.Delay(TimeSpan.FromSeconds(10), ctk);
                        }
                        retry++;
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "GetTOSKeys error");
                }
            }
        }

        #region private

        private void ScheduleDelayRefreshTosToken(int duration, CancellationToken ctk)
        {
            // duration is in seconds, like the config's Duration, and the refresh runs 600 seconds
            // before it ends. For example, 3600 gives a 3000 second wait, while 605 gives 5, which
            // is under 10 and falls back to 3000.
            duration = duration - 600;
            if (duration < 10)
            {
                duration = 3000;
            }
            // Passing ctk to both Delay and ContinueWith means a cancelled token skips the refresh
            // instead of running it early.
            Task.Delay(TimeSpan.FromSeconds(duration), ctk).ContinueWith(t =>
            {
                // Not awaited. The new token cancels the one this timer was scheduled with, and
                // the new fetch schedules the next timer.
                _ = GetTOSKeys(ReplaceTokenSource());
            }, ctk);
        }

        /// <summary>
        /// Puts a new source in _cts and cancels and disposes the one it replaces. Each source is
        /// swapped out by one caller alone, so concurrent refreshes never cancel a disposed one.
        /// </summary>
        private CancellationToken ReplaceTokenSource()
        {
            var cts = new CancellationTokenSource();
            var token = cts.Token;
            var old = Interlocked.Exchange(ref _cts, cts);
            old?.Cancel();
            old?.Dispose();
            return token;
        }

        /// <summary>
        /// Runs work until it returns, counting attempts from 0. Other failures are retried at
        /// once, with no delay, up to maxRetry attempts, and a maxRetry of 0 returns default
        /// without calling work. When maxRetryWhen404 is set, a missing key or bucket switches the
        /// limit to that count and waits 100 ms between attempts. The result is default(T) when
        /// every attempt fails.
        /// </summary>
        private async Task<T> DoTosWorkWithRetry<T>(string callerFuncName, string objectkey, Func<Task<T>> work, int maxRetry, int? maxRetryWhen404=null)
        {
            bool error404 = false;
            int retry = 0;
            // The limit is recomputed on each pass because the previous failure decides it. For
            // example, maxRetry 3, maxRetryWhen404 5 and a key that stays missing give five
            // attempts, with telemetry only on the fifth.
            while (retry < (error404 ? maxRetryWhen404.GetValueOrDefault(maxRetry) : maxRetry))
            {
                // Decided before the attempt, so only the final attempt's failure is reported to
                // IDataReporter; earlier failures are only logged.
                bool isLastRetry = retry == (error404 ? maxRetryWhen404.GetValueOrDefault(maxRetry) : maxRetry) - 1;
                try
                {
                    return await work();
                }
                catch (TosException ex)
                {
                    error404 = ex.ErrorCode == "NoSuchBucket" || ex.ErrorCode == "NoSuchKey";
                    // Without maxRetryWhen404, a missing key is handled like any other
                    // TosException and counts against maxRetry.
                    if (error404 && maxRetryWhen404.HasValue && retry < maxRetryWhen404.Value - 1)
                    {
                        if (retry == 0)
                        {
                            logger?.LogWarning("tos资源不存在，进行重试");
                        }
                        //重试延迟100ms
                        await Task.Delay(TimeSpan.FromMilliseconds(100));
                        retry++;
                        continue;
                    }

                    if (isLastRetry)
                    {
                        _dataReport.TrackEvent(TrackEvents.GetTosEvent(callerFuncName), new Dictionary<string, object>
                                 {
                                        { "is_success", false },{ "error_msg", ex.Message },{ "error_stack", ex.ToString() },{ "bucket", _bucketName},{ "key", objectkey }
                                    });
                    }

                    logger?.LogError($"tos {callerFuncName} TosServerException failed, request id {ex.RequestID}, status code {ex.ErrorCode},  Key:{objectkey}, error message {ex.Message},{(retry < maxRetry - 1 ? "auto retry!" : "reached the maximum number of retries")},ex:{ex}");
                    // On an expired token, the credentials are fetched again and awaited under the
                    // key lock before the next attempt. The new token also cancels the scheduled
                    // refresh that is still pending.
                    if (ex.ErrorCode == "SecurityTokenExpired" || ex.ErrorCode.Equals("ExpiredToken") || ex.Message.Contains("The provided token has expired") || ex.Message.Contains("The security token you provided has expired"))
                    {
                        await GetTOSKeys(ReplaceTokenSource());
                    }
                }
                catch (Exception ex)
                {
                    if (isLastRetry)
                    {
                        _dataReport.TrackEvent(TrackEvents.GetTosEvent(callerFuncName), new Dictionary<string, object>
                                 {
                                        { "is_success", false },{ "error_msg", ex.Message },{ "error_stack", ex.ToString() },{ "bucket", _bucketName},{ "key", objectkey }
                                    });
                    }

                    logger?.LogError(ex, $"tos {callerFuncName} Exception failed, Key:{objectkey},{(retry < maxRetry - 1 ? "auto retry!" : "reached the maximum number of retries")}");
                    // A failure other than TosException resets the 404 state, so the next pass
                    // uses maxRetry as the limit again.
                    error404 = false;
                }

                retry++;
            }
            return default;
        }



        #endregion private
    }
}
