namespace CalvaZa;

/// <summary>One font of the repository, as the server lists it.</summary>
internal sealed class ManifestFont
{
    public string? Id { get; set; }
    public string Family { get; set; } = "";
    public string Style { get; set; } = "";
    public string FullName { get; set; } = "";
    public string WindowsName { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Format { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
