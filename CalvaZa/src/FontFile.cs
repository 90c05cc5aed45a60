using System.Text;

namespace CalvaZa;

/// <summary>
/// Minimal OpenType/TrueType reader: for a .ttf/.otf file, the family name (nameID 16/1),
/// style (17/2), and full name (4) are read from the 'name' table. For a .ttc/.otc
/// collection, each embedded font face is read (there can be many in a single file).
/// Preference: Unicode Windows-English names, then Unicode any-language.
/// </summary>
internal sealed class FontFile
{
    /// <summary>Format as declared in the manifest (e.g., "ttf"-"ttc") - determines the Windows name suffix.</summary>
    public required string Format { get; init; }
    /// <summary>
    /// Full names of the faces inside a collection (in file order) - for regular .ttf/.otf files there is exactly one element.
    /// Multiple elements = one file with many different fonts.
    /// </summary>
    public required List<string> FullNames { get; init; }
    public required string Family { get; init; }
    public required string Style { get; init; }

    /// <summary>
    /// Name for the manifest and status reporting - for a single font it is its full name,
    /// for a collection the distinct face names joined with " &amp; ".
    /// </summary>
    public string FullName => string.Join(" & ", FullNames.Distinct());

    /// <summary>
    /// Value name under HKCU\...\Fonts (WPF, GDI, and DirectWrite all see it)
    /// - e.g., "Some Font Light (TrueType)" (OpenType - for .otf/.otc).
    /// </summary>
    public string WindowsName => FullName + (Format is "otf" or "otc" ? " (OpenType)" : " (TrueType)");

    /// <summary>
    /// Reads a font file: its one face, or every face of a <c>ttcf</c> collection. The format comes
    /// from the data (collection or not, CFF outlines or not). Null when no face parses.
    /// </summary>
    public static FontFile? Read(string path)
    {
        byte[] d = File.ReadAllBytes(path);
        bool collection = d.Length >= 12 && Tag(d, 0) == "ttcf";
        // A collection header lists the offset of each face's table directory after its 12 bytes.
        var offsets = collection
            ? Enumerable.Range(0, (int)Math.Min(U32(d, 8), (uint)(d.Length - 12) / 4)).Select(i => (int)U32(d, 12 + 4 * i))
            : new[] { 0 };
        var faces = offsets.Select(o => ReadFace(d, o)).Where(f => f is not null).Select(f => f!.Value).ToList();
        if (faces.Count == 0)
            return null;
        bool cff = faces[0].Cff;
        return new FontFile
        {
            Format = collection ? (cff ? "otc" : "ttc") : (cff ? "otf" : "ttf"),
            FullNames = faces.Select(f => f.Full).ToList(),
            Family = faces[0].Family,
            Style = faces[0].Style
        };
    }

    /// <summary>
    /// Parses one face whose table directory starts at off (0 for a single font, an offset from the
    /// collection header for .ttc/.otc). Returns null when the signature is unknown, there is no
    /// 'name' table, or the table has no family name (nameID 1).
    /// </summary>
    private static (bool Cff, string Full, string Family, string Style)? ReadFace(byte[] d, int off)
    {
        // The 12-byte offset table header must fit before any field is read, because U16/U32 index
        // the array directly.
        if (off < 0 || off > d.Length - 12)
            return null;
        string tag = Tag(d, off);
        bool cff;
        if (tag == "OTTO")
            cff = true;
        else if (tag == "true" || (d[off] == 0 && d[off + 1] == 1 && d[off + 2] == 0 && d[off + 3] == 0))
            cff = false;
        else
            return null;

        // Sequential table scan - finding 'name' - no hash map needed for a handful of tables.
        int n = U16(d, off + 4);
        // The cap of 200 bounds the loop when numTables is corrupt, since U16 can return up to
        // 65535.
        for (int i = 0; i < n && i < 200; i++)
        {
            // Each table record is 16 bytes (tag, checksum, offset, length) and follows the
            // 12-byte header, so record 2 starts at off+44.
            int rec = off + 12 + 16 * i;
            if (rec > d.Length - 16)
                break;
            if (Tag(d, rec) != "name")
                continue;
            // Offset and length in the record are counted from the start of the file, not from the
            // face. A value above int.MaxValue turns negative in the cast, and ReadNames then
            // rejects it.
            var names = ReadNames(d, (int)U32(d, rec + 8), (int)U32(d, rec + 12));
            names.TryGetValue(16, out string? fam);
            names.TryGetValue(17, out string? sty);
            if (!names.TryGetValue(1, out string? family))
                return null;
            names.TryGetValue(2, out string? subfam);
            // With no full name (nameID 4), it is built from family and subfamily, e.g. "Foo" +
            // "Bold" -> "Foo Bold". Trim removes the trailing space when the subfamily is missing.
            string fullName = names.TryGetValue(4, out string? f4) ? f4 : (family + " " + subfam).Trim();
            // Typographic family and style (16/17) take precedence over the legacy 1/2 values, so
            // weights like "Light" stay inside one family.
            return (cff, fullName, fam ?? family, sty ?? subfam ?? "");
        }
        return null;
    }

