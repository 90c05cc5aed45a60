/*
 * Runs the PowerPoint add-in inside a separate host process that replays a scenario of commands,
 * then reads the events the add-in wrote to the activity inbox. The host gets its own data folder
 * through MILEDEX_FM_DATA_DIR. A powerpoint.on file holding the room number in that folder is what
 * lets events be written. The first test also hands the inbox to PowerPointInbox and an
 * ActivityQueue, which need the variable set in this process.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace CalvaZa.Tests;

/// <summary>The add-in hosted by the PowerPoint stand-in (stubs/powerpoint), in a process of its own.</summary>
public sealed class PowerPointAddinTests : IDisposable
{
    /// <summary>
    /// This is a plain path rather than a DataDir, because the add-in runs in another process and
    /// only the path is passed to it.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "calvaza-ppt-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_data, true);

    private List<JsonNode> Run(int? room, params string[] commands)
    {
        Directory.CreateDirectory(Path.Combine(_data, "activity"));
        // Without a room the flag file is left out, and the tests expect the add-in to write
        // nothing then.
        if (room is not null) File.WriteAllText(Path.Combine(_data, "activity", "powerpoint.on"), room.ToString());
        var scenario = Path.Combine(_data, "scenario.txt");
        File.WriteAllLines(scenario, commands);
        // The host runs under mono, with the add-in assembly and the scenario path as its
        // arguments.
        var start = new ProcessStartInfo("mono", $"\"{Repo.File("stubs/powerpoint/bin/Debug/net48/CalvaZa.PowerPointStub.exe")}\" " +
            $"\"{Repo.File("CalvaZa.PowerPointAddin/bin/Debug/net48/CalvaZa.PowerPointAddin.dll")}\" \"{scenario}\"") { UseShellExecute = false };
        start.EnvironmentVariables["MILEDEX_FM_DATA_DIR"] = _data;
        start.EnvironmentVariables["CALVAZA_PPT_PAUSE_MS"] = "3000";
        using var host = Process.Start(start)!;
        // The host gets up to 90 s; one that hangs fails the test here instead of blocking the
        // run.
        Assert.True(host.WaitForExit(90_000));
        var inbox = Path.Combine(_data, "activity", "inbox");
        return Directory.Exists(inbox)
            ? Directory.GetFiles(inbox, "*.json").OrderBy(p => p, StringComparer.Ordinal).Select(p => JsonNode.Parse(File.ReadAllText(p))!).ToList()
            : [];
    }

    [Fact]
    public void A_slideshow_is_journaled_with_the_room_and_nothing_without_one()
    {
        var events = Run(12, "open /sala/wyklad.pptx", "show-start", "show-next", "show-next", "show-end", "close");

        Assert.Equal(["ppt.opened", "ppt.show_started", "ppt.slide_changed", "ppt.slide_changed", "ppt.show_ended", "ppt.closed"],
            events.Select(e => (string?)e["event_type"]));
        Assert.All(events, e => Assert.Equal((12, "/sala/wyklad.pptx"), ((int)e["room_id"]!, (string?)e["file_path"])));
        // The show-ended event counts the slides shown: two, after the two show-next steps.
        Assert.Equal(2, (int)events[4]["metadata"]!["slides_shown"]!);
        Assert.True(File.Exists(Path.Combine(_data, "powerpoint-addin.json")));

        // The client queues the inbox; files with a null event_id or occurred_at are dropped, not fatal.
        var inboxDir = Path.Combine(_data, "activity", "inbox");
        File.WriteAllText(Path.Combine(inboxDir, "x1.json"), """{"event_id": null, "event_type": "ppt.closed", "occurred_at": "2026-12-14T08:00:00+01:00"}""");
        File.WriteAllText(Path.Combine(inboxDir, "x2.json"), $$"""{"event_id": "{{Guid.NewGuid()}}", "event_type": "ppt.closed", "occurred_at": null}""");
        // This test uses no DataDir, so it points the queue and inbox at the add-in's folder
        // itself and clears the variable afterwards.
        Environment.SetEnvironmentVariable("MILEDEX_FM_DATA_DIR", _data);
        using (var queue = new ActivityQueue(ClientConfig.Load))
        using (var inbox = new PowerPointInbox(queue))
        {
            inbox.SetRoom(12);
            Repo.WaitFor(() => Directory.GetFiles(inboxDir).Length == 0, 20);
            // Six is the number of the add-in's valid events; both hand-written files were
            // dropped.
            Assert.Equal(6, queue.Count);
        }
        Environment.SetEnvironmentVariable("MILEDEX_FM_DATA_DIR", null);

        // Removing the activity folder also removes the flag file, so the run without a room
        // starts with none.
        Directory.Delete(Path.Combine(_data, "activity"), true);
        Assert.Empty(Run(null, "open /sala/wyklad.pptx", "edit", "close"));
    }

    [Fact]
    public void Polling_reports_a_change_once_slide_counts_reorder_and_saves()
    {
        // Two edits in a row must give a single modified event.
        var events = Run(3, "open /sala/a.pptx", "edit", "edit", "add-slide", "delete-slide", "move-slide", "save", "saveas /sala/b.pptx");

        Assert.Equal(["ppt.opened", "ppt.modified", "ppt.slide_added", "ppt.slide_deleted", "ppt.slides_reordered", "ppt.saved", "ppt.saved_as"],
            events.Select(e => (string?)e["event_type"]));
        // Adding a slide to the opened deck gives 4 slides, so the deck began with 3; deleting one
        // brings it back to 3.
        Assert.Equal((1, 4), ((int)events[2]["metadata"]!["count"]!, (int)events[2]["metadata"]!["slides"]!));
        Assert.Equal((1, 3), ((int)events[3]["metadata"]!["count"]!, (int)events[3]["metadata"]!["slides"]!));
        Assert.Equal(("/sala/b.pptx", "/sala/a.pptx"), ((string?)events[6]["file_path"], (string?)events[6]["metadata"]!["old_path"]));
    }
}
