/*
 * Tests one sync pass of SyncEngine against a fresh test server. Fonts added on the server get
 * installed and recorded in SyncState, and fonts Windows already lists are left alone. Removed
 * fonts are uninstalled, deleted files are installed again, and a hash mismatch fails only its own
 * font. A missing or wrong token ends the pass with an error status. xUnit creates a new instance
 * for each test, so every test gets its own server, which is disposed afterwards.
 */
using Microsoft.Win32;

namespace CalvaZa.Tests;

public sealed class SyncEngineTests : IDisposable
{
    private readonly StubServer _server = new();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// The engine calls ClientConfig.Load on each pass, so config written after construction is
    /// seen by the next pass.
    /// </summary>
    private static SyncEngine Engine() => new(ClientConfig.Load, () => null);

    [Fact]
    public async Task Sync_installs_the_repository_fonts_and_records_them()
    {
        _server.AddFont(Repo.Font("DejaVuSans.ttf"), "DejaVu Sans");
        _server.AddFont(Repo.Font("DejaVuSerif.ttf"), "DejaVu Serif");
        using var data = new DataDir(_server);

        var result = await Engine().SyncOnceAsync(CancellationToken.None);

        Assert.Equal(2, result!.Installed.Count);
        var state = SyncState.Load();
        // Two fonts were added to the server, and the state records revision 2.
        Assert.Equal(2, state.Revision);
        Assert.NotNull(state.LastSync);
        Assert.Equal(["DejaVu Sans", "DejaVu Serif"], state.Installed.Select(f => f.FullName).OrderBy(n => n));
        Assert.All(state.Installed, f => Assert.True(FontInstaller.IsIntact(f)));
    }

    [Fact]
    public async Task A_font_Windows_lists_already_is_a_system_font_and_not_installed()
    {
        _server.AddFont(Repo.Font("DejaVuSansMono.ttf"), "DejaVu Sans Mono");
        using var data = new DataDir(_server);
        // This is the machine-wide font list in the registry; the value set here names two faces
        // joined by " & ".
        const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
        using (var fonts = Registry.LocalMachine.CreateSubKey(key))
            fonts.SetValue("DejaVu Sans Mono & Other Face (TrueType)", "DejaVuSansMono.ttf");
        // The finally block removes the value so that later tests do not see the font as a system
        // font.
        try
        {
            var result = await Engine().SyncOnceAsync(CancellationToken.None);

            // The font matches one face of the combined entry, so it counts as a system font and
            // nothing is installed.
            Assert.Equal(["DejaVu Sans Mono"], result!.SystemFonts);
            Assert.Empty(SyncState.Load().Installed);
        }
        finally
        {
            using var fonts = Registry.LocalMachine.OpenSubKey(key, true);
            fonts!.DeleteValue("DejaVu Sans Mono & Other Face (TrueType)");
        }
    }

    [Fact]
    public async Task Removed_fonts_are_uninstalled_and_deleted_files_installed_again()
    {
        var sans = _server.AddFont(Repo.Font("DejaVuSans.ttf"), "DejaVu Sans");
        _server.AddFont(Repo.Font("DejaVuSerif.ttf"), "DejaVu Serif");
        using var data = new DataDir(_server);
        var engine = Engine();
        await engine.SyncOnceAsync(CancellationToken.None);
        var before = SyncState.Load().Installed;
        var serif = before.Single(f => f.FullName == "DejaVu Serif");
        // Deleting the installed file makes the next pass find the font no longer intact.
        File.Delete(serif.FilePath);

        // This removes the sans font from the repository through the server's API.
        _server.Post($"api/fonts/{sans}", "", "DELETE");
        var result = await engine.SyncOnceAsync(CancellationToken.None);

        Assert.Equal(["DejaVu Sans"], result!.Removed.Select(f => f.FullName));
        Assert.False(File.Exists(before.Single(f => f.FullName == "DejaVu Sans").FilePath));
        Assert.Equal(["DejaVu Serif"], result.Installed.Select(f => f.FullName));
        Assert.True(FontInstaller.IsIntact(SyncState.Load().Installed.Single()));
    }

    [Fact]
    public async Task A_download_that_does_not_match_its_hash_fails_only_that_font()
    {
        var bad = _server.AddFont(Repo.Font("DejaVuSans.ttf"), "DejaVu Sans");
        _server.AddFont(Repo.Font("DejaVuSerif.ttf"), "DejaVu Serif");
        // The stored file is replaced by a different font, so it no longer matches the sha256
        // recorded when the font was added.
        File.Copy(Repo.Font("DejaVuSans-Bold.ttf"), Path.Combine(_server.Data, "files", bad), true);
        using var data = new DataDir(_server);
        var engine = Engine();

        var result = await engine.SyncOnceAsync(CancellationToken.None);

        Assert.Equal(["DejaVu Serif"], result!.Installed.Select(f => f.FullName));
        // The single error starts with the failed font's full name.
        Assert.StartsWith("DejaVu Sans: ", Assert.Single(result.Errors));
        Assert.Equal(SyncPhase.Error, engine.Status.Phase);
    }

    [Fact]
    public async Task Without_a_token_or_with_a_wrong_one_the_phase_is_error()
    {
        using var data = new DataDir();
        var engine = Engine();
        SyncStatus? raised = null;
        engine.StatusChanged += s => raised = s;

        // Without a token the pass returns null, and the status raised through StatusChanged is an
        // error.
        Assert.Null(await engine.SyncOnceAsync(CancellationToken.None));
        Assert.Equal(SyncPhase.Error, raised!.Phase);
        Assert.Contains("nie jest zalogowany", raised.Text);

        // The engine was built before this config existed; the next pass reads it, and the server
        // answers 401.
        File.WriteAllText(AppInfo.ConfigFile, $"{{\"server_url\":\"{_server.Url}\",\"token\":\"wrong\"}}");
        Assert.Null(await engine.SyncOnceAsync(CancellationToken.None));
        Assert.Contains("401", engine.Status.Text);
    }
}
