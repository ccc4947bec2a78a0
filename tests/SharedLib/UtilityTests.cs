using System.IO.Compression;
using System.Net.Http;
using BrateTia.Tests.Support;
using SharedLib;
using SharedLib.Helpers;
using SharedLib.Network;

namespace BrateTia.Tests.SharedLib;

public class UtilityTests
{
    [Fact] // S1
    public void VersionUtils_ParseCompareRangeNormalise()
    {
        var v = EnhancedVersionUtils.TryParseEnhancedVersion("2.5.1-beta")!;
        Assert.True(v.IsPreRelease);
        Assert.True(EnhancedVersionUtils.CompareVersions(v, EnhancedVersionUtils.TryParseEnhancedVersion("2.5.1")) < 0);
        Assert.True(EnhancedVersionUtils.AreEquivalent("1.2.0", "1.2"));
        Assert.True(EnhancedVersionUtils.IsVersionInRange(EnhancedVersionUtils.TryParseEnhancedVersion("1.5"),
            null, EnhancedVersionUtils.TryParseEnhancedVersion("1.0"), EnhancedVersionUtils.TryParseEnhancedVersion("2.0"), null));
        Assert.False(EnhancedVersionUtils.IsVersionInRange(EnhancedVersionUtils.TryParseEnhancedVersion("2.0"),
            null, null, EnhancedVersionUtils.TryParseEnhancedVersion("2.0"), null));
        Assert.Equal(new Version(3, 4), VersionUtils.TryParseVersion("3.4.x"));
        Assert.Null(VersionUtils.TryParseVersion(" "));
    }

    [Fact] // S2
    public async Task NetworkManager_RetriesTransientStatusHonouringRetryAfterThenCounts()
    {
        var calls = 0;
        using var server = new LocalHttpServer(_ => ++calls == 1
            ? new LocalHttpServer.Reply(503, "busy", new Dictionary<string, string> { ["Retry-After"] = "0" })
            : new LocalHttpServer.Reply(200, "ok"));
        var before = NetworkManager.GetUsageStats().TotalRequests;

        var result = await NetworkManager.PostAsync(server.BaseUrl + "/x", new StringContent("body"));

        Assert.True(result.Success);
        Assert.Equal("ok", result.ResponseBody);
        Assert.Equal(2, calls);
        Assert.All(server.Requests, r => Assert.Equal("body", r.Body));
        Assert.True(NetworkManager.GetUsageStats().TotalRequests >= before + 2);
    }

    [Fact]
    public async Task NetworkManager_FailsFastOnClientErrorsAndDoesNotFollowRedirectsWhenAsked()
    {
        var calls = 0;
        using var server = new LocalHttpServer(r => { calls++; return r.PathAndQuery == "/moved"
            ? new LocalHttpServer.Reply(302, "", new Dictionary<string, string> { ["Location"] = "/target" })
            : new LocalHttpServer.Reply(404, "none"); });

        var missing = await NetworkManager.GetAsync(server.BaseUrl + "/missing");
        Assert.False(missing.Success);
        Assert.Equal(404, missing.StatusCode);
        Assert.Equal(1, calls);

        var redirect = await NetworkManager.HeadWithoutRedirectAsync(server.BaseUrl + "/moved");
        Assert.Equal(302, redirect.StatusCode);
        Assert.Equal(2, calls);
    }

    [Fact] // S3
    public async Task FileDownloader_DownloadsAndUnzipsThenSkipsWhenUpToDate()
    {
        TestEnvironment.UseFreshDatabase();
        var zipBytes = MakeZip("data.json", "{\"ok\":true}");
        var lastModified = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        using var server = new LocalHttpServer(_ => new LocalHttpServer.Reply(200, "",
            new Dictionary<string, string> { ["Last-Modified"] = lastModified.ToString("R") }, zipBytes));

        var result = await FileDownloader.GetLatestFile(server.BaseUrl + "/data.zip", "DataFile", TestEnvironment.Logger);

        Assert.Equal(FileDownloader.FileDownloadStatus.Success, result.Status);
        Assert.Equal(lastModified.Ticks, result.RemoteLastModifiedTicks);
        Assert.Equal("{\"ok\":true}", File.ReadAllText(Path.Combine(Path.GetDirectoryName(result.FilePath)!, "data.json")));

        global::SharedLib.DataTables.Diag.MetaData.UpdateValue("DataFile", intValue: result.RemoteLastModifiedTicks);
        var again = await FileDownloader.GetLatestFile(server.BaseUrl + "/data.zip", "DataFile", TestEnvironment.Logger);
        Assert.Equal(FileDownloader.FileDownloadStatus.NoUpdateAvailable, again.Status);
    }

    [Fact] // S4
    public void FileLoggerProvider_WritesAndRotatesInTheRoleLogDirectory()
    {
        TestEnvironment.UseFreshDatabase();
        AppDataUtils.SetRole(ProcessRole.Agent);
        try
        {
            Microsoft.Extensions.Logging.ILogger logger;
            using (var provider = new FileLoggerProvider(maxFiles: 2, maxFileSize: 200))
            {
                logger = provider.CreateLogger("Test");
                for (var i = 0; i < 20; i++)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "line {Index} with some padding text", i);
                }
            }
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "after the host disposed the provider");

            var files = Directory.GetFiles(AppDataUtils.GetLogDirectory(), "*.log");
            Assert.EndsWith(Path.Combine("Logs", "Agent"), AppDataUtils.GetLogDirectory());
            Assert.InRange(files.Length, 2, 3);
            Assert.Contains(files, f => File.ReadAllText(f).Contains("line 19"));
        }
        finally
        {
            AppDataUtils.SetRole(ProcessRole.Engine);
        }
    }

    private static byte[] MakeZip(string name, string content)
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
        {
            writer.Write(content);
        }
        return buffer.ToArray();
    }
}
