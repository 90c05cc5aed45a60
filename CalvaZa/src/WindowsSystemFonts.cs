using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CalvaZa;

/// <summary>The fonts Windows already has installed (HKLM\...\Fonts).</summary>
internal sealed class WindowsSystemFonts
{
    private const string FontsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
    private readonly HashSet<string> _names;

    private WindowsSystemFonts(HashSet<string> names) => _names = names;

    public int Count => _names.Count;

    public static WindowsSystemFonts Load()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any failure leaves the set empty or partial, so every font then counts as not installed
        // rather than the load failing.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(FontsKey);
            // A missing Fonts key yields no names instead of a null dereference.
            foreach (var value in key?.GetValueNames() ?? [])
            {
                names.UnionWith(Names(value));
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Nie można odczytać listy fontów systemowych: {ex.Message}");
        }
        return new WindowsSystemFonts(names);
    }

    // "Segoe UI & Segoe UI Bold (TrueType)" -> {"Segoe UI", "Segoe UI Bold"}
    private static IEnumerable<string> Names(string windowsName) =>
        SuffixRegex.Replace(windowsName, "").Split(
            [" & "], StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).Where(n => n.Length > 0);

    /// <summary>True when the font is already installed — its faces are a subset of an installed
    /// font's faces. (Subset of faces, not font↔face agreement: a `.ttc` *family* such as Unitype
    /// Boracyjny carries several unrelated faces under its family name, so an agreement test makes
    /// the whole family unreachable.)</summary>
    public bool Covers(ManifestFont font)
    {
        // An empty or whitespace WindowsName falls back to FullName; the same splitting applies to
        // both.
        var faces = Names(string.IsNullOrWhiteSpace(font.WindowsName) ? font.FullName : font.WindowsName).ToList();
        // An empty face list is never treated as covered, since All on an empty list would be
        // true.
        return faces.Count > 0 && faces.All(_names.Contains);
    }

    private static readonly Regex SuffixRegex = new(@"\s*\((TrueType|OpenType|All res)\)\s*$", RegexOptions.IgnoreCase);
}
