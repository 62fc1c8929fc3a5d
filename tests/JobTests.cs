/*
 * Each test drives the program through the shared Harness. It resets the served Gallery, settings,
 * state and Run value, and sets the monitor sizes. It then either awaits Engine methods directly
 * or starts TrayApp on the UI thread through Harness.Tray and pumps messages until a condition
 * holds. Results are read from the desktop, the engine's State, the registry's Run value and
 * private fields reached by reflection. The tests share one Gallery copy, one UI thread and
 * process-wide environment variables, so each begins with Reset or Running and the assembly turns
 * off parallel tests.
 */
using Microsoft.Win32;

namespace CyteTec.WallChanger.Tests;

/// <summary>One test for each job of ../shared/JOBS.md, in its order.</summary>
public class JobTests
{
    /// <summary>
    /// The first monitor is landscape and the second portrait; Keys and Desktop list monitors in
    /// that order, so index 0 and index 1 name these two.
    /// </summary>
    const string LandscapeAndPortrait = "1920x1080,1080x1920";

    [Fact]
    public void First_run_saves_settings_writes_the_run_value_sets_every_monitor_and_opens_settings()
    {
        // No settings are passed, so no settings file exists and the tray start sees a first run.
        Harness.Reset(LandscapeAndPortrait);
        Harness.Tray((app, engine) =>
        {
            // The tray start goes on through the UI thread's messages, so the checks below wait
            // until a SettingsForm has opened.
            Harness.Pump(() => Application.OpenForms.OfType<SettingsForm>().Any());
            Assert.True(Store.HasSettings);
            Assert.EndsWith("\" --login", Harness.RunValue());
            // Assert.Equal on sequences is ordered, so this holds only if State.Current lists its
            // entries in the same monitor order as the desktop.
            Assert.Equal(engine.State.Current.Values.Select(s => s.Path), Harness.Desktop());
            // The values are false then true, matching the landscape-then-portrait sizes: each
            // monitor got a wallpaper of its own shape.
            Assert.Equal([false, true], engine.State.Current.Values.Select(s => engine.Manifest!.ByKey[s.Key].Portrait));
            Assert.StartsWith("CyteTec · Random", Harness.Field<NotifyIcon>(app, "tray").Text);
        });
    }

    [Fact]
    public void A_second_launch_signals_the_running_copy_which_shows_its_settings()
    {
        // Settings are saved first, so this is not a first run, and a settings window can only
        // come from the second launch's signal.
        Harness.Reset(settings: new Settings());
        // Passing true as the first argument makes this thread own the named mutex, so Main below
        // finds it already held.
        using var running = new Mutex(true, @"Local\TheWallChanger");
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\TheWallChanger.Show");
        Harness.Tray((_, _) =>
        {
            // Main is reached by reflection. The string array is wrapped in an object array so
            // that Call passes it as Main's one argument; passed bare, it would be taken as the
            // params array itself, with zero arguments.
            Harness.Call(typeof(Program), null, "Main", new object[] { Array.Empty<string>() });
            // Pumping lets the UI thread handle what the signal on the shared Show event leads to;
            // the test passes once a SettingsForm exists.
            Harness.Pump(() => Application.OpenForms.OfType<SettingsForm>().Any());
        }, show);
    }

    /// <summary>
    /// The rows pin the sign-in rule. With Every, a sign-in changes only when OnLogin is set. With
    /// LoginOnly it changes even when OnLogin is false, unless Paused is set.
    /// </summary>
    [Theory]
    [InlineData(ScheduleKind.Every, true, false, true)]
    [InlineData(ScheduleKind.Every, false, false, false)]
    [InlineData(ScheduleKind.LoginOnly, false, false, true)]
    [InlineData(ScheduleKind.LoginOnly, true, true, false)]
    public async Task Sign_in_changes_every_monitor_when_asked_and_not_paused(ScheduleKind kind, bool onLogin, bool paused, bool changes)
    {
        var engine = await Harness.Running(LandscapeAndPortrait, new Settings { Schedule = kind, OnLogin = onLogin, Paused = paused });
        var before = Harness.Desktop();
        await engine.Started(atLogin: true);
        // Zip pairs each monitor's path after the sign-in with its path before it; every pair must
        // differ, or every pair must match.
        Assert.Equal(changes ? [true, true] : [false, false], Harness.Desktop().Zip(before, (a, b) => a != b));
    }

