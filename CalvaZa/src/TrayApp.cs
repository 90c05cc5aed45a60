namespace CalvaZa;

/// <summary>
/// The tray program: the icon with the sync status and its menu, and the parts that work in the
/// background – font sync, the activity queue, the PowerPoint inbox, the Syncthing monitor and the
/// file journal. The server's settings from each sync are applied here.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    private readonly CancellationTokenSource _stop = new();
    private readonly ActivityQueue _queue = new(ClientConfig.Load);
    private readonly SyncthingMonitor _monitor = new();
    private readonly PowerPointInbox _inbox;
    private readonly ActivityDetector _detector;
    private readonly SyncEngine _engine;
    private readonly NotifyIcon _tray;
    private readonly Control _ui = new();
    private FontsForm? _form;
    private volatile ManifestSettings? _settings;

    public TrayApp()
    {
        _inbox = new PowerPointInbox(_queue);
        _detector = new ActivityDetector(_monitor, _queue);
        _engine = new SyncEngine(ClientConfig.Load, Report);
        _ui.CreateControl();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Zainstalowane czcionki", null, (_, _) => ShowFonts());
        menu.Items.Add("Synchronizuj teraz", null, (_, _) => _engine.TriggerSync());
        menu.Items.Add("Zakończ", null, (_, _) => ExitThread());
        _tray = new NotifyIcon { ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowFonts();
        ShowStatus(_engine.Status);

        _engine.StatusChanged += s => _ui.BeginInvoke(new Action(() => ShowStatus(s)));
        _engine.Synced += Apply;
        _queue.Start();
        _ = _monitor.RunAsync(_stop.Token);
        _engine.Start();
    }

    private void ShowStatus(SyncStatus status)
    {
        _tray.Icon = TrayIcons.For(status.Phase);
        // A tray tooltip holds at most 63 characters.
        var text = "CalvaZa: " + status.Text;
        _tray.Text = text.Length > 63 ? text[..63] : text;
    }

    private void ShowFonts()
    {
        if (_form is null || _form.IsDisposed)
            _form = new FontsForm(_engine);
        _form.Show();
        _form.Activate();
    }

    private void Apply(SyncResult result)
    {
        var settings = _settings = result.Settings;
        var room = settings.ActivityEnabled ? settings.RoomId ?? 0 : 0;
        _inbox.SetRoom(room);
        _monitor.Active = settings.ActivityEnabled;
        _detector.Apply(settings.ActivityEnabled ? settings.PresentationFolder : null, room);
    }

    /// <summary>The journal's state, sent with the next sync; null before the first settings came.</summary>
    private ActivityReport? Report() =>
        _settings is { } s
            ? new ActivityReport(s.ActivityEnabled, s.PresentationFolder ?? "", _queue.Count, _queue.LastError ?? "", _monitor.StatusText ?? "")
            : null;

    protected override void ExitThreadCore()
    {
        Log.Info("Zamykanie programu");
        _tray.Visible = false;
        _stop.Cancel();
        _engine.Dispose();
        _detector.Dispose();
        _inbox.Dispose();
        _queue.Dispose();
        _form?.Close();
        _tray.Dispose();
        _ui.Dispose();
        base.ExitThreadCore();
    }
}
