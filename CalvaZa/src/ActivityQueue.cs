/*
 * Activity events wait as JSON files in a queue directory and a background loop sends them to the
 * server. Start launches RunAsync, which calls SendPendingAsync on each pass; after a pass that
 * sent something it waits up to five minutes for the signal, and otherwise it backs off with a
 * doubling delay. Api reuses one ApiClient while the server URL and pinned certificate stay the
 * same and refreshes its token on every call. Queue files are taken in ordinal name order, and
 * Reject moves a file into a separate rejected directory.
 */
namespace CalvaZa;

/// <summary>
/// Lokalna kolejka zdarzeń (<c>activity\queue</c> w katalogu danych, <see cref="AppInfo.DataDir"/>) z wysyłką
/// do serwera przez pętlę roboczą. Wysyłka wsadowa do 100 zdarzeń.
///
/// Pliki kolejki są brane w porządku leksykograficznym (porównanie porządkowe) nazw,
/// nie po CreationTime.
/// </summary>
internal sealed partial class ActivityQueue : IDisposable
{
    private const int BatchSize = 100;

    private static string QueueDir => Path.Combine(AppInfo.ActivityDir, "queue");
    private static string RejectedDir => Path.Combine(AppInfo.ActivityDir, "rejected");

    private readonly Func<ClientConfig> _config;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly object _enqueueLock = new();
    private Task? _loop;
    private ApiClient? _api;
    private string? _apiTarget;
    private long _sequence;

    public ActivityQueue(Func<ClientConfig> config)
    {
        _config = config;
        Directory.CreateDirectory(QueueDir);
    }

    public int Count
    {
        get
        {
            try
            {
                // The directory is enumerated on every read. DirectoryNotFoundException derives
                // from IOException, so a missing queue directory also yields 0 instead of
                // throwing.
                return Directory.EnumerateFiles(QueueDir, "*.json").Count();
            }
            catch (IOException)
            {
                return 0;
            }
        }
    }

    public string? LastError { get; private set; }

    public void Start() => _loop = Task.Run(() => RunAsync(_stop.Token));

    private ApiClient? Api()
    {
        var cfg = _config();
        var token = cfg.IsLoggedIn ? cfg.GetToken() : null;
        if (token is null)
        {
            return null;
        }
        // URL and certificate pin together form the key. Changing either one disposes the old
        // client and builds a new one, while a new token alone only updates Token. Not being
        // logged in, or having no token, returns null.
        var target = cfg.ServerUrl + "|" + cfg.PinnedCertSha256;
        if (_api is null || _apiTarget != target)
        {
            _api?.Dispose();
            _api = new ApiClient(cfg.ServerUrl, cfg.PinnedCertSha256);
            _apiTarget = target;
        }
        _api.Token = token;
        return _api;
    }

    private async Task RunAsync(CancellationToken stop)
    {
        var delay = TimeSpan.FromSeconds(5);
        while (!stop.IsCancellationRequested)
        {
            var sent = false;
            try
            {
                sent = await SendPendingAsync(stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                Log.Error("Dziennik aktywności: wysyłka", e);
            }
            try
            {
                if (sent)
                {
                    delay = TimeSpan.FromSeconds(5);
                    await _signal.WaitAsync(TimeSpan.FromMinutes(5), stop);
                }
                else
                {
                    await Task.Delay(delay, stop);
                    // Passes that send nothing wait 5, 10, 20, 40, 80 and then 120 s every time
                    // after that, because 160 is capped to 120. Any pass that sends resets the
                    // delay to 5 s.
                    delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 120));
                }
                // Extra releases that piled up during the wait are drained, so they trigger one
                // pass rather than one pass each.
                while (_signal.CurrentCount > 0)
                {
                    _signal.Wait(0);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Starsze pliki jako kolejne porcje — porządek niewrażliwy na ścieżkę katalogu.</summary>
    private static List<string> Pending(int max)
    {
        try
        {
            return Directory.EnumerateFiles(QueueDir, "*.json")
                            .OrderBy(p => p, StringComparer.Ordinal)
                            .Take(max).ToList();
        }
        catch (DirectoryNotFoundException)
        {
            Directory.CreateDirectory(QueueDir);
            return [];
        }
    }

    private static void Reject(string path)
    {
        try
        {
            Directory.CreateDirectory(RejectedDir);
            // overwrite: true means a rejected file with the same name replaces the earlier copy
            // instead of making the move fail.
            File.Move(path, Path.Combine(RejectedDir, Path.GetFileName(path)), overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error("Dziennik aktywności: przenoszenie odrzuconego zdarzenia", e);
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        try
        {
            // The loop gets up to 5 s to stop. Exceptions from a faulted loop are swallowed here.
            _loop?.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // zamykanie — pętla mogła już skończyć
        }
        _api?.Dispose();
        _stop.Dispose();
    }
}