    [Fact]
    public async Task The_first_tick_starts_the_clock_and_a_later_one_changes_when_the_hours_are_up()
    {
        var engine = await Harness.Running();
        var before = Harness.Desktop();
        // With no LastChange, the first Tick only starts the clock: the desktop stays the same and
        // NextChange becomes now plus the default 3 hours, checked to within a minute.
        engine.State.LastChange = null;
        await engine.Tick();
        Assert.Equal(before, Harness.Desktop());
        Assert.Equal(DateTime.Now.AddHours(3), engine.NextChange!.Value, TimeSpan.FromMinutes(1));
        // Putting LastChange 3 hours back means the hours are up, so this tick changes the
        // wallpaper.
        engine.State.LastChange = DateTime.Now.AddHours(-3);
        await engine.Tick();
        Assert.NotEqual(before, Harness.Desktop());
    }

    [Fact]
    public async Task Latest_shows_the_newest_of_each_shape_in_monitor_order_and_asks_again_hourly()
    {
        // Monitors are landscape, portrait, landscape. Latest gives the newest landscape wallpaper
        // to the first, the next newest landscape to the third, and the newest portrait to the
        // middle.
        Harness.Reset("1920x1080,1080x1920,1920x1080", new Settings { Mode = Mode.Latest });
        var engine = new Engine();
        await engine.Tick();
        Assert.Equal(["lake-evening", "canyon-afternoon", "city-night"], Harness.Keys(engine));
        Harness.Publish("newest", portrait: false, "2026-12-24");
        // The tick right after publishing still shows lake-evening, because Latest does not fetch
        // again within the hour since LastLatestCheck.
        await engine.Tick();
        Assert.Equal("lake-evening", Harness.Keys(engine)[0]);
        // Moving LastLatestCheck an hour back makes this tick fetch again. "newest" then takes the
        // first monitor, and lake-evening moves down to the third in place of city-night.
        engine.State.LastLatestCheck = DateTime.Now.AddHours(-1);
        await engine.Tick();
        Assert.Equal(["newest", "canyon-afternoon", "lake-evening"], Harness.Keys(engine));
    }

    [Fact]
    public async Task When_the_part_of_the_day_moves_only_monitors_that_no_longer_fit_are_redone()
    {
        // The current part of the day is read once and compared with what each monitor shows.
        var now = TimesOfDay.Of(DateTime.Now);
        var engine = await Harness.Running(LandscapeAndPortrait, new Settings { MatchTimeOfDay = true });
        Assert.All(Harness.Keys(engine), k => Assert.Equal(now, TimesOfDay.Of(engine.Manifest!.ByKey[k!])));
        // A landscape wallpaper from another part of the day is recorded as shown on DISPLAY1, so
        // that monitor no longer fits the time.
        var other = engine.Manifest!.Wallpapers.First(w => !w.Portrait && TimesOfDay.Of(w) != now);
        engine.State.Current["DISPLAY1"] = new Shown(other.Key, false, other.Url, other.File, "elsewhere.png");
        // Moving the recorded TimeOfDay one part on (the modulo wraps the fourth part back to the
        // first) makes the tick see the part of the day as changed.
        engine.State.TimeOfDay = (TimeOfDay)(((int)now + 1) % 4);
        var portrait = Harness.Keys(engine)[1];
        await engine.Tick();
        Assert.Equal(now, TimesOfDay.Of(engine.Manifest.ByKey[Harness.Keys(engine)[0]!]));
        // The portrait monitor already fits the current part of the day, so it keeps its key.
        Assert.Equal(portrait, Harness.Keys(engine)[1]);
    }

    [Fact]
    public async Task Only_wallpapers_carrying_a_ticked_tag_are_shown()
    {
        var engine = await Harness.Running(LandscapeAndPortrait, new Settings { Tags = ["desert"] });
        // Only desert wallpapers are eligible, so the landscape monitor gets dunes-afternoon and
        // the portrait one gets canyon-afternoon.
        Assert.Equal(["dunes-afternoon", "canyon-afternoon"], Harness.Keys(engine));
    }

