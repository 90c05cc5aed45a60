/*
 * Checks the activity queue's upload loop against the local test server. Events enqueued before
 * Start are sent in order, and rejected or unparseable files are moved to a rejected folder. A
 * missing token or an unreachable server leaves events queued, with LastError set. Each test has
 * its own data folder, so the queue and rejected folders start empty.
 */
namespace CalvaZa.Tests;

public sealed class ActivityQueueTests
{
    private static string QueueDir => Path.Combine(AppInfo.ActivityDir, "queue");
    private static string RejectedDir => Path.Combine(AppInfo.ActivityDir, "rejected");

    /// <summary>
    /// Every event carries room 12 and one metadata entry, so the server's copy can be checked
    /// field by field.
    /// </summary>
    private static ActivityEvent Event(string type, string file) =>
        new() { EventType = type, Source = "powerpoint", RoomId = 12, FilePath = file, Metadata = { ["slides"] = 3 } };

    [Fact]
    public void Enqueued_events_reach_the_server_in_queue_order()
    {
        using var server = new StubServer();
        using var data = new DataDir(server);
        using var queue = new ActivityQueue(ClientConfig.Load);
        foreach (var file in new[] { "a.pptx", "b.pptx", "c.pptx" })
            queue.Enqueue(Event("ppt.opened", file));

        queue.Start();
        // Count reaching 0 means every queued file has left the queue folder, whether it was sent
        // or rejected.
        Repo.WaitFor(() => queue.Count == 0, 20);

        var events = server.Read("events.jsonl");
        Assert.Equal(["a.pptx", "b.pptx", "c.pptx"], events.Select(e => (string?)e["file_path"]));
        Assert.Equal(("ppt.opened", "powerpoint", 12, 3), ((string?)events[0]["event_type"], (string?)events[0]["source"],
            (int)events[0]["room_id"]!, (int)events[0]["metadata"]!["slides"]!));
        Assert.Null(queue.LastError);
    }

    [Fact]
    public void Events_the_server_rejects_and_unreadable_files_go_to_rejected()
    {
        using var server = new StubServer();
        using var data = new DataDir(server);
        using var queue = new ActivityQueue(ClientConfig.Load);
        // The test server refuses this event type; the other event in the same run must still get
        // through.
        var bad = Event("calendar.booked", "x");
        queue.Enqueue(bad);
        queue.Enqueue(Event("ppt.closed", "y"));
        // This file is not valid JSON. Its name sorts ahead of the event's file, which the index
        // checks below depend on.
        File.WriteAllText(Path.Combine(QueueDir, "00000000000000000000-000000-broken.json"), "{nie json");

        queue.Start();
        Repo.WaitFor(() => queue.Count == 0, 20);

        Assert.Equal(["ppt.closed"], server.Read("events.jsonl").Select(e => (string?)e["event_type"]));
        var rejected = Directory.GetFiles(RejectedDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList();
        Assert.Equal(2, rejected.Count);
        Assert.EndsWith("broken.json", rejected[0]);
        Assert.EndsWith(bad.EventId + ".json", rejected[1]);
    }

    [Fact]
    public void Without_a_token_or_a_server_the_events_stay_and_the_error_is_kept()
    {
        // No server is given, so no config file exists and the queue has no token.
        using var data = new DataDir();
        using (var queue = new ActivityQueue(ClientConfig.Load))
        {
            queue.Enqueue(Event("ppt.opened", "a.pptx"));
            queue.Start();
            Repo.WaitFor(() => queue.LastError is not null, 10);
            Assert.Contains("nie jest zalogowany", queue.LastError);
        }

        // The server is started and stopped only to get a loopback URL on which nothing listens.
        var server = new StubServer();
        var url = server.Url;
        server.Dispose();
        File.WriteAllText(AppInfo.ConfigFile, $"{{\"server_url\":\"{url}\",\"token\":\"t\"}}");
        using (var queue = new ActivityQueue(ClientConfig.Load))
        {
            queue.Start();
            Repo.WaitFor(() => queue.LastError is not null, 10);
            // The second queue never enqueued anything, so the one event is the file the first
            // queue left on disk.
            Assert.Equal(1, queue.Count);
        }
    }
}
