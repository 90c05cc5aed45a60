using System.Text.Json;

namespace CalvaZa;

/// <summary>
/// The connection to the font repository, read from config.json in the data folder. The file is
/// written by whoever sets the PC up; there is no login window.
/// </summary>
internal sealed class ClientConfig
{
    public string ServerUrl { get; set; } = "";
    public string? PinnedCertSha256 { get; set; }
    public string? Token { get; set; }

    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(ServerUrl) && !string.IsNullOrWhiteSpace(Token);

    public string? GetToken() => Token;

    public static ClientConfig Load()
    {
        try
        {
            if (File.Exists(AppInfo.ConfigFile))
                return JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(AppInfo.ConfigFile), Json.Options) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"Nie można odczytać {AppInfo.ConfigFile}: {e.Message}");
        }
        return new();
    }
}