    [Fact]
    public async Task Next_wallpaper_changes_every_monitor_now()
    {
        var engine = await Harness.Running(LandscapeAndPortrait);
        var before = Harness.Desktop();
        await engine.ChangeNow();
        // Both monitors must differ from before: a change now does not put the same wallpaper back
        // on a monitor.
        Assert.Equal([true, true], Harness.Desktop().Zip(before, (a, b) => a != b));
    }

    [Fact]
    public async Task Pause_stops_every_change_until_it_is_unticked()
    {
        var engine = await Harness.Running();
        engine.SetPaused(true);
        // SetPaused writes the setting at once, without a separate save.
        Assert.True(Store.LoadSettings().Paused);
        var before = Harness.Desktop();
        // A day-old LastChange, a sign-in and a switch to a single portrait monitor would each
        // cause a change if the engine were not paused.
        engine.State.LastChange = DateTime.Now.AddDays(-1);
        await engine.Started(atLogin: true);
        Harness.Monitors("1080x1920");
        await engine.DisplaysChanged();
        Assert.Equal(before, Harness.Desktop());
        engine.SetPaused(false);
        // Once unpaused, the day-old LastChange makes the next tick change.
        await engine.Tick();
        Assert.NotEqual(before, Harness.Desktop());
    }

    [Fact]
    public async Task Open_on_gallery_names_the_shown_wallpapers_page()
    {
        var engine = await Harness.Running();
        var shown = engine.State.Current["DISPLAY1"];
        using var http = new HttpClient();
        // Gallery.Absolute turns the recorded relative URL into one on the served site; the page's
        // heading carries the wallpaper's key.
        Assert.Contains($"<h1>{shown.Key}</h1>", await http.GetStringAsync(Gallery.Absolute(shown.Url)));
    }

