/*
 * Shows a window listing fonts from the saved sync state, covering both repository-installed fonts
 * and fonts from local presentation folders, merged and sorted by family, then style. The list is
 * rebuilt on construction and again whenever the engine raises StatusChanged, with each rebuild
 * marshalled onto the UI thread. The subscription is removed when the form closes. Buttons start a
 * sync or open the fonts or log folder in Explorer.
 */
namespace CalvaZa;

/// <summary>Window with the list of installed fonts and a "Synchronize now" button.</summary>
internal sealed class FontsForm : Form
{
    private readonly SyncEngine _engine;
    private readonly ListView _list = new()
    {
        View = View.Details,
        FullRowSelect = true,
        Dock = DockStyle.Fill,
        HeaderStyle = ColumnHeaderStyle.Clickable,
        BorderStyle = BorderStyle.None
    };
    private readonly Label _summary = new() { AutoSize = true, Margin = new Padding(0, 6, 12, 0) };

    public FontsForm(SyncEngine engine)
    {
        _engine = engine;
        Text = "CalvaZa – zainstalowane czcionki";
        Icon = TrayIcons.For(SyncPhase.Ok);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi; // preserves the designed layout on high-DPI monitors.
        Font = new Font("Segoe UI", 9.75f);
        Size = new Size(820, 520);
        MinimumSize = new Size(520, 300);

        _list.Columns.Add("Rodzina", 220);
        _list.Columns.Add("Styl", 140);
        _list.Columns.Add("Pełna nazwa", 230);
        _list.Columns.Add("Zainstalowano", 130);
        _list.Columns.Add("Źródło", 260);
        _list.DoubleClick += (_, _) => OpenFontsFolder();

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10), FlowDirection = FlowDirection.LeftToRight };
        var sync = new Button { Text = "Synchronizuj teraz", AutoSize = true };
        // The summary text is a placeholder that the next Reload replaces once the engine reports
        // a new status.
        sync.Click += (_, _) => { _engine.TriggerSync(); _summary.Text = "Synchronizacja…"; };
        var folder = new Button { Text = "Otwórz folder czcionek", AutoSize = true };
        folder.Click += (_, _) => OpenFontsFolder();
        var log = new Button { Text = "Dziennik programu", AutoSize = true };
        log.Click += (_, _) => OpenPath(AppInfo.LogDir);
        bar.Controls.AddRange(new Control[] { _summary, sync, folder, log });

        Controls.Add(_list);
        Controls.Add(bar);

        Reload();
        _engine.StatusChanged += OnStatus;
        // Without this, the engine keeps a reference to the closed form and keeps calling OnStatus
        // on it.
        FormClosed += (_, _) => _engine.StatusChanged -= OnStatus;
    }

    private void OnStatus(SyncStatus s)
    {
        // BeginInvoke runs Reload on the UI thread without blocking the caller; the check skips
        // calls before the handle exists or after disposal, when BeginInvoke would throw.
        if (IsHandleCreated && !IsDisposed)
            BeginInvoke(new Action(Reload));
    }

    private void Reload()
    {
        // State is reloaded from storage on every refresh, so the list shows what was last saved,
        // not the engine's in-memory view.
        var state = SyncState.Load();
        _list.BeginUpdate();
        _list.Items.Clear();
        // Fonts from the repository and from local presentation folders in one list, sorted by family and style.
        var rows = state.Installed.Select(f => (Font: f, Source: "repozytorium"))
            .Concat(state.LocalFonts.Select(f => (Font: f, Source: "folder prezentacji: " + f.SourcePath +
                " (" + (!f.Uploaded ? "czeka na wysyłkę" : (f.UploadNote ?? "wysłano")) + ")")))
            .OrderBy(x => x.Font.Family, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Font.Style);
        foreach ((var f, string source) in rows)
        {
            var li = new ListViewItem(new[] { f.Family, f.Style, f.FullName, f.InstalledAt.ToString("g"), source })
            {
                ToolTipText = f.FilePath
            };
            _list.Items.Add(li);
        }
        _list.EndUpdate();
        // For example, 5 installed plus 2 local fonts gives "7 czcionek (z folderu prezentacji: 2)
        // · " followed by the engine's status text.
        _summary.Text = $"{state.Installed.Count + state.LocalFonts.Count} czcionek" +
            (state.LocalFonts.Count > 0 ? $" (z folderu prezentacji: {state.LocalFonts.Count})" : "") +
            " · " + _engine.Status.Text;
    }

    private static void OpenFontsFolder() => OpenPath(FontInstaller.UserFontsDir);

    private static void OpenPath(string path)
    {
        // The path is quoted so a folder with spaces reaches Explorer as one argument; failures
        // are logged rather than thrown.
        try { Directory.CreateDirectory(path); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true }); }
        catch (Exception e) { Log.Error("Otwieranie folderu", e); }
    }
}
