using System.Text.Json.Serialization;

namespace AIPetDesktop.Domain.Shared
{
    /// <summary>
    /// A reply to a page: {"success", "data", "message"}; the bool value is the success flag.
    /// </summary>
    public class Result<T>
    {
        public Result(T value, string? message = null)
        {
            Data = value;
            Message = message ?? "";
        }

        [JsonPropertyName("success")]
        public bool Success => Data is true;

        [JsonPropertyName("data")]
        public T Data { get; }

        [JsonPropertyName("message")]
        public string Message { get; }
    }
}
