/*
 * Builds the settings window: it copies the engine's current Settings into controls, checks the
 * schedule for clashes on Save, and hands an edited copy back to the engine. The constructor lays
 * out every control in one top-down panel inside a scrolling panel, fills the controls through
 * Fill, and only then wires most change handlers, so filling does not fire them. Fill therefore
 * sets schedule enabling and calls SyncSchedule itself. Tags come from the engine's Manifest and
 * are rebuilt once the window is shown if none had loaded yet. Reflow and FitToContent keep the
 * width-dependent layout and the window height matched to the content.
 */
using System.Drawing;

namespace CyteTec.WallChanger;

sealed class SettingsForm : Form
{
    static readonly Color Paper = ColorTranslator.FromHtml("#f4efe6");
    static readonly Color Ink = ColorTranslator.FromHtml("#2b2622");
    static readonly Color Soft = ColorTranslator.FromHtml("#6b625a");
    static readonly Color Accent = ColorTranslator.FromHtml("#b94324");

    readonly Engine engine;
    readonly List<Display> displays;
    readonly RadioButton random, latest;
    readonly CheckBox timeOfDay;
    readonly RadioButton every;
    readonly TextBox hours;
    readonly Label hoursUnit;
    readonly RadioButton daily;
    readonly FlowLayoutPanel times;
    readonly LinkLabel addTime;
    readonly RadioButton loginOnly;
    readonly CheckBox onLogin, startup;
    readonly CheckedListBox tags;
    readonly Label pool, clash;
    readonly Panel schedule;
    readonly FlowLayoutPanel body;
    readonly Scroller scroller;

    public SettingsForm(Engine engine)
    {
        this.engine = engine;
        // SafeDisplays returns an empty list when the display query throws, so UpdatePool then
        // finds no orientation to warn about.
        displays = SafeDisplays();
        Text = "The Wall Changer";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Paper;
        ForeColor = Ink;
        Font = new Font("Segoe UI", 9.5f);
        Padding = new Padding(18);

        random = Radio("Random: a different Wallpaper on a schedule");
        latest = Radio("Latest: always the newest (changes when new ones are published)");

        timeOfDay = Check("Match the time of day");

        every = Radio("Every");
        hours = new TextBox { Width = 50, MaxLength = 3, TextAlign = HorizontalAlignment.Right };
        hoursUnit = new Label { Text = "hours", AutoSize = true, Margin = new Padding(3, 6, 3, 0) };

        daily = Radio("Daily at");
        times = Group();
        addTime = new LinkLabel
        {
            Text = "Add a time",
            AutoSize = true,
            LinkColor = Accent,
            Margin = new Padding(3, 2, 3, 4),
        };
        loginOnly = Radio("Only when I log in");
        onLogin = Check("Also change when I log in");
        startup = Check("Start with Windows");

        tags = new CheckedListBox
        {
            CheckOnClick = true,
            MultiColumn = true,
            ColumnWidth = 170,
            Width = 540,
            Height = 190,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
        };
        pool = new Label { AutoSize = true, ForeColor = Accent };
        clash = new Label { AutoSize = true, ForeColor = Accent, Visible = false };

        schedule = new Panel { AutoSize = true };
        // All schedule choices sit in this one panel, so disabling it when Latest is chosen
        // disables them together.
        schedule.Controls.Add(Group(
            Row(every, hours, hoursUnit),
            Row(daily, Group(times, addTime)),
            loginOnly,
            onLogin));

        body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };
        body.Controls.Add(Heading("Mode"));
        body.Controls.Add(Group(random, latest));
        body.Controls.Add(timeOfDay);
        body.Controls.Add(Note("Only Wallpapers generated for the time of day it is now: early morning (05–10), midday (10–14), afternoon (14–18) or evening. They change over as the day moves on, in either Mode."));
        body.Controls.Add(Heading("When to change"));
        body.Controls.Add(schedule);
        body.Controls.Add(clash);
        body.Controls.Add(Note("Latest checks the Gallery every hour and when you log in."));
        body.Controls.Add(Heading("Tags"));
        body.Controls.Add(Note("Show Wallpapers with any of the ticked Tags. Tick none for every Wallpaper."));
        body.Controls.Add(tags);

