using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SharedLib.DataTables.Diag;
using SharedLib.Network;

namespace SharedLib;

public static class FileDownloader
{
    public enum FileDownloadStatus
    {
        Success,
        NoUpdateAvailable,
        DownloadFailed
    }

    public sealed class FileDownloadResult
    {
        public FileDownloadStatus Status { get; init; }
        public string? FilePath { get; init; }
        public long? RemoteLastModifiedTicks { get; init; }
        public string? ErrorMessage { get; init; }
    }

    private static async Task<(bool Success, string? ErrorMessage)> DownloadFileAsync(string url, string downloadPath, ILogger logger)
    {
        NetworkManager.Configure(logger);
        var download = await NetworkManager.GetBytesAsync(url);
        if (!download.Success || download.ResponseBytes is not { Length: > 0 })
        {
            logger.LogWarning("File download failed: {Error}", download.Error);
            return (false, download.Error ?? "Empty download response");
        }

        await File.WriteAllBytesAsync(downloadPath, download.ResponseBytes);
        logger.LogInformation("File {Url} downloaded as {DownloadPath} successfully.", url, downloadPath);
        return (true, null);
    }

    private static void ExtractZipFile(string zipFilePath, string extractPath, ILogger logger)
    {
        // net48's ZipFile.ExtractToDirectory cannot overwrite, so extract entry by entry.
        var root = Path.GetFullPath(extractPath + Path.DirectorySeparatorChar);
        using (var archive = ZipFile.OpenRead(zipFilePath))
        {
            foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
            {
                var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!target.StartsWith(root, StringComparison.Ordinal))
                    throw new IOException($"Zip entry {entry.FullName} lies outside {extractPath}.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }
        logger.LogInformation("File unzipped successfully.");
    }

    private static async Task<DateTime?> GetRemoteLastModifiedAsync(string url, ILogger logger)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Head, url);
            NetworkManager.Configure(logger);
            var head = await NetworkManager.SendAsync(request);
            if (head.Success && head.Headers is not null &&
                head.Headers.TryGetValue("Last-Modified", out var lastModHeader) &&
                DateTimeOffset.TryParse(lastModHeader, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var lastModified))
            {
                logger.LogInformation("HEAD request succeeded, Last-Modified: {LastModified}", lastModHeader);
                return lastModified.UtcDateTime;
            }

            if (head.Success && head.Headers is not null)
                logger.LogInformation("HEAD request succeeded, but Last-Modified header not found.");
            else
                logger.LogWarning("HEAD request failed: {Error}", head.Error);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to retrieve remote last modified date.");
        }
        return null;
    }

    /// <summary>
    /// Downloads a file from the specified URL, determines if an update is needed
    /// based on the last modified time, extracts the file if it's a zip archive, 
    /// and saves it in a temporary folder.
    /// Returns a download result indicating whether an update succeeded, no update was available, or failed.
    /// </summary>
    /// <param name="url">The URL to download the file from.</param>
    /// <param name="fileName">The metadata key under which the stored last modified date is looked up.</param>
    /// <param name="logger">Logger instance to log the process.</param>
    /// <param name="connection">Optional SQLite connection to check for the last modified date metadata.</param>
    /// <param name="skipLastModifiedCheck">If true, bypass comparing the remote last-modified timestamp and always download the latest file.</param>
    public static async Task<FileDownloadResult> GetLatestFile(string url, string fileName, ILogger logger, SqliteConnection? connection = null, bool skipLastModifiedCheck = false)
    {
        var storedLastModifiedTicks = MetaData.GetValue(fileName, connection).IntValue.GetValueOrDefault();
        DirectoryInfo? tempPath = null;
        try
        {
            DateTime? remoteLastModified = null;

            if (!skipLastModifiedCheck)
            {
                remoteLastModified = await GetRemoteLastModifiedAsync(url, logger);
                if (remoteLastModified is null)
                {
                    logger.LogWarning("HEAD request succeeded, but Last-Modified header not found. Proceeding to download file as freshness cannot be determined.");
                }
                else
                {
                    var localLastModified = new DateTime(storedLastModifiedTicks, DateTimeKind.Utc);
                    if (storedLastModifiedTicks != 0 && localLastModified >= remoteLastModified)
                    {
                        logger.LogInformation("The local file is up-to-date. No download needed.");
                        return new FileDownloadResult
                        {
                            Status = FileDownloadStatus.NoUpdateAvailable,
                            RemoteLastModifiedTicks = remoteLastModified.Value.Ticks
                        };
                    }
                }
            }

            logger.LogInformation("Downloading the updated file...");
            tempPath = Directory.CreateTempSubdirectory("KP_");

            var fileNameFromUrl = Path.GetFileName(new Uri(url).AbsolutePath);
            var destinationFile = Path.Combine(tempPath.FullName, fileNameFromUrl);

            var download = await DownloadFileAsync(url, destinationFile, logger);
            if (!download.Success)
            {
                TryDeleteTempDirectory(tempPath, logger);
                return new FileDownloadResult
                {
                    Status = FileDownloadStatus.DownloadFailed,
                    ErrorMessage = download.ErrorMessage
                };
            }

            if (Path.GetExtension(destinationFile).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                logger.LogInformation("Unzipping the downloaded file...");
                ExtractZipFile(destinationFile, tempPath.FullName, logger);
                logger.LogInformation("File updated and unzipped successfully.");
            }
            else
            {
                logger.LogInformation("Downloaded file is not a zip archive. Skipping unzip step.");
            }

            return new FileDownloadResult
            {
                Status = FileDownloadStatus.Success,
                FilePath = destinationFile.Replace(".zip", ""),
                RemoteLastModifiedTicks = remoteLastModified?.Ticks ?? DateTime.UtcNow.Ticks
            };
        }
        catch (Exception ex)
        {
            TryDeleteTempDirectory(tempPath, logger);
            logger.LogError(ex, "An error occurred.");
            return new FileDownloadResult
            {
                Status = FileDownloadStatus.DownloadFailed,
                ErrorMessage = ex.Message
            };
        }
    }

    private static void TryDeleteTempDirectory(DirectoryInfo? tempPath, ILogger logger)
    {
        if (tempPath is null || !tempPath.Exists)
            return;

        try
        {
            tempPath.Delete(true);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to remove temporary download directory {Path}", tempPath.FullName);
        }
    }
}
