namespace AIPetDesktop.Infrastructure.CloudObjectStorage
{
    /// <summary>
    /// Hands out the storage provider and its temporary credentials; the program implements it.
    /// </summary>
    public interface ICloudObjectStorageConfigProvider
    {
        Task<CloudObjectStorageConfig> GetCloudObjectStorageConfig();
    }

    public class CloudObjectStorageConfig
    {
        /// <summary>"aliyun", or anything else for Volcengine TOS.</summary>
        public string Provider { get; set; }
        public string EndPoint { get; set; }
        public string AK { get; set; }
        public string SK { get; set; }
        public string SecurityToken { get; set; }
        public string Region { get; set; }
        public string IMStorageBucket { get; set; }
        /// <summary>Seconds the credentials are valid.</summary>
        public int Duration { get; set; }
    }
}
