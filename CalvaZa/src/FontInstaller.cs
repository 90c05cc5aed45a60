using System.Security.Cryptography;
using Microsoft.Win32;

namespace CalvaZa;

/// <summary>
/// Font installation "per user" - in Windows 10/11 ordinary (non-administrative) fonts are installed
/// in %LOCALAPPDATA%\Microsoft\Windows\Fonts and registered under HKCU\...\Fonts (the same thing Font Settings does).
/// </summary>
internal static class FontInstaller
{
    private const string FontsRegKey = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";

    public static string UserFontsDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "Windows", "Fonts");

    /// <summary>
    /// Every file the program owns starts with this prefix. IsOwnedPath relies on it, so changing
    /// it would orphan files installed earlier.
    /// </summary>
    public const string FilePrefix = "miledex-";

    public static string FileSha256(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Security: we delete files from disk ONLY if they are in the owned folder with the owned prefix.
    /// A corrupted registry or storage file can never steer deletion outside of miledex-*.
    /// </summary>
    public static bool IsOwnedPath(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            string? dir = Path.GetDirectoryName(full);
            // The comparison ignores a trailing backslash and case, because Windows paths are
            // case-insensitive.
            return dir != null
                && string.Equals(dir.TrimEnd('\\'), Path.GetFullPath(UserFontsDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(full).StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Checks that the file looks like a TTF/OTF/TTC (signature), not, for example, an HTML error page.</summary>
    public static bool LooksLikeFont(string path)
    {
        byte[] h = new byte[4];
        using var fs = File.OpenRead(path);
        if (fs.Read(h, 0, 4) != 4) return false;
        string tag = System.Text.Encoding.ASCII.GetString(h);
        return tag == "OTTO" || tag == "true" || tag == "ttcf" || (h[0] == 0 && h[1] == 1 && h[2] == 0 && h[3] == 0);
    }

    /// <summary>Safe file name in the folder = hash prefix + sanitized font file name.</summary>
    private static string SafeFileName(ManifestFont f)
    {
        string raw = Path.GetFileName(f.FileName);
        char[] bad = Path.GetInvalidFileNameChars();
        // Control characters and characters invalid in file names become '_'. Leading and trailing
        // dots and spaces are trimmed because Windows drops them.
        string clean = new string(raw.Select(c => bad.Contains(c) || c < 32 ? '_' : c).ToArray()).Trim(' ', '.');
        if (clean.Length > 120) clean = clean[..120];
        string ext = "." + f.Format.ToLowerInvariant();
        if (!clean.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            clean = Path.GetFileNameWithoutExtension(clean) + ext;
        // The first 12 hex digits of the hash keep different fonts with the same file name apart.
        // This assumes Sha256 has at least 12 characters.
        return FilePrefix + f.Sha256[..12] + "-" + clean;
    }

    public static InstalledFont Install(ManifestFont font, string downloadedFile)
    {
        if (!LooksLikeFont(downloadedFile))
            throw new InvalidOperationException("Plik nie jest fontem TrueType/OpenType.");

        Directory.CreateDirectory(UserFontsDir);
        string target = Path.Combine(UserFontsDir, SafeFileName(font));

        // Another font may end up having the same name - only overwrite it if the content is identical.
        if (!File.Exists(target) || !string.Equals(FileSha256(target), font.Sha256, StringComparison.OrdinalIgnoreCase))
            File.Copy(downloadedFile, target, overwrite: true);

        string regName;
        // HKCU needs no administrator rights. The key is created if it is missing.
        using (var key = Registry.CurrentUser.CreateSubKey(FontsRegKey, true)!)
        {
            regName = PickValueName(key, font, target);
            key.SetValue(regName, target, RegistryValueKind.String);
        }
        // AddFontResourceW returns the number of fonts added, and 0 means Windows rejected the
        // file.
        if (Native.AddFontResourceW(target) == 0)
        {
            // Registration failed - we do not leave a registry entry with no font material.
            using (var key = Registry.CurrentUser.OpenSubKey(FontsRegKey, true))
                key?.DeleteValue(regName, false);
            TryDelete(target);
            throw new InvalidOperationException("Windows odrzucił plik fontu (AddFontResource).");
        }

        return new InstalledFont
        {
            Sha256 = font.Sha256.ToLowerInvariant(),
            FontId = font.Id,
            Family = font.Family,
            Style = font.Style,
            FullName = font.FullName,
            FilePath = target,
            RegistryValue = regName,
            InstalledAt = DateTime.Now
        };
    }

    private static string PickValueName(RegistryKey key, ManifestFont font, string target)
    {
        string baseName = string.IsNullOrWhiteSpace(font.WindowsName) ? font.FullName + " (TrueType)" : font.WindowsName;
        // The name is tried without a suffix first, then with suffixes. A name that already points
        // to this same file is reused, so reinstalling never produces duplicates.
        string[] candidates = { baseName, baseName + " [MILEDEX]", baseName + " [MILEDEX " + font.Sha256[..8] + "]" };
        foreach (string n in candidates)
        {
            string? occupant = key.GetValue(n) as string;
            if (occupant == null || SamePath(occupant, target))
                return n;
        }
        // If all three candidates belong to other files, a GUID makes the name unique, so no
        // existing entry is ever overwritten.
        return baseName + " [MILEDEX " + Guid.NewGuid().ToString("N") + "]";
    }

    private static bool SamePath(string registryData, string path)
    {
        // Registry data may be only a file name. Windows then resolves it against the fonts
        // folder, so the comparison does the same.
        string full = Path.IsPathRooted(registryData) ? registryData : Path.Combine(UserFontsDir, registryData);
        return string.Equals(Path.GetFullPath(full), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Checks that the font file and its registry entry are in place (for self-healing after removal)</summary>
    public static bool IsIntact(InstalledFont f)
    {
        if (!File.Exists(f.FilePath))
            return false;
        using var key = Registry.CurrentUser.OpenSubKey(FontsRegKey);
        string? reg = key?.GetValue(f.RegistryValue) as string;
        return reg != null && SamePath(reg, f.FilePath);
    }

    public static UninstallOutcome Uninstall(InstalledFont f)
    {
        if (!IsOwnedPath(f.FilePath))
        {
            Log.Warn($"Pominięto usuwanie {f.FullName}: ścieżka {f.FilePath} nie należy do programu.");
            return UninstallOutcome.Skipped;
        }
        // Each successful RemoveFontResourceW drops one reference. The limit of 10 stops the loop
        // if a call keeps reporting success.
        for (int i = 0; i < 10 && Native.RemoveFontResourceW(f.FilePath); i++) { } // AddFontResource may have registered it multiple times
        using (var key = Registry.CurrentUser.OpenSubKey(FontsRegKey, true))
        {
            string? reg = key?.GetValue(f.RegistryValue) as string;
            // We only delete the registry value if it points to OUR file - otherwise we may erase someone else's font.
            if (reg != null && SamePath(reg, f.FilePath))
                key!.DeleteValue(f.RegistryValue, false);
        }
        // A file that is still locked is left for a later TryDeletePending, and the caller has to
        // record it.
        return TryDelete(f.FilePath) ? UninstallOutcome.Removed : UninstallOutcome.PendingDelete;
    }

    public static bool TryDeletePending(string path)
    {
        // A path the program does not own returns true so the caller drops it from the pending
        // list, without deleting anything.
        if (!IsOwnedPath(path))
            return true;
        Native.RemoveFontResourceW(path);
        return TryDelete(path);
    }

    private static bool TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Plik {path} jest używany - usunę go później ({e.Message}).");
            return false;
        }
    }

    public static void BroadcastFontChange()
    {
        // SMTO_ABORTIFHUNG with a 1000 ms timeout keeps a hung window from blocking the broadcast.
        Native.SendMessageTimeoutW(Native.HWND_BROADCAST, Native.WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero,
            Native.SMTO_ABORTIFHUNG, 1000, out _);
    }
}
