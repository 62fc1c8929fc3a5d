/*
 * Runs the tray icon on the UI thread and turns timer ticks, resume from sleep, display changes,
 * second launches and menu clicks into calls on one Engine, which owns settings and state. Display
 * changes restart a three-second settle timer, so a burst of changes ends in a single
 * DisplaysChanged call. A background thread waits on the shared handle and posts ShowSettings back
 * to the UI thread. The menu is rebuilt each time it opens from the current displays and what the
 * engine records for them, and the tooltip refreshes on the engine's Changed event.
 */
using System.Threading;
using Microsoft.Win32;

namespace CyteTec.WallChanger;

// The whole program: a tray icon, the menu, and two timers.
//
//   tick      60 s  The regular check; also run right after the machine resumes.
//
//   settle    3 s   After display changes, so a burst of changes is handled once.
internal sealed class TrayApp : ApplicationContext
{
    private readonly Engine engine = new();

    private readonly NotifyIcon tray = new();
    private readonly ContextMenuStrip menu = new();
    private readonly Control ui = new();      // gives us an Invoke() target on the UI thread
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 60_000 };
    private readonly System.Windows.Forms.Timer settle = new() { Interval = 3_000 };
    private readonly EventWaitHandle showSignal;

    private SettingsForm? form;

    public TrayApp(bool atLogin, EventWaitHandle showSignal)
    {
        this.showSignal = showSignal;

        // Create the window handle now: a second instance may signal us at once,
        // and BeginInvoke needs the handle to exist.
        ui.CreateControl();
        // CreateControl does not create a handle for a control that is never shown; reading Handle
        // forces it.
        _ = ui.Handle;

        tray.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
        tray.ContextMenuStrip = menu;
        tray.Visible = true;
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowSettings(); };
        // The update is dismissed after the click whether or not one is still recorded.
        tray.BalloonTipClicked += (_, _) => { if (engine.Update is { } u) Open(u.Url); engine.DismissUpdate(); };

        menu.Opening += (_, _) => BuildMenu();
        engine.Changed += UpdateTooltip;
        engine.UpdateFound += () =>
        {
            if (engine.Update is not { } u) return;
            tray.ShowBalloonTip(10_000,
                "The Wall Changer",
                $"Version {u.Version.ToString(3)} is out. Click to download it.",
                ToolTipIcon.Info);
        };

        tick.Tick += async (_, _) => await engine.Tick();
        // Stopping first makes the timer fire only once; only OnDisplays starts it again.
        settle.Tick += async (_, _) => { settle.Stop(); await engine.DisplaysChanged(); };

        SystemEvents.PowerModeChanged += OnPower;
        SystemEvents.DisplaySettingsChanged += OnDisplays;

        // As a background thread it does not keep the process alive once the message loop ends.
        new Thread(WaitForShow) { IsBackground = true, Name = "show-signal" }.Start();

        UpdateTooltip();
        tick.Start();

        // Off the constructor so a blocking start-up cannot delay the tray icon appearing.
        ui.BeginInvoke(async () =>
        {
            // The absence of the settings file marks a first run, which ends with the settings
            // window open.
            if (!Store.HasSettings)
            {
                await engine.FirstRun();
                ShowSettings();
            }
            else await engine.Started(atLogin);
        });
    }

    private void OnPower(object? _, PowerModeChangedEventArgs e)
    {
        // Other power changes are ignored; on resume the check runs at once instead of waiting up
        // to 60 seconds for the next tick.
        if (e.Mode == PowerModes.Resume)
            ui.BeginInvoke(async () => await engine.Tick());
    }

    /// <summary>
    /// Restarting on every event means the settle timer fires three seconds after the last change
    /// in a burst, not after the first.
    /// </summary>
    private void OnDisplays(object? _, EventArgs _e)
        => ui.BeginInvoke(() => { settle.Stop(); settle.Start(); });

    // Another launch found us already running and has asked to be shown.
    private void WaitForShow()
    {
        // WaitOne with no timeout returns true on every signal, so the loop ends only through the
        // break below.
        while (showSignal.WaitOne())
        {
            try { ui.BeginInvoke(ShowSettings); }
            catch (InvalidOperationException) { break; }   // the window handle is gone: we are shutting down
        }
    }

    private void BuildMenu()
    {
        menu.Items.Clear();
        menu.Items.Add("Next Wallpaper", null, async (_, _) => await engine.ChangeNow());

        // Per monitor that shows one of ours, so "Open on Gallery" knows which
        // wallpaper it means without asking.
        var shown = DesktopWallpaper.Displays()
            .Select(d => (Display: d, Shown: engine.State.Current.GetValueOrDefault(d.Id)))
            .Where(x => x.Shown is not null).ToList();

        // Monitors with no recorded wallpaper are dropped, so each entry refers to a known Shown.
        AddPerMonitor("Open on Gallery", shown, s => Open(Gallery.Absolute(s.Url)));
        AddPerMonitor("Save a copy…", shown, SaveCopy);

        menu.Items.Add(new ToolStripSeparator());
        if (engine.Update is { } u)
            menu.Items.Add($"Download version {u.Version.ToString(3)}…", null, (_, _) => Open(u.Url));
        menu.Items.Add("Settings…", null, (_, _) => ShowSettings());
        menu.Items.Add(new ToolStripMenuItem("Pause", null, (_, _) => engine.SetPaused(!engine.Settings.Paused))
            { Checked = engine.Settings.Paused });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => ExitThread());
    }

    private void AddPerMonitor(string text, List<(Display Display, Shown Shown)> shown, Action<Shown> act)
    {
        // No monitors gives a disabled item and one gives a plain item; with more, each monitor
        // gets a sub-item, e.g. "Save a copy" holding "Monitor 1 (landscape)…" and "Monitor 2
        // (portrait)…".
        if (shown.Count == 0)
        {
            menu.Items.Add(new ToolStripMenuItem(text) { Enabled = false });
            return;
        }
        if (shown.Count == 1)
        {
            menu.Items.Add(text, null, (_, _) => act(shown[0].Shown));
            return;
        }

        // The ellipsis moves from the parent to its children, since only a child opens a dialog.
        var parent = new ToolStripMenuItem(text.TrimEnd('…'));
        foreach (var (d, s) in shown)
            parent.DropDownItems.Add(
                $"Monitor {d.Number} ({(d.Portrait ? "portrait" : "landscape")}){(text.EndsWith('…') ? "…" : "")}",
                null, (_, _) => act(s));
        menu.Items.Add(parent);
    }

    private static void SaveCopy(Shown s)
    {
        using var dlg = new SaveFileDialog
        {
            FileName = Path.GetFileName(s.File),
            Filter = "PNG image|*.png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        // The copy is read from the stored Path, while the suggested name comes from File.
        try { File.Copy(s.Path, dlg.FileName, overwrite: true); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Save a copy", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private static void Open(Uri url) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.ToString()) { UseShellExecute = true });

    private void ShowSettings()
    {
        // Only one settings window exists at a time; once closed and disposed, it is replaced by a
        // new one.
        if (form is { IsDisposed: false }) { form.Activate(); return; }
        form = new SettingsForm(engine);
        form.Show();
        form.Activate();
    }

    private void UpdateTooltip()
    {
        // The tooltip shows, in order of precedence: the engine's problem, Paused, Latest, the
        // next random change (HH:mm today, weekday and time otherwise), at login, or plain Random.
        var s = engine.Settings;

        // A fault must not share the tooltip's generic wording: this is the one way a
        // user who never opens the app learns why their wallpaper has stopped.
        var mode = engine.Problem ?? (s.Paused ? "Paused"
            : s.Mode == Mode.Latest ? "Latest"
            : engine.NextChange is { } at
                ? $"Random · next {(at.Date == DateTime.Today ? at.ToString("HH:mm") : at.ToString("ddd HH:mm"))}"
                : s.Schedule == ScheduleKind.LoginOnly ? "Random · at login" : "Random");

        // Only while the time-of-day wallpapers can be what is on screen, and named, so
        // that "why is this an evening image" has an answer on the tray already.
        if (engine.Problem is null && !s.Paused && s.MatchTimeOfDay)
            mode += $" · {TimesOfDay.Name(TimesOfDay.Of(DateTime.Now))}";

        // For example "CyteTec · Random · next 14:30 · afternoon", cut to 63 characters if
        // longer.
        var text = $"CyteTec · {mode}";
        tray.Text = text.Length > 63 ? text[..63] : text;   // NotifyIcon text limit
    }

    protected override void ExitThreadCore()
    {
        // SystemEvents are static, so the handlers must be removed or they keep this object
        // reachable and firing after exit.
        SystemEvents.PowerModeChanged -= OnPower;
        SystemEvents.DisplaySettingsChanged -= OnDisplays;
        tick.Stop();
        // Hiding the icon before disposing it takes it out of the notification area at once.
        tray.Visible = false;
        tray.Dispose();
        base.ExitThreadCore();
    }
}
