/*
 * Runs sync passes on a background loop and reports them through Status and two events. Each pass
 * loads SyncState, sends the hashes of repository and local fonts with the activity report, then
 * reconciles the manifest: fonts Windows covers are only listed, intact ones are kept, missing or
 * damaged ones are downloaded and hash-checked, and entries no longer listed are uninstalled.
 * Presentation-folder fonts are then installed and uploaded, and the state is saved with the new
 * revision. Dispose cancels the loop and waits up to five seconds for it.
 */
namespace CalvaZa;

/// <summary>
/// Keeps the PC's fonts in step with the repository: one pass at start, on <see cref="TriggerSync"/>
/// and every 30 minutes, never two at once. A font that fails is an entry in the result's errors,
/// not the end of the pass.
/// </summary>
internal sealed class SyncEngine : IDisposable
{
    /// <summary>
    /// Wait between passes when nothing triggers one; a TriggerSync ends the wait early.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Compared case-insensitively when scanning the presentation folder, so FONT.TTF counts.
    /// </summary>
    private static readonly string[] FontExtensions = [".ttf", ".otf", ".ttc", ".otc"];

    /// <summary>
    /// Config and report are fetched through delegates at each pass, so each pass sees what they
    /// return at that moment.
    /// </summary>
    private readonly Func<ClientConfig> _config;
    private readonly Func<ActivityReport?> _report;
    /// <summary>
    /// Starts at zero; each TriggerSync adds one count, which wakes the loop from its wait.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public SyncEngine(Func<ClientConfig> config, Func<ActivityReport?> report)
    {
        _config = config;
        _report = report;
    }

    public SyncStatus Status { get; private set; } = new(SyncPhase.Idle, "Oczekiwanie na synchronizację");

    /// <summary>Raised on every change of status; may come off the UI thread.</summary>
    public event Action<SyncStatus>? StatusChanged;

    /// <summary>Raised after each successful pass, with the server's settings for the app.</summary>
    public event Action<SyncResult>? Synced;

    /// <summary>
    /// Kept in _loop so Dispose can wait for the loop to end.
    /// </summary>
    public void Start() => _loop = Task.Run(() => RunAsync(_stop.Token));

    public void TriggerSync() => _signal.Release();