    [Fact]
    public async Task Save_a_copy_copies_the_shown_file_where_the_dialog_says()
    {
        var engine = await Harness.Running();
        var shown = engine.State.Current["DISPLAY1"];
        // A fresh name in the temp folder, deleted at the end, so runs do not collide.
        var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        Harness.OnUi(() =>
        {
            // SaveCopy shows a modal dialog and does not return until it closes. This timer runs
            // on the same UI thread inside the dialog's message loop, types the target path into
            // the file-name box (which starts as the key plus .png) and clicks Save.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                // Until a form is open the tick returns and the timer keeps running; it stops once
                // it has a dialog to drive.
                if (Application.OpenForms.Cast<Form>().LastOrDefault() is not { } dialog) return;
                timer.Stop();
                Harness.All(dialog).OfType<ComboBox>().Single(c => c.Text == shown.Key + ".png").Text = copy;
                Harness.All(dialog).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            };
            timer.Start();
            // SaveCopy is a non-public static method of TrayApp, so Call passes null as the
            // instance.
            Harness.Call(typeof(TrayApp), null, "SaveCopy", shown);
        });
        // The copy must match the shown file byte for byte.
        Assert.Equal(File.ReadAllBytes(shown.Path), File.ReadAllBytes(copy));
        File.Delete(copy);
    }

    [Fact]
    public async Task Settings_window_saves_applies_and_refits_what_was_chosen_and_cancel_discards()
    {
        var engine = await Harness.Running(settings: new Settings { Tags = ["sea"] });
        Harness.OnUi(() =>
        {
            var form = new SettingsForm(engine);
            form.Show();
            // Cancel must discard the typed 9 hours, so the saved value stays at the default 3.
            Harness.Field<TextBox>(form, "hours").Text = "9";
            ((Button)form.CancelButton).PerformClick();
            Assert.Equal(3, Store.LoadSettings().EveryHours);
            form = new SettingsForm(engine);
            form.Show();
            Harness.Field<TextBox>(form, "hours").Text = "9";
            Harness.Field<RadioButton>(form, "latest").Checked = true;
            // The tag list is sorted by name (city, desert, nature, night, sea, trees), so index 4
            // is sea and index 5 is trees: this swaps sea for trees.
            Harness.Field<CheckedListBox>(form, "tags").SetItemChecked(4, false);
            Harness.Field<CheckedListBox>(form, "tags").SetItemChecked(5, true);
            ((Button)form.AcceptButton).PerformClick();
            // The save goes on through the UI thread's messages. Pumping until forest-noon shows
            // proves the new tag was applied and the monitor was refitted.
            Harness.Pump(() => Harness.Keys(engine)[0] == "forest-noon");
        });
        var saved = Store.LoadSettings();
        Assert.Equal((Mode.Latest, 9, "trees"), (saved.Mode, saved.EveryHours, saved.Tags.Single()));
    }

    [Fact]
    public async Task The_run_value_follows_start_with_windows_at_every_start_and_save()
    {
        Harness.Reset(settings: new Settings());
        var engine = new Engine();
        // Even a start that is not at login writes the Run value: a quoted path followed by
        // --login.
        await engine.Started(atLogin: false);
        Assert.Matches("^\".+\" --login$", Harness.RunValue());
        // Saving with StartWithWindows off removes the Run value entirely.
        await engine.ApplySettings(new Settings { StartWithWindows = false });
        Assert.Null(Harness.RunValue());
    }

    [Fact]
    public void The_update_notice_shows_a_balloon_once_per_version_and_a_download_item()
    {
        Harness.Reset(settings: new Settings());
        Harness.Tray((app, engine) =>
        {
            var balloons = 0;
            // Counts each UpdateFound raised, standing in for the balloons.
            engine.UpdateFound += () => balloons++;
            // Waits for the update check that the tray start makes, so later ticks don't overlap
            // it.
            Harness.Pump(() => engine.Update != null);
            // The served update file offers 1.1.0, and it has raised exactly one balloon.
            Assert.Equal((new Version(1, 1, 0), 1), (engine.Update!.Value.Version, balloons));
            Harness.Call(typeof(TrayApp), app, "BuildMenu");
            Assert.Contains(Harness.Field<ContextMenuStrip>(app, "menu").Items.Cast<ToolStripItem>(), i => i.Text == "Download version 1.1.0…");
            engine.DismissUpdate();
            // After a dismissal, a check a day later finds the same version and must not raise a
            // second balloon.
            engine.State.LastUpdateCheck = DateTime.Now.AddDays(-1);
            Harness.Wait(engine.Tick());
            Assert.Equal(1, balloons);
            // 1.2 is above 1.1.0, so the next check raises a balloon again.
            Harness.Serve("wallchanger/wallchanger.json", """{ "version": "1.2", "url": "/wallchanger/download.html" }""");
            engine.State.LastUpdateCheck = DateTime.Now.AddDays(-1);
            Harness.Wait(engine.Tick());
            Assert.Equal(2, balloons);
        });
    }

    [Fact]
    public async Task Only_new_or_rotated_monitors_change_and_unplugged_ones_are_forgotten_with_their_files()
    {
        // Running leaves three monitors' state on disk, and the tray app started below loads it.
        await Harness.Running("1920x1080,1080x1920,1920x1080");
        var before = Harness.Desktop();
        Harness.Tray((app, engine) =>
        {
            // Lets the start's update check finish first, so its work doesn't overlap the display
            // change.
            Harness.Pump(() => engine.Update != null);
            // The first monitor is unchanged, the second turns landscape, the third is 0x0 and a
            // fourth appears.
            Harness.Monitors("1920x1080,1920x1080,0x0,1280x1024");
            // OnDisplays is the non-public display-change handler; calling it stands for Windows
            // raising the event.
            Harness.Call(typeof(TrayApp), app, "OnDisplays", null, EventArgs.Empty);
            // The change goes on through the UI thread's messages, so this waits until the new
            // fourth monitor is recorded.
            Harness.Pump(() => engine.State.Current.ContainsKey("DISPLAY4"));
            var after = Harness.Desktop();
            Assert.Equal(before[0], after[0]);
            Assert.False(engine.Manifest!.ByKey[engine.State.Current["DISPLAY2"].Key].Portrait);
            Assert.DoesNotContain("DISPLAY3", engine.State.Current.Keys);
            // The file the third monitor showed is deleted along with its entry.
            Assert.False(File.Exists(before[2]));
            Assert.Equal(3, after.Distinct().Count());
        });
    }

    [Fact]
    public async Task Resume_from_sleep_runs_the_tick_at_once()
    {
        await Harness.Running();
        var before = Harness.Desktop();
        Harness.Tray((app, engine) =>
        {
            Harness.Pump(() => engine.Update != null);
            engine.State.LastChange = DateTime.Now.AddDays(-1);
            // OnPower is called with a Resume event; with a day-old LastChange the tick it runs
            // must change the desktop.
            Harness.Call(typeof(TrayApp), app, "OnPower", null, new PowerModeChangedEventArgs(PowerModes.Resume));
            Harness.Pump(() => !Harness.Desktop().SequenceEqual(before));
        });
    }

    [Fact]
    public void The_tooltip_shows_the_problem_and_the_desktop_stays_as_it_is()
    {
        Harness.Reset(settings: new Settings());
        Harness.Tray((app, engine) =>
        {
            var tray = Harness.Field<NotifyIcon>(app, "tray");
            Harness.Pump(() => engine.Update != null);
            engine.State.LastChange = DateTime.Now.AddHours(-1);
            // This change succeeds, and the tooltip then shows the next change time.
            Harness.Wait(engine.ChangeNow());
            var next = engine.State.LastChange!.Value.AddHours(engine.Settings.EveryHours);
            // The time is printed as HH:mm when it falls today, and with a short weekday before it
            // otherwise.
            Assert.Equal($"CyteTec · Random · next {next.ToString(next.Date == DateTime.Today ? "HH:mm" : "ddd HH:mm")}", tray.Text);
            var before = Harness.Desktop();
            // A manifest whose schema is 2 makes the next change fail with the too-old message.
            Harness.Serve("assets/manifest.json", Harness.Served("assets/manifest.json").Replace("\"schema\": 1", "\"schema\": 2"));
            Harness.Wait(engine.ChangeNow());
            Assert.StartsWith("CyteTec · This Wall Changer is too old", tray.Text);
            // Empty text makes Serve delete the manifest, so the Gallery can't be reached.
            Harness.Serve("assets/manifest.json", "");
            Harness.Wait(engine.ChangeNow());
            // The tooltip is updated through the UI thread's messages, so this pumps until the
            // text arrives.
            Harness.Pump(() => tray.Text == "CyteTec · Can't reach the Gallery. The desktop stays as it is.");
            // Neither failure touched the desktop.
            Assert.Equal(before, Harness.Desktop());
        });
    }

    [Fact]
    public void Quit_takes_the_icon_away_and_ends_the_program()
    {
        Harness.Reset(settings: new Settings());
        Harness.Tray((app, _) =>
        {
            var ended = false;
            // ThreadExit is raised when the tray app's message loop ends, so the flag records that
            // Quit ended the program.
            app.ThreadExit += (_, _) => ended = true;
            Harness.Call(typeof(TrayApp), app, "BuildMenu");
            // BuildMenu fills the menu, and Quit is clicked as a user would.
            Harness.Field<ContextMenuStrip>(app, "menu").Items.Cast<ToolStripItem>().Single(i => i.Text == "Quit").PerformClick();
            Assert.True(ended);
            Assert.False(Harness.Field<NotifyIcon>(app, "tray").Visible);
        });
    }

    [Fact]
    public async Task Settings_and_state_survive_a_restart()
    {
        var engine = await Harness.Running(LandscapeAndPortrait, new Settings { Tags = ["sea", "night"], Schedule = ScheduleKind.DailyAt });
        // A new Engine reads settings and state back from disk, so each value must match what the
        // first engine saved.
        var again = new Engine();
        Assert.Equal(engine.State.Current, again.State.Current);
        Assert.Equal(engine.State.Bags.Landscape, again.State.Bags.Landscape);
        Assert.Equal(engine.State.LastChange, again.State.LastChange);
        Assert.Equal(["sea", "night"], again.Settings.Tags);
        Assert.Equal(ScheduleKind.DailyAt, again.Settings.Schedule);
    }
}
