namespace CalvaZa;

/// <summary>The server's answer to a sync: the repository's fonts and this PC's settings.</summary>
internal sealed class Manifest
{
    public long Revision { get; set; }
    public List<ManifestFont> Fonts { get; set; } = [];
    public ManifestSettings Settings { get; set; } = new();
}
