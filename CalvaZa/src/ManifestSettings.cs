namespace CalvaZa;

/// <summary>What the server tells this PC to do besides fonts: the activity journal and its room.</summary>
internal sealed class ManifestSettings
{
    public bool ActivityEnabled { get; set; }
    public string? PresentationFolder { get; set; }
    public int? RoomId { get; set; }
}
