/*
 * Adapts the Aliyun OSS SDK client to ICloudObjectStorageClient. Put and get calls go straight to
 * the SDK, and its results are copied into PutObjectOutput and GetObjectOutput. Every OssException
 * is rethrown as a TosException, so callers catch one exception type whichever provider is
 * configured.
 */
using Aliyun.OSS;

namespace AIPetDesktop.Infrastructure.CloudObjectStorage
{
    /// <summary>
    /// Aliyun OSS through its SDK.
    /// </summary>
    public class AliOssClient : ICloudObjectStorageClient
    {
        private readonly OssClient _client;

        public AliOssClient(string endpoint, string accessKeyId, string accessKeySecret, string securityToken, string region, int timeout)
        {
            _client = new OssClient(endpoint, accessKeyId, accessKeySecret, securityToken, region, timeout);
        }

        public async Task<PutObjectOutput> PutObjectAsync(string bucket, string key, Stream content, CancellationToken ctk, Dictionary<string, string> meta)
        {
            try
            {
                var result = await _client.PutObjectAsync(bucket, key, content, meta, ctk);
                return new PutObjectOutput { ETag = result.ETag };
            }
            catch (OssException ex)
            {
                // Only OssException is wrapped; any other exception passes through unchanged.
                throw Wrap(ex);
            }
        }

        public GetObjectOutput GetObject(string bucket, string key, string eTag)
        {
            try
            {
                // The eTag is handed to the SDK as given, and this call is synchronous.
                var obj = _client.GetObject(bucket, key, eTag);
                return new GetObjectOutput { Content = obj.Content, ETag = obj.ETag };
            }
            catch (OssException ex)
            {
                throw Wrap(ex);
            }
        }

        private static TosException Wrap(OssException ex)
        {
            // The two delegates let TosException read the error code and the request id from the
            // inner exception. For anything that is not an OssException they give null.
            return new TosException(ex.Message, ex, e => (e as OssException)?.ErrorCode, e => (e as OssException)?.RequestId);
        }
    }
}
