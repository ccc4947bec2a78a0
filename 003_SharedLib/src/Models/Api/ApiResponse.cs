/*
 * Generic JSON envelope bound by lower-case keys: Success is false when "success" is missing, and
 * Data keeps T's default when "data" is absent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SharedLib.Models.Api
{
    /// <summary>
    /// Standard API response wrapper from Azure Functions
    /// </summary>
    public class ApiResponse<T>
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("data")]
        public T? Data { get; set; }
    }
}
