namespace CalvaZa;

/// <summary>Program log: timestamped lines appended to calvaza.log in the log folder. Never throws.</summary>
internal static class Log
{
    private static readonly object Sync = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("UWAGA", message);
    public static void Error(string message, Exception e) => Write("BŁĄD", message + ": " + e);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(AppInfo.LogDir);
                File.AppendAllText(Path.Combine(AppInfo.LogDir, "calvaza.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never break the caller.
        }
    }
}
