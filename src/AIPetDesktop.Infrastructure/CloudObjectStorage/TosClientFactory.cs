/*
 * Builds the storage client for the configured provider, and defines the exception that client
 * wrappers throw, whose error code and request ID are read from the inner exception through
 * delegates.
 */
namespace AIPetDesktop.Infrastructure.CloudObjectStorage
{
    class TosClientFactory
    {
        private TosClientFactory()
        {

        }

        public static ICloudObjectStorageClient Build(string provider, string endpoint, string accessKeyId, string accessKeySecret, string securityToken, string region, int timeout)
        {
            // Only the exact string aliyun selects AliOssClient; any other value, null included,
            // gives VolcTosClient.
            if (provider == "aliyun")
            {
                return new AliOssClient(endpoint, accessKeyId, accessKeySecret, securityToken, region, timeout);
            }
            else
            {
                return new VolcTosClient(endpoint, accessKeyId, accessKeySecret, securityToken, region, timeout);
            }
        }

    }
    public class TosException : Exception
    {
        private Func<Exception, string> getErrorCodeFun;
        private Func<Exception, string> getRequestIdFun;
        public TosException(string message, Exception e, Func<Exception, string> getErrorCodeFun, Func<Exception, string> getRequestIdFun) : base(message, e)
        {
            this.getErrorCodeFun = getErrorCodeFun;
            this.getRequestIdFun = getRequestIdFun;
        }

        /// <summary>
        /// Computed on each read by passing InnerException to the supplied delegate; null when no
        /// delegate was given.
        /// </summary>
        public string ErrorCode
        {
            get
            {
                return getErrorCodeFun?.Invoke(this.InnerException);
            }
        }

        public string RequestID
        {
            get
            {
                return getRequestIdFun?.Invoke(this.InnerException);
            }
        }
    }

}
