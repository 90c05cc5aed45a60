/*
 * Drives the file journal end to end: an ActivityDetector watches a temporary presentation folder
 * and writes each event as a JSON file into the activity queue folder, where the tests read the
 * events back in name order. The queue is created but never started, so the events stay on disk
 * for the tests to inspect. The Syncthing monitor runs in the background until Dispose cancels it.
 * The last test calls the monitor's origin lookup directly, with chosen times.
 */
using System.Text.Json.Nodes;

namespace CalvaZa.Tests;

public sealed class ActivityJournalTests : IDisposable
{
    /// <summary>
    /// Declared first because field initializers run in order: DataDir points the data folder
    /// variable at a fresh directory before the queue is built and before AppInfo.ActivityDir is
    /// read.
    /// </summary>
    private readonly DataDir _data = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly SyncthingMonitor _monitor = new() { Active = true };
    private readonly ActivityQueue _queue = new(() => new ClientConfig());
    private readonly string _folder;

    public ActivityJournalTests()
    {
        _folder = Directory.CreateDirectory(Path.Combine(_data.Path, "prezentacje")).FullName;
        // The task is not awaited; its loop ends when Dispose cancels _stop.
        _ = _monitor.RunAsync(_stop.Token);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _queue.Dispose();
        _data.Dispose();
    }

    /// <summary>
    /// Ordinal file-name order is what the tests take as queue order, and the ordinal comparer
    /// keeps that order the same under any culture.
    /// </summary>
    private static List<JsonNode> Queued() =>
        Directory.GetFiles(Path.Combine(AppInfo.ActivityDir, "queue"), "*.json").OrderBy(p => p, StringComparer.Ordinal)
            .Select(p => JsonNode.Parse(File.ReadAllText(p))!).ToList();

    /// <summary>
    /// Count is 1-based. The helper waits up to 15 s for at least count events and returns the
    /// count-th one, so Next(2) throws a TimeoutException if the second event never arrives.
    /// </summary>
    private static JsonNode Next(int count)
    {
        Repo.WaitFor(() => Queued().Count >= count, 15);
        return Queued()[count - 1];
    }

    [Fact]
    public void File_changes_become_events_with_room_and_origin()
    {
        using var detector = new ActivityDetector(_monitor, _queue);
        // Room 12 is stamped into every event from this folder.
        detector.Apply(_folder, 12);
        var a = Path.Combine(_folder, "a.txt");
        var b = Path.Combine(_folder, "b.txt");

        File.WriteAllText(a, "1");
        var created = Next(1);
        File.AppendAllText(a, "22");
        var changed = Next(2);
        File.Move(a, b);
        var renamed = Next(3);
        File.Delete(b);
        var deleted = Next(4);

        Assert.Equal(["file.created", "file.changed", "file.renamed", "file.deleted"],
            new[] { created, changed, renamed, deleted }.Select(e => (string?)e["event_type"]));
        Assert.Equal((12, "local", "no_syncthing"), ((int)created["room_id"]!, (string?)created["source"], (string?)created["metadata"]!["origin_evidence"]));
        // Size 3 is the "1" plus the appended "22"; the previous size is the 1-byte file from the
        // first write.
        Assert.Equal((3, 1), ((int)changed["metadata"]!["size_bytes"]!, (int)changed["metadata"]!["previous_size_bytes"]!));
        Assert.Equal((a, "b.txt"), ((string?)renamed["metadata"]!["old_path"], (string?)renamed["metadata"]!["relative_path"]));
        Assert.Equal(b, (string?)deleted["file_path"]);
    }

    [Fact]
    public void Changes_while_stopped_are_reported_and_Syncthing_temp_files_never()
    {
        var kept = Path.Combine(_folder, "kept.txt");
        File.WriteAllText(kept, "1");
        // The first detector only sees the existing file before it is disposed; the two writes
        // below happen while no detector is running.
        using (var first = new ActivityDetector(_monitor, _queue))
            first.Apply(_folder, 12);
        File.WriteAllText(kept, "longer");
        File.WriteAllText(Path.Combine(_folder, "new.txt"), "n");

        using var detector = new ActivityDetector(_monitor, _queue);
        detector.Apply(_folder, 12);
        // The two catch-up events have no fixed order, so they are sorted by type before checking.
        var whileStopped = new[] { Next(1), Next(2) }.OrderBy(e => (string?)e["event_type"]).ToList();
        // The file is written under a Syncthing temp name and then renamed into place. Only the
        // rename result may be queued, and it must be marked as coming from Syncthing.
        var temp = Path.Combine(_folder, ".syncthing.z.txt.tmp");
        File.WriteAllText(temp, "z");
        File.Move(temp, Path.Combine(_folder, "z.txt"));
        var synced = Next(3);

        Assert.Equal(["file.changed", "file.created"], whileStopped.Select(e => (string?)e["event_type"]));
        Assert.All(whileStopped, e => Assert.True((bool)e["metadata"]!["while_client_stopped"]!));
        Assert.Equal(("file.created", "syncthing", "temp_rename"),
            ((string?)synced["event_type"], (string?)synced["source"], (string?)synced["metadata"]!["origin_evidence"]));
        // The pause gives any late event for the temp file time to appear, so a count that stays
        // at 3 shows that none did.
        Thread.Sleep(1500);
        Assert.Equal(3, Queued().Count);
    }

    [Fact]
    public void Origins_wait_for_the_first_Syncthing_check_and_follow_its_records()
    {
        var monitor = new SyncthingMonitor();
        var path = Path.Combine(_folder, "p.pptx");
        var at = DateTimeOffset.Now;

        // Within the first seconds, with no Syncthing check yet, the lookup returns null, meaning
        // wait; by 21 s it gives up with an unknown origin.
        Assert.Null(monitor.TryResolve(path, at, false, at.AddSeconds(5)));
        Assert.Equal(new ChangeOrigin("unknown", "syncthing_not_checked"), monitor.TryResolve(path, at, false, at.AddSeconds(21)));

        monitor.NoteTempRename(path);
        // A delete never takes its origin from a write record.
        Assert.Equal("syncthing_not_checked", monitor.TryResolve(path, at, true, at.AddSeconds(21))!.Evidence);
        // The same write, resolved at its own time, matches the record left by NoteTempRename.
        Assert.Equal(new ChangeOrigin("syncthing", "temp_rename"), monitor.TryResolve(path, at, false, at));
        // The matched write is used up.
        Assert.Null(monitor.TryResolve(path, at, false, at.AddSeconds(1)));
    }
}
