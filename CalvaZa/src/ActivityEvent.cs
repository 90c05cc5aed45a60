/*
 * Turns a detected file change into an activity event, gathering the change's paths, sizes,
 * timestamps and origin evidence into a metadata dictionary with snake_case keys. FromChange takes
 * event type, source, detection time, room and path from its inputs, and uses the defaults for the
 * event id and actor.
 */
namespace CalvaZa;

internal sealed class ActivityEvent
{
    public string EventId { get; set; } = Guid.NewGuid().ToString();
    public string EventType { get; set; } = "";
    public string Source { get; set; } = "unknown";
    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.Now;
    public string Actor { get; set; } = AppInfo.WindowsUser;
    public int RoomId { get; set; }
    public string FilePath { get; set; }
    public Dictionary<string, object?> Metadata { get; set; } = [];

    /// <summary>
    /// Optional keys appear only when their data exists, so readers of Metadata must treat a
    /// missing key as absent.
    /// </summary>
    public static ActivityEvent FromChange(DetectedChange change, string watchFolder, int roomId, ChangeOrigin origin)
    {
        var metadata = new Dictionary<string, object?>
        {
            ["watch_folder"] = watchFolder,
            ["relative_path"] = Path.GetRelativePath(watchFolder, change.Path),
            ["file_name"] = Path.GetFileName(change.Path),
            ["extension"] = Path.GetExtension(change.Path).TrimStart('.').ToLowerInvariant(),
            ["origin_evidence"] = origin.Evidence
        };
        if (origin.SyncthingDevice is not null)
        {
            // Which device originated this change -- the strongest "who" evidence we have.
            metadata["syncthing_device"] = origin.SyncthingDevice;
        }
        if (change.Current is { } curr)
        {
            metadata["size_bytes"] = curr.Size;
            metadata["modified_at"] = new DateTimeOffset(curr.LastWriteUtc, TimeSpan.Zero);
        }
        if (change.Previous is { } prev)
        {
            metadata["previous_size_bytes"] = prev.Size;
            metadata["previous_modified_at"] = new DateTimeOffset(prev.LastWriteUtc, TimeSpan.Zero);
        }
        if (change.OldPath is not null)
        {
            metadata["old_path"] = change.OldPath;
        }
        if (change.WhileClientStopped)
        {
            metadata["while_client_stopped"] = true;
        }
        // A case-insensitive match, so "a.SYNC-CONFLICT-x.txt" is flagged too.
        if (Path.GetFileName(change.Path).Contains(".sync-conflict-", StringComparison.OrdinalIgnoreCase))
        {
            metadata["syncthing_conflict_copy"] = true;
        }
        return new ActivityEvent
        {
            EventType = "file." + change.Kind.ToString().ToLowerInvariant(),
            Source = origin.Source,
            OccurredAt = change.DetectedAt,
            RoomId = roomId,
            FilePath = change.Path,
            Metadata = metadata
        };
    }
}