        var untickAll = new LinkLabel { Text = "Untick all", AutoSize = true, LinkColor = Accent };
        untickAll.LinkClicked += (_, _) =>
        {
            for (var i = 0; i < tags.Items.Count; i++)
                tags.SetItemChecked(i, false);
            UpdatePool();
        };
        body.Controls.Add(untickAll);

        body.Controls.Add(pool);
        body.Controls.Add(Heading("Windows"));
        body.Controls.Add(startup);

        var save = new Button { Text = "Save", AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White, Padding = new Padding(10, 2, 10, 2) };
        save.FlatAppearance.BorderSize = 0;
        var cancel = new Button { Text = "Cancel", AutoSize = true, FlatStyle = FlatStyle.Flat, Padding = new Padding(6, 2, 6, 2), DialogResult = DialogResult.Cancel };
        cancel.FlatAppearance.BorderColor = Soft;

        // When Clash reports a problem, the form stays open with the message scrolled into view.
        // Otherwise Read takes the values from the controls before Close, and the engine applies
        // them after the window has gone.
        save.Click += async (_, _) =>
        {
            // The local clash is the message text, while this.clash is the label that shows it.
            var clash = Clash();
            if (clash != null)
            {
                this.clash.Text = clash;
                this.clash.Visible = true;
                scroller.ScrollControlIntoView(this.clash);
                return;
            }
            var settings = Read();
            Close();
            await engine.ApplySettings(settings);
        };
        cancel.Click += (_, _) => Close();
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Bottom, Padding = new Padding(0, 16, 0, 0) };
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);

        scroller = new Scroller { Dock = DockStyle.Fill, AutoScroll = true };
        scroller.Controls.Add(body);
        Controls.Add(scroller);
        Controls.Add(buttons);

        AcceptButton = save;
        CancelButton = cancel;
        Fill(engine.Settings);

        // A schedule only matters in Random mode.
        random.CheckedChanged += (_, _) => schedule.Enabled = random.Checked;

        // These three radios have different parents (two Rows and the Group), so WinForms does not
        // make them exclusive on its own; this handler unchecks the others.
        RadioButton[] kinds = [every, daily, loginOnly];
        foreach (var kind in kinds)
            kind.CheckedChanged += (_, _) =>
            {
                // Unchecking the others raises their own CheckedChanged, which sees Checked false
                // and only resyncs.
                if (kind.Checked)
                    foreach (var other in kinds)
                        if (other != kind) other.Checked = false;
                SyncSchedule();
            };

        addTime.LinkClicked += (_, _) =>
        {
            // FreeTime is null when every whole hour is too close to an existing time; the link is
            // hidden in that case anyway.
            if (FreeTime() is { } t) AddTime(t);
        };

        hours.TextChanged += (_, _) =>
        {
            // Only the exact text "1" reads "hour", so "01" still shows "hours".
            hoursUnit.Text = hours.Text.Trim() == "1" ? "hour" : "hours";
            clash.Visible = false;
        };
        hours.KeyPress += (_, e) =>
        {
            // Only digits and control characters get through. Ctrl+V counts as a control
            // character, so pasted text can still be non-numeric, and Clash rejects it on Save.
            e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
        };
        // ItemCheck fires before the item's state changes, so UpdatePool is queued with
        // BeginInvoke to read the new ticks.
        tags.ItemCheck += (_, _) => BeginInvoke(UpdatePool);
        // The list's wheel scrolls the outer panel instead. The getter returns negative offsets
        // and the setter takes positive ones: at offset 300 the getter gives -300, and one notch
        // up (Delta 120) sets Y to 300 - 120 = 180.
        tags.MouseWheel += (_, e) =>
            scroller.AutoScrollPosition = new Point(-scroller.AutoScrollPosition.X, -scroller.AutoScrollPosition.Y - e.Delta);

        // When the window opens without a Manifest, one refresh is tried after it appears, and the
        // tag list is rebuilt from the result.
        Shown += async (_, _) =>
        {
            if (engine.Manifest == null)
            {
                await engine.Refresh();
                FillTags();
            }
        };

        // The frame and title bar (outer size minus client size) plus the form's own padding.
        var chrome = Size - ClientSize + new Size(Padding.Horizontal, Padding.Vertical);
        // Wide enough for the longest line, the Latest radio, beside a vertical scrollbar, so it
        // fits without clipping.
        var fit = latest.PreferredSize.Width + latest.Margin.Horizontal + SystemInformation.VerticalScrollBarWidth + chrome.Width;
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        MinimumSize = new Size(Math.Min(fit, area.Width), Math.Min(LogicalToDeviceUnits(320), area.Height));
        // At least 540 logical units of content or the fit width, whichever is larger, and never
        // wider than the work area.
        Width = Math.Min(Math.Max(fit, LogicalToDeviceUnits(540) + chrome.Width), area.Width);
        Reflow();
        FitToContent();

        scroller.Resize += (_, _) => Reflow();
        body.SizeChanged += (_, _) => FitToContent();
        ResizeBegin += (_, _) => resizing = true;
        ResizeEnd += (_, _) =>
        {
            resizing = false;
            // A drag that ends at exactly the fitted size leaves auto-fitting on; any other size
            // turns it off for good.
            sizedByUser |= Size != fitted;
        };
    }

    // Mono's Windows Forms has no Control.LogicalToDeviceUnits. With AutoScaleMode.Dpi the current
    // dimensions are the screen's DPI, so this scales alike on Windows.
    new int LogicalToDeviceUnits(int value) => (int)Math.Round(value * CurrentAutoScaleDimensions.Width / 96f);

    // AutoSizeMode.GrowAndShrink keeps the panel wide as its longest child instead of
    // following the Form down when it resizes, so the scrollbar never reaches the content.
    void Reflow()
    {
        // Notes wrap at this width because MaximumSize with height 0 caps only the width. The tag
        // list gets three columns, with 4 pixels subtracted before dividing.
        var width = scroller.ClientSize.Width - tags.Margin.Horizontal;
        foreach (var label in body.Controls.OfType<Label>())
            label.MaximumSize = new Size(width, 0);
        tags.Width = width;
        tags.ColumnWidth = (tags.ClientSize.Width - 4) / 3;
    }

    /// <summary>
    /// The size FitToContent last set, compared at the end of a drag.
    /// </summary>
    Size fitted;
    bool sizedByUser, resizing;

    // Sizes the Form to its content, no taller than the work area, until the user
    // resizes it by hand.
    void FitToContent()
    {
        // No fitting while dragging, after a manual resize, or when maximized or minimized.
        if (resizing || sizedByUser || WindowState != FormWindowState.Normal) return;
        var area = Screen.FromControl(this).WorkingArea;
        // Height - scroller.ClientSize.Height is everything around the scrolling area (frame,
        // padding, buttons), so the window grows to show the whole body, capped at the work area.
        Height = Math.Min(body.Height + Height - scroller.ClientSize.Height, area.Height);
        // A window pushed past the bottom moves up, but never above the work area's top.
        if (Bottom > area.Bottom) Top = Math.Max(area.Top, area.Bottom - Height);
        fitted = Size;
    }

    void Fill(Settings s)
    {
        (s.Mode == Mode.Latest ? latest : random).Checked = true;
        (s.Schedule == ScheduleKind.DailyAt ? daily : s.Schedule == ScheduleKind.LoginOnly ? loginOnly : every).Checked = true;
        // EveryHours is shown as stored; the hours field itself accepts at most three characters.
        hours.Text = s.EveryHours.ToString();
        // The unit's handler is wired after Fill too, so a stored 1 reads "hour" from the start.
        hoursUnit.Text = s.EveryHours == 1 ? "hour" : "hours";
        foreach (var t in s.DailyTimes) AddTime(t);
        timeOfDay.Checked = s.MatchTimeOfDay;
        onLogin.Checked = s.OnLogin;
        startup.Checked = s.StartWithWindows;
        // Set here by hand because the handlers that normally keep it in step are wired after
        // Fill.
        schedule.Enabled = random.Checked;
        SyncSchedule();
        FillTags();
    }

    Settings Read()
    {
        // Starting from a copy keeps any settings this window does not show.
        var s = engine.Settings.Copy();
        s.Mode = latest.Checked ? Mode.Latest : Mode.Random;
        s.Schedule = daily.Checked ? ScheduleKind.DailyAt : loginOnly.Checked ? ScheduleKind.LoginOnly : ScheduleKind.Every;
        // Unreadable hours keep the old value. Clash blocks Save only when Every is chosen in
        // Random mode, so this fallback covers the other cases.
        s.EveryHours = Schedule.ParseEveryHours(hours.Text) ?? s.EveryHours;
        s.DailyTimes = DailyTimes();
        s.MatchTimeOfDay = timeOfDay.Checked;
        s.OnLogin = onLogin.Checked;
        s.StartWithWindows = startup.Checked;
        // A Gallery that is down at save time shouldn't wipe the saved Tags.
        s.Tags = tags.Items.Count == 0 ? s.Tags : Ticked();
        return s;
    }

    List<TimeSpan> DailyTimes()
    {
        // Each row's first DateTimePicker holds a time. Seconds and the date part are dropped.
        return times.Controls.Cast<Control>()
            .Select(r => r.Controls.OfType<DateTimePicker>().First().Value)
            .Select(v => new TimeSpan(v.Hour, v.Minute, 0))
            .ToList();
    }

    void AddTime(TimeSpan t)
    {
        var picker = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "HH:mm",
            ShowUpDown = true,
            Width = 80,
            Value = DateTime.Today + t,
        };
        var remove = new LinkLabel { Text = "Remove", AutoSize = true, LinkColor = Accent, Margin = new Padding(6, 6, 3, 0) };
        var row = Row(picker, remove);
        remove.LinkClicked += (_, _) =>
        {
            times.Controls.Remove(row);
            // The row is removed before it is disposed, and SyncTimes then recounts the remaining
            // rows.
            row.Dispose();
            SyncTimes();
        };
        picker.ValueChanged += (_, _) => clash.Visible = false;
        times.Controls.Add(row);
        SyncTimes();
    }

    void SyncTimes()
    {
        foreach (Control row in times.Controls)
            row.Controls.OfType<LinkLabel>().First().Visible = times.Controls.Count > 1;
        addTime.Visible = FreeTime() != null;
        clash.Visible = false;
    }

    void SyncSchedule()
    {
        hours.Enabled = hoursUnit.Enabled = every.Checked;
        times.Enabled = addTime.Enabled = daily.Checked;
        onLogin.Enabled = !loginOnly.Checked;
        clash.Visible = false;
    }

    TimeSpan? FreeTime()
    {
        var list = DailyTimes();
        // Starts at the whole hour after the latest time's hour, or at 08:00 when there is none.
        // With 08:00 and 21:30 the first try is 22:00, then 23:00, then 00:00 via the modulo. The
        // 24 tries cover every whole hour once.
        var candidate = list.Count == 0 ? TimeSpan.FromHours(8) : TimeSpan.FromHours(list.Max().Hours + 1);
        for (var i = 0; i < 24; i++)
        {
            var t = TimeSpan.FromHours((candidate.TotalHours + i) % 24);
            // A null result means t clashes with none of the listed times.
            if (Schedule.TooClose(list, t) == null) return t;
        }
        return null;
    }

    // The places Save won't go: an hour count that isn't a whole number in range, or
    // Daily times less than an hour apart, or the same one twice.
    string? Clash()
    {
        // Formats as two-digit hours and minutes, such as 07:05.
        static string Hm(TimeSpan t) => t.ToString(@"hh\:mm");
        // Latest mode ignores the schedule, so it never blocks Save.
        if (!random.Checked) return null;
        if (every.Checked)
        {
            return Schedule.ParseEveryHours(hours.Text) == null
                ? "Type a whole number of hours from 1 to 168."
                : null;
        }
        if (daily.Checked)
        {
            var list = DailyTimes();
            for (var i = 0; i < list.Count; i++)
                if (Schedule.TooClose(list.Where((_, j) => j != i), list[i]) is { } other)
                {
                    return other == list[i]
                        ? Hm(other) + " is in the list twice."
                        : Hm(list[i] < other ? list[i] : other) + " and " + Hm(list[i] < other ? other : list[i]) + " are less than an hour apart. Daily times need at least an hour between them.";
                }
        }
        return null;
    }

    /// <summary>
    /// The tag names of the ticked items, in list order.
    /// </summary>
    List<string> Ticked() => tags.CheckedItems.Cast<TagItem>().Select(t => t.Tag).ToList();

    void FillTags()
    {
        // Rebuilding a list that already has items keeps the current ticks; an empty list starts
        // from the saved Tags.
        var chosen = tags.Items.Count > 0 ? Ticked() : engine.Settings.Tags;
        tags.Items.Clear();
        if (engine.Manifest is { } manifest)
            foreach (var (name, count) in manifest.TagCounts())
                tags.Items.Add(new TagItem(name, count), chosen.Contains(name));
        tags.ColumnWidth = (tags.ClientSize.Width - 4) / 3;
        // One row per three tags, rounded up and at least three rows, plus the border and 6
        // pixels. Ten tags give (10 + 2) / 3 = 4 rows.
        tags.Height = Math.Max(3, (tags.Items.Count + 2) / 3) * tags.ItemHeight + (tags.Height - tags.ClientSize.Height) + 6;
        UpdatePool();
    }

    // The Tags only pick between Wallpapers of the same kind, so a monitor
    // keeps what it shows when no landscape (or no portrait) Wallpaper matches.
    void UpdatePool()
    {
        if (engine.Manifest is not { } manifest)
        {
            // Without a Manifest nothing can be checked, so this message replaces any orientation
            // warning.
            pool.Text = "Can't reach the Gallery right now. The Tags appear when it is back.";
            return;
        }
        var chosen = Ticked();
        // Each distinct orientation among the monitors is checked once, and it is kept when no
        // Wallpaper of that orientation qualifies with the ticked tags. When nothing is missing,
        // the text is empty.
        var missing = displays.Select(d => d.Portrait).Distinct()
            .Where(p => !manifest.Wallpapers.Any(w => w.Portrait == p && Picker.Qualifies(w, chosen)))
            .Select(p => p ? "portrait" : "landscape")
            .ToList();
        pool.Text = string.Join("\n", missing.Select(o => $"No {o} Wallpapers match. Your {o} monitor keeps what it shows."));
    }

    static List<Display> SafeDisplays()
    {
        // Any failure of the display query gives an empty list instead of an exception from the
        // constructor.
        try { return DesktopWallpaper.Displays(); }
        catch { return []; }
    }

    static RadioButton Radio(string text) => new() { Text = text, AutoSize = true };
    static CheckBox Check(string text) => new() { Text = text, AutoSize = true };
    static Label Note(string text) => new() { Text = text, AutoSize = true, ForeColor = Soft };
    static Label Heading(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 11),
        Margin = new Padding(0, 12, 0, 4),
    };
    /// <summary>
    /// A horizontal strip that never wraps, with no outer margin.
    /// </summary>
    static FlowLayoutPanel Row(params Control[] cs)
    {
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange(cs);
        return row;
    }
    /// <summary>
    /// The vertical counterpart of Row.
    /// </summary>
    static FlowLayoutPanel Group(params Control[] cs)
    {
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange(cs);
        return row;
    }

    sealed record TagItem(string Tag, int Count)
    {
        /// <summary>
        /// The text CheckedListBox shows, such as "nature (12)".
        /// </summary>
        public override string ToString() => $"{Tag} ({Count})";
    }

    // Leaves the view where it is when a Control taller than the view would be
    // scrolled into it, instead of jumping to its top edge.
    sealed class Scroller : Panel
    {
        /// <summary>
        /// Controls no taller than the view scroll in as usual.
        /// </summary>
        protected override Point ScrollToControl(Control c) =>
            c.Height <= ClientSize.Height ? base.ScrollToControl(c) : DisplayRectangle.Location;
    }
}
