using System.Text.Json;

namespace CalvaZa;

/// <summary>Storing events in the queue folder and sending them to the server.</summary>
internal sealed partial class ActivityQueue
{
    /// <summary>Stores the event as a queue file; IO errors reach the caller.</summary>
    public void Enqueue(ActivityEvent activityEvent)
    {
        lock (_enqueueLock)
        {
            var path = Path.Combine(QueueDir, $"{DateTime.UtcNow.Ticks:D20}-{++_sequence:D6}-{activityEvent.EventId}.json");
            // Written under a .tmp name first, so Pending (*.json) never takes half a file.
            Json.WriteAtomic(path, activityEvent);
        }
        _signal.Release();
    }

    /// <summary>Sends every pending file in batches; returns whether anything was sent.</summary>
    private async Task<bool> SendPendingAsync(CancellationToken stop)
    {
        var api = Api();
        if (api is null)
        {
            LastError = "Brak połączenia z serwerem: komputer nie jest zalogowany.";
            return false;
        }
        var sent = false;
        List<string> batch;
        while ((batch = Pending(BatchSize)).Count > 0)
        {
            var events = new List<(string Path, ActivityEvent Event)>();
            foreach (var path in batch)
            {
                ActivityEvent? activityEvent = null;
                try { activityEvent = JsonSerializer.Deserialize<ActivityEvent>(File.ReadAllText(path), Json.Options); }
                catch (JsonException e) { Log.Warn($"Dziennik aktywności: nieczytelny plik kolejki {Path.GetFileName(path)}: {e.Message}"); }
                if (activityEvent is null) Reject(path);
                else events.Add((path, activityEvent));
            }
            if (events.Count == 0) continue;
            try
            {
                var rejected = new HashSet<string>(await api.SendEventsAsync(events.Select(e => e.Event).ToList(), stop));
                foreach (var (path, activityEvent) in events)
                {
                    if (rejected.Contains(activityEvent.EventId)) Reject(path);
                    else File.Delete(path);
                }
                LastError = null;
                sent = true;
            }
            catch (Exception e) when (!stop.IsCancellationRequested)
            {
                LastError = e.Message;
                throw;
            }
        }
        return sent;
    }
}
