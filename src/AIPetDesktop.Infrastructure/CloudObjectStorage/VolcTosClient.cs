/*
 * Adapts the Volcengine TOS SDK client to ICloudObjectStorageClient, in the same shape as
 * AliOssClient. Results are copied into PutObjectOutput and GetObjectOutput. TosServerException is
 * rethrown as TosException so both providers fail in the same way.
 */
using TOS;

namespace AIPetDesktop.Infrastructure.CloudObjectStorage
{
    /// <summary>
    /// Volcengine TOS through its SDK.
    /// </summary>
    public class VolcTosClient : ICloudObjectStorageClient
    {
        private readonly TosClient _client;

        public VolcTosClient(string endpoint, string accessKeyId, string accessKeySecret, string securityToken, string region, int timeout)
        {
            _client = new TosClient(endpoint, accessKeyId, accessKeySecret, securityToken, region, timeout);
        }

        public async Task<PutObjectOutput> PutObjectAsync(string bucket, string key, Stream content, CancellationToken ctk, Dictionary<string, string> meta)
        {
            try
            {
                var result = await _client.PutObjectAsync(bucket, key, content, meta, ctk);
                return new PutObjectOutput { ETag = result.ETag };
            }
            catch (TosServerException ex)
            {
                // Only server-side errors (TosServerException) are wrapped; other exceptions, such
                // as client-side ones, pass through unchanged.
                throw Wrap(ex);
            }
        }

        public GetObjectOutput GetObject(string bucket, string key, string eTag)
        {
            try
            {
                // Synchronous call, with the eTag passed to the SDK as given.
                var obj = _client.GetObject(bucket, key, eTag);
                return new GetObjectOutput { Content = obj.Content, ETag = obj.ETag };
            }
            catch (TosServerException ex)
            {
                throw Wrap(ex);
            }
        }

        private static TosException Wrap(TosServerException ex)
        {
            // Code and RequestID are the TOS names for the error code and the request id that
            // TosException exposes. Both are null for any other exception type.
            return new TosException(ex.Message, ex, e => (e as TosServerException)?.Code, e => (e as TosServerException)?.RequestID);
        }
    }
}
