namespace CalvaZa;

/// <summary>A font this program installed: from the repository, or from the presentation folder (SourcePath set).</summary>
internal sealed class InstalledFont
{
    public string Sha256 { get; set; } = "";
    public string? FontId { get; set; }
    public string Family { get; set; } = "";
    public string Style { get; set; } = "";
    public string FullName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string RegistryValue { get; set; } = "";
    public DateTime InstalledAt { get; set; }
    public string? SourcePath { get; set; }
    public bool Uploaded { get; set; }
    public string? UploadNote { get; set; }
}
