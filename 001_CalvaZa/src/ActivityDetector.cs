using System.Collections.Concurrent;
using System.Text.Json;

namespace CalvaZa;

/// <summary>Stan pliku do porównania snapshotów.</summary>
internal sealed record FileEntry(long Size, DateTime LastWriteUtc);

/// <summary>Wykryta zmiana pliku.</summary>
internal sealed record DetectedChange(
    ChangeKind Kind,
    string Path,
    string? OldPath,
    FileEntry? Current,
    FileEntry? Previous,
    DateTimeOffset DetectedAt,
    bool WhileClientStopped);
