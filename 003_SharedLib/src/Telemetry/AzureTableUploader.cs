using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SharedLib.Network;

namespace SharedLib.Telemetry;

/// <summary>
/// Writes telemetry entities to the table that a table SAS URL names, one Insert Entity
/// request (JSON, no metadata) per entity.
/// </summary>
public sealed class AzureTableUploader
{
    private readonly ILogger _logger;

    public AzureTableUploader(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>Returns how many entities the table accepted.</summary>
    public async Task<int> UploadBatchAsync(IEnumerable<object> entities, string sasUrl, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentException.ThrowIfNullOrWhiteSpace(sasUrl);

        var written = 0;
        foreach (var entity in entities)
        {
            ct.ThrowIfCancellationRequested();
            using var request = new HttpRequestMessage(HttpMethod.Post, sasUrl)
            {
                Content = new StringContent(JsonSerializer.Serialize(entity), Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("Accept", "application/json;odata=nometadata");
            request.Headers.TryAddWithoutValidation("Prefer", "return-no-content");
            request.Headers.TryAddWithoutValidation("x-ms-version", "2019-02-02");

            var result = await NetworkManager.SendAsync(request, ct);
            if (result.Success)
            {
                written++;
            }
            else
            {
                _logger.LogWarning("[AzureTableUploader] Entity rejected: {Status} {Error}", result.StatusCode, result.Error);
            }
        }

        return written;
    }
}
