using System.Text.Json;
using System.Text.Json.Nodes;
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Infrastructure.CloudObjectStorage;

namespace AIPetDesktop.Domain.Modules.CloudStorage
{
    /// <summary>
    /// Gets the storage provider and its temporary credentials from the backend
    /// (ProductConfig.CloudStorageCredentialUrl, a GET with the common headers). The backend
    /// answers <c>{"code":0,"message":"","data":{"provider":"aliyun"|"volc","endPoint":...,
    /// "ak":...,"sk":...,"securityToken":...,"region":...,"imStorageBucket":...,"duration":3600}}</c>;
    /// a code other than 0 is a failure with its message.
    /// </summary>
    public class CloudObjectStorageConfigProvider : ICloudObjectStorageConfigProvider
    {
        public async Task<CloudObjectStorageConfig> GetCloudObjectStorageConfig()
        {
            var reply = await BackendClient.GetJsonAsync(ProductConfig.CloudStorageCredentialUrl);
            var code = reply?["code"]?.GetValue<int>();
            if (code != 0)
            {
                throw new Exception($"获取存储凭证失败: {reply?["message"]?.ToString() ?? "无效的应答"}");
            }
            return reply?["data"]?.Deserialize<CloudObjectStorageConfig>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new Exception("获取存储凭证失败: 应答中没有凭证");
        }
    }
}
