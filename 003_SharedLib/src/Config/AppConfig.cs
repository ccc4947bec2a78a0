using System.Text.Json;

namespace SharedLib.Config;

/// <summary>
/// The program's settings, as flat keys with ':' between nested names (for example
/// <c>OAuth:Google:ClientId</c>). The program fills it from its configuration; when nothing
/// has, <see cref="EnsureLoaded"/> reads <c>appsettings.json</c> beside the executable.
/// </summary>
public static class AppConfig
{
    private static readonly object Gate = new();
    private static Dictionary<string, string?>? _settings;

    public static string? ApiBase => Get("ApiBase");
    public static string? OrgId => Get("OrgId");
    public static string? DeviceId => Get("DeviceId");
    public static string? DataDirectory => Get("DataDirectory");

    /// <summary>Replaces every setting with the given ones.</summary>
    public static void Load(IEnumerable<KeyValuePair<string, string?>> settings)
    {
        var copy = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in settings)
        {
            copy[pair.Key] = pair.Value;
        }

        lock (Gate)
        {
            _settings = copy;
        }
    }

    public static void EnsureLoaded()
    {
        lock (Gate)
        {
            if (_settings is not null)
            {
                return;
            }
        }

        var settings = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (File.Exists(path))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            Flatten(document.RootElement, null, settings);
        }

        lock (Gate)
        {
            _settings ??= settings;
        }
    }

    public static string? Get(string key)
    {
        EnsureLoaded();
        lock (Gate)
        {
            return _settings!.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
        }
    }

    private static void Flatten(JsonElement element, string? prefix, Dictionary<string, string?> into)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                Flatten(property.Value, prefix is null ? property.Name : prefix + ":" + property.Name, into);
            }
        }
        else if (prefix is not null)
        {
            into[prefix] = element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        }
    }
}
