/*
 * Keeps sync state in a JSON file and works out whether a file change was made on this machine or
 * delivered by Syncthing from another device. SyncState is read and written whole under one static
 * lock. A corrupt state file is copied aside and replaced by empty state. While Active is set,
 * SyncthingMonitor.RunAsync long-polls the local Syncthing REST event stream, and Remember turns
 * each event into a timestamped record keyed by full path. TryResolve matches a detected change
 * against those records and, when none match, falls back on the monitor's status and the folder's
 * watcher settings, returning null while waiting is still worthwhile.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;

#nullable enable

namespace CalvaZa;

/// <summary>
/// The state is serialized as a whole, so every public property here becomes part of the state
/// file.
/// </summary>
internal sealed class SyncState
{
    /// <summary>
    /// This lock is static, so Load and Save on any instance are serialized against each other
    /// within the process.
    /// </summary>
    private static readonly object Sync = new();
    public long? Revision { get; set; } // null = jeszcze nie synchronizowano (pusta tablica ma wartość 0, nie null)
    public string? ServerUrl { get; set; }
    public DateTime? LastSync { get; set; }
    public List<InstalledFont> Installed { get; set; } = [];
    public List<InstalledFont> LocalFonts { get; set; } = [];
    public List<string> PendingDeletes { get; set; } = [];

    /// <summary>Odczyt stanu z pliku pod tym samym zamkiem co Save.</summary>
    public static SyncState Load()
    {
        lock (Sync)
        {
            try
            {
                if (File.Exists(AppInfo.StateFile))
                    return JsonSerializer.Deserialize<SyncState>(File.ReadAllText(AppInfo.StateFile), Json.Options) ?? new();
            }
            catch (Exception ex)
            {
                Log.Error("Błąd odczytu stanu - zaczynam od pustego", ex);
                // Zachowaj uszkodzony plik jako dowód tego, co się stało.
                try { File.Copy(AppInfo.StateFile, AppInfo.StateFile + ".broken-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true); } catch { }
            }
            return new();
        }
    }

    public void Save()
    {
        lock (Sync) Json.WriteAtomic(AppInfo.StateFile, this);
    }
}
// ---- Pochodzenie zmian: lokalnie albo z konkretnego urządzenia Syncthing ----

internal sealed record ChangeOrigin(string Source, string Evidence, string? SyncthingDevice = null);

internal sealed class SyncthingMonitor
{
    /// <summary>
    /// SyncthingWrite marks a write that Syncthing itself performed, either a finished item or a
    /// temp-file rename. RemoteChange carries the announcing device, and LocalChange is Syncthing's
    /// own detection of a change on this machine.
    /// </summary>
    private enum RecordKind { SyncthingWrite, RemoteChange, LocalChange }
    private sealed record Record(RecordKind Kind, DateTimeOffset At, string? Device, string Evidence, bool IsDelete);

    private sealed class SyncthingEvent
    {
        public long Id { get; set; }
        public string Type { get; set; } = "";
        public DateTimeOffset Time { get; set; }
        public JsonElement Data { get; set; }
    }

    /// <summary>
    /// Each path maps to a list of records, looked up case-insensitively. The dictionary itself is
    /// the lock for every read and write of these lists.
    /// </summary>
    private readonly Dictionary<string, List<Record>> _records = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan RecordLifetime = TimeSpan.FromMinutes(30);
    /// <summary>
    /// A record may precede the local detection by up to this much and still count for it.
    /// </summary>
    private static readonly TimeSpan DetectionLag = TimeSpan.FromSeconds(15);
    private volatile SyncthingConfig? _config;
    public volatile bool Active;
    public SyncthingStatus Status { get; private set; } = SyncthingStatus.NotFound;
    private volatile bool _checked; // Czy stan Syncthing został już choć raz sprawdzony

    public event Action? StatusChanged;

    /// <summary>
    /// Stays null until SetStatus has run once, so callers can tell "not yet checked" apart from
    /// "not found".
    /// </summary>
    public string? StatusText => !_checked ? null : Status switch
    {
        SyncthingStatus.Unreachable => "unreachable",
        SyncthingStatus.Connected => "connected",
        _ => "not_found",
    };

    /// <summary>Wzorzec własnych plików roboczych Syncthing (~syncthing~nazwa.tmp albo .syncthing.nazwa.tmp).</summary>
    public static bool IsSyncthingTempFile(string name) =>
        (name.StartsWith("~syncthing~", StringComparison.OrdinalIgnoreCase) || name.StartsWith(".syncthing.", StringComparison.OrdinalIgnoreCase))
        && name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);

    /// <summary>Plik roboczy Syncthing właśnie przemianowano na docelową nazwę - zapis pochodzi od Syncthing.</summary>
    public void NoteTempRename(string targetPath) => Add(targetPath, new Record(RecordKind.SyncthingWrite, DateTimeOffset.Now, null, "temp_rename", false));

    /// <summary>Skąd przyszła zmiana. Jeśli krótko przed zmianą widać ItemFinished dla tej ścieżki, zmianę dociągnął Syncthing z innego urządzenia. Zwraca null, gdy na rozstrzygnięcie trzeba jeszcze poczekać.</summary>
    public ChangeOrigin? TryResolve(string path, DateTimeOffset detectedAt, bool isDelete, DateTimeOffset now)
    {
        lock (_records)
        {
            // Lookup uses the path as given, while Add stores GetFullPath results, so callers
            // should pass a full path. A missing entry yields a throwaway empty list.
            var list = _records.TryGetValue(path, out var l) ? l : [];
            // A write counts if it lies from 15 s before to 30 s after detection: a detection at
            // t=100 s accepts writes from t=85 s to t=130 s.
            var write = list.LastOrDefault(r => r.Kind == RecordKind.SyncthingWrite && r.IsDelete == isDelete && r.At >= detectedAt - DetectionLag && r.At <= detectedAt + TimeSpan.FromSeconds(30));
            if (write is not null)
            {
                // The announcing RemoteChange may come up to 10 minutes before the write or 5 s
                // after it. It supplies the device name and is consumed.
                var remote = list.LastOrDefault(r => r.Kind == RecordKind.RemoteChange && r.IsDelete == isDelete && r.At <= write.At + TimeSpan.FromSeconds(5) && r.At >= write.At - TimeSpan.FromMinutes(10));
                if (remote is not null) list.Remove(remote);
                // Every write within 30 s of the match is consumed with it, so the same burst is
                // not matched again for a later change.
                list.RemoveAll(r => r.Kind == RecordKind.SyncthingWrite && (r.At - write.At).Duration() <= TimeSpan.FromSeconds(30));
                return new ChangeOrigin("syncthing", write.Evidence, remote?.Device);
            }
            // This is reached only when no Syncthing write matched. A local-change record has a
            // lower time bound but no upper one.
            var local = list.LastOrDefault(r => r.Kind == RecordKind.LocalChange && r.IsDelete == isDelete && r.At >= detectedAt - DetectionLag);
            if (local is not null)
            {
                list.Remove(local);
                return new ChangeOrigin("local", "syncthing_local_change");
            }
        }
        // Until Syncthing has been checked once, wait up to 20 s after detection, then answer
        // "unknown".
        if (!_checked)
        {
            if (now - detectedAt < TimeSpan.FromSeconds(20)) return null;
            return new ChangeOrigin("unknown", "syncthing_not_checked");
        }
        var config = _config;
        var folder = config?.FolderFor(path);
        // Without Syncthing, every change is taken as local at once, with no waiting.
        if (Status == SyncthingStatus.NotFound) return new ChangeOrigin("local", "no_syncthing");
        // Obecny Syncthing i żaden z jego folderów nie obejmuje tej ścieżki - zmiana pewnie dzieje się u nas
        if (config is not null && Status == SyncthingStatus.Connected && folder is null) return new ChangeOrigin("local", "outside_syncthing_folder");
        // When Syncthing is unreachable or its config is missing, wait 5 s, then answer "unknown".
        if (config is null || Status != SyncthingStatus.Connected)
        {
            if (now - detectedAt < TimeSpan.FromSeconds(5)) return null;
            return new ChangeOrigin("unknown", "syncthing_unavailable");
        }
        // folder is non-null here, because the connected case with a config and no folder has
        // already returned.
        if (!folder!.WatcherEnabled)
        {
            if (now - detectedAt < TimeSpan.FromSeconds(15)) return null;
            return new ChangeOrigin("unknown", "syncthing_watcher_disabled");
        }
        // The watcher holds changes back for its delay, and deletes longer, so the wait grows with
        // it: a 10 s delay gives 40 s for a change and 90 s for a delete.
        var window = TimeSpan.FromSeconds((isDelete ? folder.WatcherDelaySeconds * 6 : folder.WatcherDelaySeconds) + 30);
        return now - detectedAt < window ? null : new ChangeOrigin("unknown", "no_syncthing_confirmation");
    }

    /// <summary>Pętla monitora: gdy aktywny, wczytuje konfigurację Syncthing i nasłuchuje jego zdarzeń; po błędzie ponawia próbę.</summary>
    public async Task RunAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            if (Active)
            {
                // The config is reloaded on each pass and published before polling, so TryResolve
                // sees the same folders that Remember uses.
                var config = SyncthingConfig.Load();
                _config = config;
                if (config is null)
                    SetStatus(SyncthingStatus.NotFound);
                else
                {
                    try { await PollEventsAsync(config, stop); }
                    catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException) && !stop.IsCancellationRequested)
                    {
                        // Warns only on the transition, so repeated failures log once.
                        if (Status != SyncthingStatus.Unreachable) Log.Warn($"Syncthing nie odpowiada: {ex.Message}");
                        SetStatus(SyncthingStatus.Unreachable);
                    }
                }
            }
            // Active is read again here: 30 s between reconnect attempts while active, or a 2 s
            // recheck otherwise. Cancellation ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(Active ? 30 : 2), stop); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task PollEventsAsync(SyncthingConfig config, CancellationToken stop)
    {
        // Syncthing używa certyfikatu samopodpisanego - akceptujemy go tylko dla adresu lokalnego
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (request, _, _, _) => request.RequestUri?.IsLoopback == true };
        // The 90 s client timeout exceeds the 60 s long-poll timeout sent to Syncthing, so an idle
        // poll returns an empty list instead of failing.
        using var http = new HttpClient(handler) { BaseAddress = config.ApiAddress, Timeout = TimeSpan.FromSeconds(90) };
        http.DefaultRequestHeaders.Add("X-API-Key", config.ApiKey);
        // Starts at 0 on each call of this method, so a reconnect asks for events from the start
        // again.
        long since = 0;
        // The loop returns normally once Active is cleared, after the current poll completes.
        while (!stop.IsCancellationRequested && Active)
        {
            var events = await http.GetFromJsonAsync<List<SyncthingEvent>>($"rest/events?events=ItemFinished,LocalChangeDetected,RemoteChangeDetected&since={since}&timeout=60", stop) ?? [];
            if (Status != SyncthingStatus.Connected) Log.Info($"Syncthing: połączono ({config.ApiAddress}, folderów: {config.Folders.Count}).");
            SetStatus(SyncthingStatus.Connected);
            foreach (var item in events)
            {
                // Keeping the highest ID seen means the next request asks only for newer events.
                since = Math.Max(since, item.Id);
                Remember(config, item);
            }
            // Pruning after every batch bounds the records to RecordLifetime.
            Prune();
        }
    }

    private void Remember(SyncthingConfig config, SyncthingEvent item)
    {
        var data = item.Data;
        // Returns a string property of the event data, or null when the data is not an object or
        // the value is not a string.
        string? text(string name) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // Event types name the folder and path with different keys, so both spellings are tried.
        var folderId = text("folderID") ?? text("folder");
        var relative = text("path") ?? text("item");
        var folder = config.Folders.FirstOrDefault(f => f.Id == folderId);
        // Events for folders absent from the loaded config are dropped.
        if (folder is null || relative is null) return;
        string full;
        // Syncthing reports paths with forward slashes; a path that cannot be resolved drops the
        // event.
        try { full = Path.GetFullPath(Path.Combine(folder.Path, relative.Replace('/', Path.DirectorySeparatorChar))); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return; }
        var action = text("action");
        var isDelete = action is "delete" or "deleted";
        switch (item.Type)
        {
            case "ItemFinished":
                // Only a finished item whose error property exists and is JSON null is counted.
                // Failed items leave no record.
                if (!data.TryGetProperty("error", out var err) || err.ValueKind != JsonValueKind.Null) return;
                Add(full, new Record(RecordKind.SyncthingWrite, item.Time, null, "syncthing_item_finished", isDelete));
                break;
            case "LocalChangeDetected":
                Add(full, new Record(RecordKind.LocalChange, item.Time, null, "syncthing_local_change", isDelete));
                break;
            case "RemoteChangeDetected":
                // modifiedBy is turned into a device name through the config.
                Add(full, new Record(RecordKind.RemoteChange, item.Time, config.DeviceName(text("modifiedBy")), "syncthing_remote_change", isDelete));
                break;
        }
    }

    private void Add(string path, Record record)
    {
        lock (_records)
        {
            // Normalizing here lets different spellings of one file share a list.
            var normalized = Path.GetFullPath(path);
            if (!_records.TryGetValue(normalized, out var list))
                _records[normalized] = list = [];
            list.Add(record);
        }
    }

    private void Prune()
    {
        var cutoff = DateTimeOffset.Now - RecordLifetime;
        lock (_records)
        {
            // Iterating a snapshot allows emptied paths to be removed from the dictionary during
            // the loop.
            foreach (var (path, list) in _records.ToList())
            {
                list.RemoveAll(record => record.At < cutoff);
                if (list.Count == 0) _records.Remove(path);
            }
        }
    }

    private void SetStatus(SyncthingStatus status)
    {
        // The first call always fires StatusChanged, even for NotFound, which equals the initial
        // Status.
        if (Status == status && _checked) return;
        Status = status;
        _checked = true;
        StatusChanged?.Invoke();
    }
}

/// <summary>Folder Syncthing wraz z ustawieniami jego obserwatora zmian.</summary>
internal sealed record SyncthingFolder(string Id, string Label, string Path, bool WatcherEnabled, int WatcherDelaySeconds);