    /// <summary>nameID -> value, preferring Unicode Windows-en-US over Unicode any-language.</summary>
    private static Dictionary<int, string> ReadNames(byte[] d, int off, int len)
    {
        var best = new Dictionary<int, (int prio, string val)>();
        // The whole table must lie inside the file, and 6 bytes is the minimum header (format,
        // count, stringOffset).
        if (off < 0 || len < 6 || off > d.Length - len)
            return new Dictionary<int, string>();
        int count = U16(d, off + 2);
        // Computed as long so that the string offset plus each record's offset cannot overflow int
        // before the bounds check.
        long strings = (long)off + U16(d, off + 4);
        for (int i = 0; i < count; i++)
        {
            int rec = off + 6 + 12 * i;
            // Each name record is 12 bytes. Records that would run past the table's declared
            // length stop the scan.
            if (rec + 12 > off + len)
                break;
            int pid = U16(d, rec), eid = U16(d, rec + 2), lang = U16(d, rec + 4), nid = U16(d, rec + 6);
            if (nid is not (1 or 2 or 4 or 16 or 17))
                continue;
            int prio = 0;
            if (pid == 3 && lang == 0x0409)
                prio = 4;
            else if (pid == 3 && (lang & 0xFF) == 9)
                prio = 3;          // English, any region
            else if (pid == 0 || (pid == 3 && eid is 0 or 1 or 10))
                prio = 2;          // Unicode / Windows Unicode BMP / full
            else if (pid == 1 && eid == 0)
                prio = 1;          // Macintosh Roman
            // A record only replaces one of strictly higher priority, so among equal-priority
            // records the first one in the file wins.
            if (prio == 0 || (best.TryGetValue(nid, out var b) && b.prio >= prio))
                continue;
            int sLen = U16(d, rec + 8);
            long sOff = strings + U16(d, rec + 10);
            // This only checks the end of the string against the file. A record pointing outside
            // the name table but still inside the file is accepted.
            if (sOff + sLen > d.Length)
                continue;
            // Macintosh records (platform 1) are single-byte, and everything else here is
            // UTF-16BE. NUL characters are stripped because some fonts pad names with them.
            string s = (pid == 1
                ? Encoding.Latin1.GetString(d, (int)sOff, sLen)
                : Encoding.BigEndianUnicode.GetString(d, (int)sOff, sLen)).Replace("\0", "").Trim();
            if (s.Length > 0)
                best[nid] = (prio, s.Length > 255 ? s[..255] : s);
        }
        return best.ToDictionary(kv => kv.Key, kv => kv.Value.val);
    }

    private static string Tag(byte[] d, int o) => Encoding.ASCII.GetString(d, o, 4);
    /// <summary>
    /// OpenType stores all integers big-endian.
    /// </summary>
    private static int U16(byte[] d, int o) => (d[o] << 8) | d[o + 1];
    private static uint U32(byte[] d, int o) => (uint)((d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3]);
}
