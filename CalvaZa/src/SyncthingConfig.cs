using System.Xml.Linq;

namespace CalvaZa;

/// <summary>
/// Syncthing configuration read from the local Syncthing/SyncTrayzor config.xml: REST API
/// address and key, the shared folders and the known device names.
/// </summary>
internal sealed class SyncthingConfig
{
    public required Uri ApiAddress { get; init; }
    public required string ApiKey { get; init; }
    public required List<SyncthingFolder> Folders { get; init; }
    public required Dictionary<string, string> Devices { get; init; }

    /// <summary>The Syncthing share that owns <paramref name="path"/> — the longest matching folder
    /// path, so a nested folder wins over its parent. Null when the path is in none of them.</summary>
    public SyncthingFolder? FolderFor(string path)
    {
        // The path is normalized first so relative or dotted forms compare like the folder paths,
        // which Parse already made full.
        var full = Path.GetFullPath(path);
        return Folders
            .Where(folder => full.StartsWith(folder.Path.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(full, folder.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            .MaxBy(folder => folder.Path.Length);
    }

    /// <summary>
    /// Devices are keyed by full device id; the first key starting with the short id gives the
    /// name, and an unknown id falls back to the short id itself.
    /// </summary>
    public string? DeviceName(string shortId)
        => shortId is null
            ? null
            : Devices.FirstOrDefault(device => device.Key.StartsWith(shortId, StringComparison.OrdinalIgnoreCase)).Value ?? shortId;

    /// <summary>Locates and parses the Syncthing config.xml. Null when Syncthing is not installed
    /// or its REST API has no key/address (e.g. it is running without a GUI listener).</summary>
    public static SyncthingConfig? Load()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // MILEDEX_FM_SYNCTHING_CONFIG is checked first, so it overrides discovery.
        var candidates = new[]
        {
            Environment.GetEnvironmentVariable("MILEDEX_FM_SYNCTHING_CONFIG") ?? "",
            Path.Combine(localAppData, "Syncthing", "config.xml"),
            Path.Combine(roaming, "SyncTrayzor", "syncthing", "config.xml"),
            Path.Combine(localAppData, "SyncTrayzor", "syncthing", "config.xml"),
            Path.Combine(roaming, "Syncthing", "config.xml"),
        }.Where(File.Exists);

        // Candidates are tried in array order and the first one that parses wins; a file that
        // throws is logged and the next one is tried.
        foreach (var candidate in candidates)
        {
            try { return Parse(XDocument.Load(candidate)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException or FormatException or ArgumentException)
            {
                Log.Warn($"Syncthing: nie można odczytać {candidate}: {ex.Message}");
            }
        }
        return null;
    }

    private static SyncthingConfig? Parse(XDocument document)
    {
        var root = document.Root;
        var gui = root?.Element("gui");
        var apiKey = gui?.Element("apikey")?.Value;
        var address = gui?.Element("address")?.Value;
        // An address starting with '/' is not a host:port listener, so there is no TCP endpoint to
        // reach and the config is rejected.
        if (root is null || string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(address) || address.StartsWith('/'))
        {
            return null;
        }

        var scheme = string.Equals((string?)gui!.Attribute("tls"), "true", StringComparison.OrdinalIgnoreCase) ? "https" : "http";
        var port = address.Contains(':') ? address[(address.LastIndexOf(':') + 1)..] : "8384";
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        return new SyncthingConfig
        {
            ApiAddress = new Uri($"{scheme}://127.0.0.1:{port}/"),
            ApiKey = apiKey,
            Folders = root.Elements("folder")
                .Where(folder => !string.IsNullOrWhiteSpace((string?)folder.Attribute("path")))
                .Select(folder =>
                {
                    var path = (string?)folder.Attribute("path")!;
                    // A leading '~' is expanded to the user profile, so "~/Fonts" becomes the
                    // profile path followed by "/Fonts" before GetFullPath.
                    if (path.StartsWith('~')) path = home + path[1..];
                    return new SyncthingFolder(
                        (string?)folder.Attribute("id") ?? "",
                        (string?)folder.Attribute("label") ?? "",
                        Path.GetFullPath(path),
                        !string.Equals((string?)folder.Attribute("fsWatcherEnabled"), "false", StringComparison.OrdinalIgnoreCase),
                        int.TryParse((string?)folder.Attribute("fsWatcherDelayS"), out var delay) && delay > 0 ? delay : 10);
                })
                .Where(folder => folder.Id != "")
                .ToList(),
            Devices = root.Elements("device")
                .Where(device => device.Attribute("id") != null)
                .GroupBy(device => (string?)device.Attribute("id")!)
                .ToDictionary(group => group.Key, group => (string?)group.First().Attribute("name") ?? group.Key),
        };
    }
}
