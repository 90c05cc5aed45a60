namespace CalvaZa;

/// <summary>
/// Where the client keeps its data: <c>MILEDEX_FM_DATA_DIR</c> when set, else
/// <c>%LOCALAPPDATA%\MILEDEX\FontManager</c> – the same rule as the PowerPoint add-in, so both meet
/// in one folder.
/// </summary>
internal static class AppInfo
{
    // Read on every use, so a changed variable takes effect at once.
    public static string DataDir
    {
        get
        {
            var set = Environment.GetEnvironmentVariable("MILEDEX_FM_DATA_DIR");
            return string.IsNullOrEmpty(set)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MILEDEX", "FontManager")
                : set!;
        }
    }

    public static string ActivityDir => Path.Combine(DataDir, "activity");
    public static string LogDir => Path.Combine(DataDir, "logs");
    public static string StateFile => Path.Combine(DataDir, "state.json");
    public static string ConfigFile => Path.Combine(DataDir, "config.json");
    public static string WindowsUser => Environment.UserName;
}
