/*
 * Each test checks one branch or failure of a program part. It calls Harness.Reset, rewrites or
 * deletes a served file with Harness.Serve where needed, then builds Gallery, Engine, Store,
 * SettingsForm or TrayApp directly and checks what comes back. Asserted messages and defaults are
 * the exact strings and numbers the program must produce.
 */
namespace CyteTec.WallChanger.Tests;

/// <summary>The branches and error paths of Gallery, Engine, Store, SettingsForm and TrayApp.</summary>
public class PartTests
{
    [Fact]
    public async Task The_gallery_gives_back_the_manifest_held_while_it_is_unchanged()
    {
        Harness.Reset();
        var gallery = new Gallery();
        var first = await gallery.FetchManifest();
        // A second fetch with nothing changed returns the same Manifest instance, not a newly
        // parsed one.
        Assert.Same(first, await gallery.FetchManifest());
        // Publish rewrites the manifest and dates it later, so the third fetch must pick up the
        // new key.
        Harness.Publish("newest", portrait: false, "2026-12-24");
        Assert.Contains("newest", (await gallery.FetchManifest()).ByKey.Keys);
    }

    [Fact]
    public async Task A_download_is_skipped_only_when_the_file_held_has_the_listed_size()
    {
        Harness.Reset();
        var gallery = new Gallery();
        var w = (await gallery.FetchManifest()).ByKey["forest-noon"];
        var path = Path.Combine(Store.CurrentDir, "forest-noon.png");
        Directory.CreateDirectory(Store.CurrentDir);
        // A zero-filled file with exactly the listed size counts as already downloaded: Download
        // returns its path and the zeros stay.
        File.WriteAllBytes(path, new byte[w.Size]);
        Assert.Equal(path, await gallery.Download(w));
        Assert.All(File.ReadAllBytes(path), b => Assert.Equal(0, b));
        // One byte short, the file is fetched again. Its first byte then becomes 0x89, the first
        // byte of every PNG file.
        File.WriteAllBytes(path, new byte[w.Size - 1]);
        await gallery.Download(w);
        Assert.Equal(0x89, File.ReadAllBytes(path)[0]);
    }

    [Theory]
    [InlineData("1.0", false)]
    [InlineData("1.0.0.9", false)]
    [InlineData("1.0.1", true)]
    public async Task An_update_is_offered_only_for_a_version_above_this_one(string version, bool offered)
    {
        Harness.Reset();
        Harness.Serve("wallchanger/wallchanger.json", $$"""{ "version": "{{version}}", "url": "/x" }""");
        Assert.Equal(offered, await new Gallery().FetchUpdate() != null);
    }

    [Theory]
    [InlineData("assets/manifest.json", "", "Can't reach the Gallery. The desktop stays as it is.")]
    [InlineData("assets/manifest.json", """{"schema":2,"wallpapers":[]}""", "This Wall Changer is too old for the Gallery. Download the new one.")]
    [InlineData("assets/wallpapers/forest-noon.png", "", "A download failed. That monitor keeps what it shows.")]
    [InlineData("assets/wallpapers/forest-noon.png", "not an image", "Windows refused the new wallpaper.")]
    public async Task A_failed_change_leaves_the_desktop_as_it_is_and_says_why(string path, string text, string problem)
    {
        // Only the trees tag is set, so the one landscape pick is forest-noon, the file the last
        // two rows break.
        Harness.Reset(settings: new Settings { Tags = ["trees"] });
        if (path.EndsWith(".png") && text.Length > 0) text = text.PadRight(605);
        Harness.Serve(path, text);
        var before = Harness.Desktop();
        var engine = new Engine();
        await engine.ChangeNow();
        Assert.Equal(before, Harness.Desktop());
        // LastChange stays null only when the manifest itself failed; a failed image download or a
        // refused image still sets it.
        Assert.Equal(path.EndsWith(".json"), engine.State.LastChange == null);
        Assert.Equal(problem, engine.Problem);
    }