    private async Task RunAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            await SyncOnceAsync(stop);
            try
            {
                // Returns on timeout or on a trigger, both leading to the next pass; cancelling
                // stop throws and ends the loop.
                await _signal.WaitAsync(Interval, stop);
                // Several requests made during a pass lead to one more pass, not several.
                while (_signal.CurrentCount > 0) _signal.Wait(0);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Returns null when not logged in or when the pass fails as a whole; errors on single fonts
    /// still give a result, which also goes to Synced.
    /// </summary>
    internal async Task<SyncResult?> SyncOnceAsync(CancellationToken stop)
    {
        var cfg = _config();
        // IsLoggedIn requires both URL and token to be non-blank, so a blank token never reaches
        // the server.
        var token = cfg.IsLoggedIn ? cfg.GetToken() : null;
        if (token is null)
        {
            SetStatus(SyncPhase.Error, "Komputer nie jest zalogowany – brak adresu serwera lub tokenu w config.json.");
            return null;
        }
        SetStatus(SyncPhase.Syncing, "Synchronizacja…");
        try
        {
            // A new client per pass, so changes to URL, pin or token take effect on the next pass.
            using var api = new ApiClient(cfg.ServerUrl, cfg.PinnedCertSha256) { Token = token };
            var state = SyncState.Load();
            // Paths for which TryDeletePending returns true leave the list; the rest wait for a
            // later pass.
            state.PendingDeletes.RemoveAll(FontInstaller.TryDeletePending);
            // Hashes of repository and local fonts are both sent, so the server sees everything
            // this program installed.
            var manifest = await api.SyncAsync(state.Revision, state.Installed.Concat(state.LocalFonts).Select(f => f.Sha256),
                _report(), PowerPointInbox.Diagnostics(), stop);
            var windows = WindowsSystemFonts.Load();
            List<InstalledFont> installed = [], removed = [], kept = [];
            List<string> errors = [], systemFonts = [];

            foreach (var font in manifest.Fonts)
            {
                // Covered fonts never enter kept, so an earlier installed entry for the same hash
                // is uninstalled below.
                if (windows.Covers(font))
                {
                    systemFonts.Add(font.FullName);
                    continue;
                }
                // A font already brought in from the presentation folder stays a local font.
                if (state.LocalFonts.Any(f => SameHash(f.Sha256, font.Sha256)))
                    continue;
                var have = state.Installed.FirstOrDefault(f => SameHash(f.Sha256, font.Sha256));
                // An intact entry is kept without downloading; a failed check leads to a fresh
                // install.
                if (have is not null && FontInstaller.IsIntact(have))
                {
                    kept.Add(have);
                    continue;
                }
                try
                {
                    var installedFont = await DownloadAndInstallAsync(api, font, stop);
                    // kept becomes the new state; installed feeds the result and the broadcast.
                    kept.Add(installedFont);
                    installed.Add(installedFont);
                    Log.Info($"Zainstalowano {font.FullName}.");
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Log.Error($"Instalacja {font.FullName}", e);
                    errors.Add($"{font.FullName}: {e.Message}");
                    // Kept in the state, so a later pass still retries it or removes it.
                    if (have is not null) kept.Add(have);
                }
            }

            // A font installed again above has the same hash as its old entry and stays.
            foreach (var font in state.Installed.Where(f => !kept.Any(k => SameHash(k.Sha256, f.Sha256))).ToList())
            {
                // Runs for each old entry whose hash is not in kept, e.g. a font dropped from the
                // manifest or now covered by Windows.
                var outcome = FontInstaller.Uninstall(font);
                // The file path is retried at the start of the next pass.
                if (outcome == UninstallOutcome.PendingDelete) state.PendingDeletes.Add(font.FilePath);
                // Skipped entries still leave the state, since kept replaces Installed, but are
                // not counted as removed.
                if (outcome != UninstallOutcome.Skipped) removed.Add(font);
                Log.Info($"Usunięto {font.FullName} ({outcome}).");
            }
            state.Installed = kept;

            // Shares the installed and errors lists, so local fonts also count in the broadcast
            // and the status.
            await SyncLocalFontsAsync(api, state, manifest, windows, installed, errors, stop);

            // Saved even when some fonts failed; the next pass decides per font by hash and
            // intactness.
            state.Revision = manifest.Revision;
            state.ServerUrl = cfg.ServerUrl;
            state.LastSync = DateTime.Now;
            state.Save();
            // One broadcast for the whole pass, and only when fonts changed.
            if (installed.Count > 0 || removed.Count > 0) FontInstaller.BroadcastFontChange();

            var result = new SyncResult(installed, removed, errors, manifest.Settings, systemFonts);
            // With errors, the status shows only the first; all of them are in the result.
            if (errors.Count == 0)
                SetStatus(SyncPhase.Ok, $"Zsynchronizowano {DateTime.Now:HH:mm}: nowe {installed.Count}, usunięte {removed.Count}");
            else
                SetStatus(SyncPhase.Error, errors[0]);
            Synced?.Invoke(result);
            return result;
        }
        catch (Exception e) when (!stop.IsCancellationRequested)
        {
            // Cancellation during shutdown is not caught here and ends the pass without a status
            // change.
            Log.Error("Synchronizacja", e);
            SetStatus(SyncPhase.Error, "Synchronizacja nieudana: " + e.Message);
            return null;
        }
    }

    private static async Task<InstalledFont> DownloadAndInstallAsync(ApiClient api, ManifestFont font, CancellationToken stop)
    {
        // The finally deletes the temp file after Install returns or any step throws.
        var temp = Path.GetTempFileName();
        try
        {
            await api.DownloadFontAsync(font.Id ?? "", temp, stop);
            // Checked before installing, so a download with a different hash is never installed.
            if (!SameHash(FontInstaller.FileSha256(temp), font.Sha256))
                throw new InvalidDataException("pobrany plik ma inną sumę SHA-256 niż w repozytorium.");
            return FontInstaller.Install(font, temp);
        }
        finally
        {
            File.Delete(temp);
        }
    }

    /// <summary>
    /// Fonts brought in the presentation folder: installed here and sent to the repository, unless
    /// Windows or the repository has them already.
    /// </summary>
    private static async Task SyncLocalFontsAsync(ApiClient api, SyncState state, Manifest manifest, WindowsSystemFonts windows,
        List<InstalledFont> installed, List<string> errors, CancellationToken stop)
    {
        // Settings can be null after deserialisation, hence the null-conditional access.
        var folder = manifest.Settings?.PresentationFolder;
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
        {
            // Enumerated lazily through all subfolders; an IO error while listing arises in the
            // foreach, outside the per-file catch, and fails the whole pass.
            var candidates = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(p => FontExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
                .Select(p => new LocalCandidate(p, Path.GetFileName(p), Path.GetRelativePath(folder, p)));
            foreach (var candidate in candidates)
            {
                try
                {
                    var sha = FontInstaller.FileSha256(candidate.Path);
                    // Matching by hash skips files already installed locally and those the
                    // manifest loop handles.
                    if (state.LocalFonts.Any(f => SameHash(f.Sha256, sha)) || manifest.Fonts.Any(f => SameHash(f.Sha256, sha)))
                        continue;
                    var font = Describe(candidate.Path, candidate.FileName, sha);
                    if (font is null)
                    {
                        Log.Warn($"Pominięto {candidate.RelativePath}: to nie jest czytelny plik fontu.");
                        continue;
                    }
                    // Covers is given the described entry, so the check runs after Describe.
                    if (windows.Covers(font))
                        continue;
                    // SourcePath marks the entry as local and supplies the file name used when
                    // uploading.
                    var local = FontInstaller.Install(font, candidate.Path);
                    local.SourcePath = candidate.Path;
                    state.LocalFonts.Add(local);
                    installed.Add(local);
                    Log.Info($"Zainstalowano z folderu prezentacji {candidate.RelativePath} ({font.FullName}).");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    Log.Error($"Font z folderu prezentacji {candidate.RelativePath}", e);
                    errors.Add($"{candidate.FileName}: {e.Message}");
                }
            }
        }

        // Includes fonts installed earlier in this pass; a failed upload leaves Uploaded false, so
        // it is retried next pass.
        foreach (var local in state.LocalFonts.Where(f => !f.Uploaded))
        {
            try
            {
                var font = Describe(local.FilePath, Path.GetFileName(local.SourcePath ?? local.FilePath), local.Sha256)
                    ?? throw new InvalidDataException("zainstalowany plik nie jest czytelnym fontem.");
                var status = await api.UploadFontAsync(font, local.FilePath, stop);
                local.Uploaded = true;
                // Any status other than exists is recorded as added.
                local.UploadNote = status == "exists" ? "już jest w repozytorium" : "dodano do repozytorium";
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Log.Error($"Wysyłka {local.FullName} do repozytorium", e);
                errors.Add($"{local.FullName}: {e.Message}");
            }
        }
    }

    /// <summary>The repository entry a font file would have, read from the file itself.</summary>
    private static ManifestFont? Describe(string path, string fileName, string sha256) =>
        FontFile.Read(path) is { } file
            ? new ManifestFont
            {
                Family = file.Family, Style = file.Style, FullName = file.FullName, WindowsName = file.WindowsName,
                FileName = fileName, Format = file.Format, Sha256 = sha256
            }
            : null;

    /// <summary>
    /// Hashes compare case-insensitively, so hex in either case matches.
    /// </summary>
    private static bool SameHash(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Status is replaced before the event fires, so handlers reading Status see the new value;
    /// handlers run on the calling thread.
    /// </summary>
    private void SetStatus(SyncPhase phase, string text)
    {
        Status = new SyncStatus(phase, text);
        StatusChanged?.Invoke(Status);
    }

    public void Dispose()
    {
        // Cancelling first lets the loop end; disposal goes on after five seconds even if it has
        // not.
        _stop.Cancel();
        // Wait wraps the loop's cancellation or failure in AggregateException, which is swallowed
        // here.
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        _stop.Dispose();
    }
}
