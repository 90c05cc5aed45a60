using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Microsoft.Win32;

namespace CalvaZa;

/// <summary>
/// Queued carries the number of events in the activity queue and Syncthing carries the sync
/// service's state, as shown in the activity report.
/// </summary>
internal sealed record ActivityReport(bool Enabled, string Folder, int Queued, string Error, string Syncthing);

internal sealed record LocalCandidate(string Path, string FileName, string RelativePath);

/// <summary>
/// SystemFonts is listed separately from Installed and Removed.
/// </summary>
internal sealed record SyncResult(IReadOnlyList<InstalledFont> Installed, IReadOnlyList<InstalledFont> Removed, IReadOnlyList<string> Errors, ManifestSettings Settings, IReadOnlyList<string> SystemFonts);

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Log.Info($"Start programu, katalog danych: {AppInfo.DataDir}");
        Application.Run(new TrayApp());
    }
}
