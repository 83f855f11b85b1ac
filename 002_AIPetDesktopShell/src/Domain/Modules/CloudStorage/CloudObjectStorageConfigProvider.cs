using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Infrastructure.CloudObjectStorage;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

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
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public async Task<CloudObjectStorageConfig> GetCloudObjectStorageConfig()
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ProductConfig.CloudStorageCredentialUrl);
            foreach (var header in AppContext.GetCommonHeader())
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            using var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var reply = JsonNode.Parse(await response.Content.ReadAsStringAsync());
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