    [Fact]
    public async Task A_second_change_while_one_runs_does_nothing()
    {
        Harness.Reset();
        var engine = new Engine();
        // The first call is not awaited, so the second starts while the first is still running.
        var first = engine.ChangeNow();
        var second = engine.ChangeNow();
        // The second call returns an already completed task, and the first is still running.
        Assert.True(second.IsCompleted);
        Assert.False(first.IsCompleted);
        await first;
        // Only one change ran, on the one default monitor.
        Assert.Single(engine.State.Current);
    }

    [Fact]
    public async Task Switching_to_random_restarts_the_clock()
    {
        var engine = await Harness.Running(settings: new Settings { Mode = Mode.Latest });
        engine.State.LastChange = DateTime.Now.AddDays(-1);
        await engine.ApplySettings(new Settings());
        // After switching from Latest to Random, the day-old LastChange is replaced, so the next
        // change is 3 hours from now.
        Assert.Equal(DateTime.Now.AddHours(3), engine.NextChange!.Value, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task Files_no_monitor_shows_are_deleted_with_leftover_parts()
    {
        var engine = await Harness.Running();
        var old = engine.State.Current["DISPLAY1"].Path;
        // A leftover .part file must be deleted by the next change, together with the file the
        // monitor showed before.
        File.WriteAllText(Path.Combine(Store.CurrentDir, "stray.png.part"), "");
        await engine.ChangeNow();
        Assert.Equal([engine.State.Current["DISPLAY1"].Path], Directory.GetFiles(Store.CurrentDir));
        Assert.NotEqual(old, engine.State.Current["DISPLAY1"].Path);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData(null)]
    public void A_missing_or_unreadable_file_gives_defaults(string? json)
    {
        Harness.Reset();
        Directory.CreateDirectory(Store.SettingsDir);
        Directory.CreateDirectory(Store.LocalDir);
        // The same text goes into both files; the null row writes neither, so both are missing.
        if (json != null) File.WriteAllText(Path.Combine(Store.SettingsDir, "settings.json"), json);
        if (json != null) File.WriteAllText(Path.Combine(Store.LocalDir, "state.json"), json);
        var settings = Store.LoadSettings();
        // The defaults are Random, every 3 hours, and four daily times.
        Assert.Equal((Mode.Random, 3, 4), (settings.Mode, settings.EveryHours, settings.DailyTimes.Count));
        Assert.Null(Store.LoadState().LastChange);
    }

    [Fact]
    public void Loaded_settings_are_normalised()
    {
        Harness.Reset();
        Directory.CreateDirectory(Store.SettingsDir);
        // DailyAt is folded into DailyTimes, 500 hours is out of range and falls back to 3, and
        // the repeated tag "a" is dropped.
        File.WriteAllText(Path.Combine(Store.SettingsDir, "settings.json"), """{"DailyAt":"06:45:00","EveryHours":500,"Tags":["a","a"]}""");
        var s = Store.LoadSettings();
        Assert.Equal((new TimeSpan(6, 45, 0), 3, 1), (s.DailyTimes.Single(), s.EveryHours, s.Tags.Count));
    }

    [Theory]
    [InlineData("0", null, "Type a whole number of hours from 1 to 168.")]
    [InlineData("3", "08:30", "08:00 and 08:30 are less than an hour apart. Daily times need at least an hour between them.")]
    [InlineData("3", "08:00", "08:00 is in the list twice.")]
    public void Save_refuses_a_bad_schedule_with_the_reason_and_saves_nothing(string hours, string? second, string reason)
    {
        Harness.Reset();
        var engine = new Engine();
        Harness.OnUi(() =>
        {
            var form = new SettingsForm(engine);
            form.Show();
            Harness.Field<TextBox>(form, "hours").Text = hours;
            if (second != null)
            {
                Harness.Field<RadioButton>(form, "daily").Checked = true;
                // The second time picker in the times panel is set to today at the given time, to
                // clash with the first daily time.
                Harness.All(Harness.Field<FlowLayoutPanel>(form, "times")).OfType<DateTimePicker>().ElementAt(1).Value = DateTime.Today + TimeSpan.Parse(second);
            }
            ((Button)form.AcceptButton).PerformClick();
            var clash = Harness.Field<Label>(form, "clash");
            // The clash label shows the reason, and the form stays open.
            Assert.Equal((reason, true, true), (clash.Text, clash.Visible, form.Visible));
        });
        // A refused save writes no settings file.
        Assert.False(Store.HasSettings);
    }

    [Fact]
    public async Task The_settings_window_lists_the_tags_with_counts_and_warns_when_a_shape_has_no_match()
    {
        var engine = await Harness.Running("1920x1080,1080x1920");
        Harness.OnUi(() =>
        {
            var form = new SettingsForm(engine);
            form.Show();
            var tags = Harness.Field<CheckedListBox>(form, "tags");
            var pool = Harness.Field<Label>(form, "pool");
            // Tags are listed by name, each with its number of wallpapers.
            Assert.Equal(["city (3)", "desert (2)", "nature (4)", "night (2)", "sea (3)", "trees (1)"], tags.Items.Cast<object>().Select(i => i.ToString()));
            // Trees alone matches no portrait wallpaper, so the label warns about the portrait
            // monitor.
            tags.SetItemChecked(5, true);
            Harness.Pump(() => pool.Text.Length > 0);
            Assert.Equal("No portrait Wallpapers match. Your portrait monitor keeps what it shows.", pool.Text);
            // Adding city brings a portrait match back, and the label empties.
            tags.SetItemChecked(0, true);
            Harness.Pump(() => pool.Text.Length == 0);
        });
    }

    [Theory]
    [InlineData(Mode.Random, ScheduleKind.LoginOnly, false, false, "CyteTec · Random · at login")]
    [InlineData(Mode.Latest, ScheduleKind.Every, false, true, "CyteTec · Latest · ")]
    [InlineData(Mode.Random, ScheduleKind.Every, true, true, "CyteTec · Paused")]
    public void The_tooltip_tells_the_mode_and_schedule(Mode mode, ScheduleKind kind, bool paused, bool timeOfDay, string text)
    {
        Harness.Reset(settings: new Settings { Mode = mode, Schedule = kind, Paused = paused, MatchTimeOfDay = timeOfDay });
        // Latest with MatchTimeOfDay names the current part of the day, so that name is added to
        // the expected text.
        if (text.EndsWith(" ")) text += TimesOfDay.Name(TimesOfDay.Of(DateTime.Now));
        Harness.Tray((app, _) => Assert.Equal(text, Harness.Field<NotifyIcon>(app, "tray").Text));
    }

    [Theory]
    [InlineData("", "Open on Gallery", false, 0)]
    [InlineData("1920x1080", "Open on Gallery", true, 0)]
    [InlineData("1920x1080,1080x1920", "Save a copy", true, 2)]
    public async Task The_menu_has_an_entry_for_each_monitor_showing_a_wallpaper(string monitors, string text, bool enabled, int entries)
    {
        // Running needs at least one monitor, so the empty row starts with one landscape monitor
        // and then sets 0x0 before the tray starts.
        var engine = await Harness.Running(monitors.Length > 0 ? monitors : "1920x1080");
        Harness.Monitors(monitors.Length > 0 ? monitors : "0x0");
        Harness.Tray((app, _) =>
        {
            Harness.Call(typeof(TrayApp), app, "BuildMenu");
            var item = Harness.Field<ContextMenuStrip>(app, "menu").Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
            Assert.Equal((enabled, entries), (item.Enabled, item.DropDownItems.Count));
            // The second monitor's entry names it as portrait.
            if (entries > 0) Assert.Equal("Monitor 2 (portrait)…", item.DropDownItems[1].Text);
        });
    }
}
