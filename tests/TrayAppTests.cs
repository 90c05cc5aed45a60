/*
 * Tests the tray application and its fonts window. The first test lets server settings switch the
 * activity journal on and checks that a file change in the chosen folder reaches the server with
 * its room. It then triggers a sync through the window's button and checks the report the server
 * received. The second test fills SyncState by hand and reads the rows the window lists.
 */
using System.Text.Json.Nodes;

namespace CalvaZa.Tests;

public sealed class TrayAppTests
{
    [Fact]
    public void The_servers_settings_start_the_journal_and_its_report_rides_on_the_next_sync()
    {
        using var server = new StubServer();
        using var data = new DataDir(server);
        var folder = Directory.CreateDirectory(Path.Combine(data.Path, "sala12")).FullName;
        server.Settings(new { activity_enabled = true, presentation_folder = folder, room_id = 12 });
        // The tray writes the room number into this file once activity is enabled.
        var flag = Path.Combine(AppInfo.ActivityDir, "powerpoint.on");

        var app = new TrayApp();
        try
        {
            Repo.WaitFor(() => File.Exists(flag), 20);
            Assert.Equal("12", File.ReadAllText(flag));
            Thread.Sleep(500);
            File.WriteAllText(Path.Combine(folder, "notatki.txt"), "x");
            Repo.WaitFor(() => server.Read("events.jsonl").Count == 1, 30);
            var e = server.Read("events.jsonl")[0];
            Assert.Equal(("file.created", 12), ((string?)e["event_type"], (int)e["room_id"]!));

            // The window must use the tray's own engine, so the report comes from the same engine
            // that runs the journal.
            using var form = new FontsForm(GetEngine(app));
            form.Show();
            // This clicks the button with this text in the window's single button panel.
            form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(b => b.Text == "Synchronizuj teraz").PerformClick();
            // Reports without an activity section are skipped; the check below reads the latest
            // report.
            Repo.WaitFor(() => server.Read("reports.jsonl").Any(r => r["activity"] is not null), 20);
            var report = server.Read("reports.jsonl").Last();
            Assert.Equal((true, folder, "not_found"), ((bool)report["activity"]!["enabled"]!, (string?)report["activity"]!["folder"],
                (string?)report["activity"]!["syncthing"]));
            Assert.NotNull(report["powerpoint"]!["addin_disabled_by_office"]);
        }
        finally
        {
            // This stops the tray even when an assertion fails.
            app.ExitThread();
        }
    }

    private static SyncEngine GetEngine(TrayApp app) =>
        (SyncEngine)typeof(TrayApp).GetField("_engine", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(app);

    [Fact]
    public void The_fonts_window_lists_repository_and_presentation_folder_fonts()
    {
        using var data = new DataDir();
        // The state holds one repository font and one presentation-folder font, and it is saved
        // before the window loads it.
        var state = new SyncState
        {
            Installed = [new InstalledFont { Family = "Zeta", Style = "Bold", FullName = "Zeta Bold", InstalledAt = new DateTime(2026, 12, 1, 8, 30, 0) }],
            LocalFonts = [new InstalledFont { Family = "alfa", Style = "Regular", FullName = "Alfa", SourcePath = "/sala/alfa.ttf", Uploaded = true, UploadNote = "dodano do repozytorium" }]
        };
        state.Save();

        using var form = new FontsForm(new SyncEngine(ClientConfig.Load, () => null));
        var rows = form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>()
            .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList();

        Assert.Equal(2, rows.Count);
        // The local font is listed first, with its source path and upload note in the last column.
        Assert.StartsWith("alfa|Regular|Alfa|", rows[0]);
        Assert.EndsWith("|folder prezentacji: /sala/alfa.ttf (dodano do repozytorium)", rows[0]);
        // Installed fonts show their install time in the current culture's short date and time
        // format.
        Assert.Equal("Zeta|Bold|Zeta Bold|" + new DateTime(2026, 12, 1, 8, 30, 0).ToString("g") + "|repozytorium", rows[1]);
        // The summary label is the first control of the button panel.
        Assert.StartsWith("2 czcionek (z folderu prezentacji: 1) · ", form.Controls.OfType<FlowLayoutPanel>().Single().Controls[0].Text);
    }
}
