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

/// <summary>
/// Dziennik zmian plików w folderze prezentacji: obserwator plików i zapisany snapshot (zmiany
/// z czasu, gdy program nie działał). Każda zmiana czeka, aż <see cref="SyncthingMonitor"/> ustali
/// jej pochodzenie, i trafia do <see cref="ActivityQueue"/>.
/// </summary>
internal sealed class ActivityDetector : IDisposable
{
    private readonly SyncthingMonitor _monitor;
    private readonly ActivityQueue _queue;
    private readonly object _lock = new();
    private readonly List<DetectedChange> _pending = [];
    private readonly List<string> _tempsGone = [];
    private readonly Timer _timer;
    private Dictionary<string, FileEntry> _snapshot = new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcher? _watcher;
    private string? _folder;
    private int _roomId;
    private bool _dirty;
    private int _busy;

    public ActivityDetector(SyncthingMonitor monitor, ActivityQueue queue)
    {
        _monitor = monitor;
        _queue = queue;
        _timer = new Timer(_ => Flush(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>Watches <paramref name="folder"/> (null: stops watching); a new folder restarts the watch.</summary>
    public void Apply(string? folder, int roomId)
    {
        lock (_lock)
        {
            _roomId = roomId;
            folder = string.IsNullOrWhiteSpace(folder) ? null : Path.GetFullPath(folder);
            if (string.Equals(folder, _folder, StringComparison.OrdinalIgnoreCase))
                return;
            StopWatching();
            if (folder is null)
                return;
            if (!Directory.Exists(folder))
            {
                Log.Warn($"Dziennik aktywności: folder {folder} nie istnieje.");
                return;
            }
            _folder = folder;
            var saved = LoadSnapshot();
            _snapshot = Scan(folder);
            if (saved is not null)
            {
                foreach (var (path, entry) in _snapshot)
                {
                    if (!saved.TryGetValue(path, out var old)) AddPending(ChangeKind.Created, path, null, entry, null, true);
                    else if (old != entry) AddPending(ChangeKind.Changed, path, null, entry, old, true);
                }
                foreach (var (path, old) in saved.Where(s => !_snapshot.ContainsKey(s.Key)))
                    AddPending(ChangeKind.Deleted, path, null, null, old, true);
            }
            _dirty = true;
            _watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            _watcher.Created += (_, e) => OnEvent(ChangeKind.Created, e.FullPath, null);
            _watcher.Changed += (_, e) => OnEvent(ChangeKind.Changed, e.FullPath, null);
            _watcher.Deleted += (_, e) => OnEvent(ChangeKind.Deleted, e.FullPath, null);
            _watcher.Renamed += (_, e) => OnEvent(ChangeKind.Renamed, e.FullPath, e.OldFullPath);
            _watcher.EnableRaisingEvents = true;
            Log.Info($"Dziennik aktywności: obserwuję {folder} (plików: {_snapshot.Count}).");
        }
    }

    // One snapshot file per folder, so a change of folder never compares two different folders.
    private string SnapshotFile => Path.Combine(AppInfo.ActivityDir, "snapshot-" +
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(_folder!.ToLowerInvariant())))[..16] + ".json");

    private static bool IsTemp(string path) => SyncthingMonitor.IsSyncthingTempFile(Path.GetFileName(path));

    private static FileEntry Entry(FileInfo file) => new(file.Length, file.LastWriteTimeUtc);

    private static Dictionary<string, FileEntry> Scan(string folder) =>
        new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(f => !IsTemp(f.FullName))
            .ToDictionary(f => f.FullName, Entry, StringComparer.OrdinalIgnoreCase);

    private void OnEvent(ChangeKind kind, string path, string? oldPath)
    {
        lock (_lock)
        {
            if (_folder is null)
                return;
            if (kind == ChangeKind.Renamed && IsTemp(oldPath!) && !IsTemp(path))
            {
                // Syncthing writes a temp file and renames it to its target: the target changed.
                _monitor.NoteTempRename(path);
                kind = ChangeKind.Created;
                oldPath = null;
            }
            else if (IsTemp(path))
            {
                // Syncthing's temp files are never journaled. Some platforms (Mono) report the
                // rename to the target as a delete and a create, in either order.
                if (kind == ChangeKind.Deleted)
                {
                    var target = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileName(path)[11..^4]);
                    if (_pending.Any(c => string.Equals(c.Path, target, StringComparison.OrdinalIgnoreCase))) _monitor.NoteTempRename(target);
                    else _tempsGone.Add(target);
                }
                return;
            }
            _snapshot.TryGetValue(oldPath ?? path, out var previous);
            FileEntry? current = null;
            if (kind == ChangeKind.Deleted)
            {
                // Only files are journaled: a path the snapshot never held is a folder or unknown.
                if (previous is null) return;
                _snapshot.Remove(path);
            }
            else
            {
                var file = new FileInfo(path);
                if (!file.Exists) return;
                current = Entry(file);
                // Notifications may come late or out of order: the snapshot tells a new file from a
                // changed one, and a repeated notification of one write carries no new state.
                if (kind != ChangeKind.Renamed) kind = previous is null ? ChangeKind.Created : ChangeKind.Changed;
                if (kind == ChangeKind.Changed && current == previous) return;
                if (oldPath is not null) _snapshot.Remove(oldPath);
                _snapshot[path] = current;
                if (_tempsGone.RemoveAll(t => string.Equals(t, path, StringComparison.OrdinalIgnoreCase)) > 0) _monitor.NoteTempRename(path);
            }
            _dirty = true;
            // A rename reported as a create and a delete (in either order): a new file and a
            // deleted one of the same size and write time are one rename.
            var twin = _pending.FindIndex(c => kind == ChangeKind.Deleted
                ? c.Kind == ChangeKind.Created && c.Current == previous
                : kind == ChangeKind.Created && c.Kind == ChangeKind.Deleted && c.Previous == current);
            if (twin >= 0)
            {
                var other = _pending[twin];
                _pending[twin] = kind == ChangeKind.Created
                    ? other with { Kind = ChangeKind.Renamed, Path = path, OldPath = other.Path, Current = current }
                    : other with { Kind = ChangeKind.Renamed, OldPath = path, Previous = previous };
                return;
            }
            // A write right after its create, still waiting, is the same change with a newer state.
            var waiting = _pending.FindIndex(c => kind == ChangeKind.Changed && c.Kind is ChangeKind.Created or ChangeKind.Changed
                && string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase));
            if (waiting >= 0)
                _pending[waiting] = _pending[waiting] with { Current = current };
            else
                AddPending(kind, path, oldPath, current, previous, false);
        }
    }

    private void AddPending(ChangeKind kind, string path, string? oldPath, FileEntry? current, FileEntry? previous, bool whileStopped) =>
        _pending.Add(new DetectedChange(kind, path, oldPath, current, previous, DateTimeOffset.Now, whileStopped));

    /// <summary>Sends the changes whose origin is known and saves the snapshot when it changed.</summary>
    private void Flush()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            return;
        try
        {
            lock (_lock)
            {
                if (_folder is null)
                    return;
                foreach (var change in _pending.ToList())
                {
                    var origin = _monitor.TryResolve(change.Path, change.DetectedAt, change.Kind == ChangeKind.Deleted, DateTimeOffset.Now);
                    if (origin is null)
                        continue;
                    _queue.Enqueue(ActivityEvent.FromChange(change, _folder, _roomId, origin));
                    _pending.Remove(change);
                }
                if (_dirty)
                {
                    Json.WriteAtomic(SnapshotFile, _snapshot);
                    _dirty = false;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Dziennik aktywności: zapis zmian: " + e.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private Dictionary<string, FileEntry>? LoadSnapshot()
    {
        try
        {
            if (File.Exists(SnapshotFile))
                return new(JsonSerializer.Deserialize<Dictionary<string, FileEntry>>(File.ReadAllText(SnapshotFile), Json.Options)!,
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warn("Dziennik aktywności: nieczytelny snapshot: " + e.Message);
        }
        return null;
    }

    private void StopWatching()
    {
        _watcher?.Dispose();
        _watcher = null;
        if (_folder is not null && _dirty)
            Json.WriteAtomic(SnapshotFile, _snapshot);
        _pending.Clear();
        _tempsGone.Clear();
        _folder = null;
    }

    public void Dispose()
    {
        _timer.Dispose();
        lock (_lock)
        {
            try { StopWatching(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn("Dziennik aktywności: zapis snapshotu: " + e.Message); }
        }
    }
}
