/*
 * Decides what each monitor shows and when, then carries it out. Tick is called over and over: it
 * checks for a newer release once a day, refits when the part of the day has moved, and then
 * either changes at random on the set interval or asks for the newest picture every hour.
 * Every change goes through Apply, which fetches the manifest, lets a chooser map monitor ids to
 * wallpapers, and downloads, sets and records each one in State. State and Settings are saved
 * through Store, and Changed tells listeners to redraw.
 */
using Microsoft.Win32;

namespace CyteTec.WallChanger
{
    /// <summary>What the trays, the icon and the window all talk to.</summary>
    sealed class Engine
    {
        private readonly Gallery gallery = new();
        private readonly Random rng = new();
        /// <summary>
        /// Set while Apply runs, so a second change started during its awaits returns false instead
        /// of working on the same State.
        /// </summary>
        private bool busy;
        /// <summary>
        /// A value under this per-user key makes Windows start the app at login with --login.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "The Wall Changer";

        public Settings Settings { get; private set; } = Store.LoadSettings();
        public State State { get; } = Store.LoadState();
        public Manifest? Manifest => gallery.Last;

        /// <summary>What went wrong last, if anything.</summary>
        public string? Problem { get; private set; }

        /// <summary>
        /// Set by CheckUpdate when the Gallery offers a version above this one, and null otherwise.
        /// </summary>
        public (Version Version, Uri Url)? Update { get; private set; }

        public event Action? Changed;
        public event Action? UpdateFound;

        /// <summary>
        /// Saves the settings chosen in setup, sets the Run key to match and changes the wallpaper
        /// at once.
        /// </summary>
        public async Task FirstRun()
        {
            Store.Save(Settings);
            SyncRunKey();
            await ChangeNow();
        }

        /// <summary>
        /// The Run key is rewritten on every start, so it follows the current settings and path. At
        /// login, latest mode looks for a new picture and random mode changes every monitor if
        /// asked; a normal Tick runs after that.
        /// </summary>
        public async Task Started(bool atLogin)
        {
            SyncRunKey();

            if (atLogin && !Settings.Paused)
            {
                if (Settings.Mode == Mode.Latest)
                {
                    await CheckLatest();
                }
                else if (Settings.ChangesAtLogin)
                {
                    await ChangeRandom(everyMonitor: true);
                }
            }
            await Tick();
        }

        /// <summary>Does what is due: update checks, time of day, changes and new Gallery pictures.</summary>
        public async Task Tick()
        {
            var now = DateTime.Now;

            // Runs when there has never been a check or a day has passed, and it runs even while
            // paused.
            if (State.LastUpdateCheck is not { } lastCheck || now - lastCheck >= Schedule.UpdateCheck)
            {
                await CheckUpdate();
            }

            if (Settings.Paused) return;

            // When the part of the day has moved since the last change, refitting takes the place
            // of this turn's scheduled work.
            if (Settings.MatchTimeOfDay && State.TimeOfDay != TimesOfDay.Of(now))
            {
                await Refit();
                return;
            }

            switch (Settings.Mode)
            {
                case Mode.Random:
                    // With no change recorded yet, the clock starts now instead of changing at
                    // once. For example, with 30 minutes set, the first change comes 30 minutes
                    // later.
                    if (State.LastChange is not { } lastChange) { State.LastChange = now; Store.Save(State); break; }
                    if (Schedule.NextChange(Settings, lastChange) is { } due && now >= due)
                    {
                        await ChangeRandom(everyMonitor: true);
                    }
                    break;
                case Mode.Latest:
                    // Asks at most once an hour. A failed check leaves LastLatestCheck as
                    // it was, so the next Tick tries again.
                    if (State.LastLatestCheck is { } last && now - last < Schedule.LatestCheck) break;
                    await CheckLatest();
                    break;
            }
        }

        public Task ChangeNow() =>
            Settings.Mode switch
            {
                Mode.Latest => CheckLatest(),
                _ => ChangeRandom(everyMonitor: true),
            };

        /// <summary>A monitor was plugged in, rotated or removed. Only the new or rotated ones move -
        /// the others keep whatever they are showing.</summary>
        public async Task DisplaysChanged()
        {
            if (Settings.Paused) return;

            if (Settings.Mode == Mode.Latest)
            {
                await CheckLatest();
                return;
            }

            await Apply((displays, m) =>
            {
                // A monitor counts as moved if nothing is recorded for it or if its orientation
                // differs from when its picture was chosen.
                var moved = displays.Where(d => !State.Current.TryGetValue(d.Id, out var s) || s.Portrait != d.Portrait).ToList();
                return moved.Count != 0 ? PickRandom(moved, displays, m) : new Dictionary<string, Wallpaper>();
            });
        }

        /// <summary>Redoes the monitors whose wallpaper no longer fits the settings or the time of day.</summary>
        private async Task Refit()
        {
            if (Settings.Mode == Mode.Latest)
            {
                await CheckLatest();
                return;
            }

            // Read once, so every monitor is judged against the same part of the day.
            var part = TimeOfDayNow;
            await Apply((displays, m) =>
            {
                // A monitor keeps its picture only if the manifest still lists it, the orientation
                // still matches, it passes the tags and, with time of day on, it belongs to the
                // current part; every other monitor gets a random pick.
                var keep = displays.Where(d =>
                    State.Current.TryGetValue(d.Id, out var shown) && shown.Portrait == d.Portrait
                    && m.ByKey.TryGetValue(shown.Key, out var w) && Picker.Qualifies(w, Settings.Tags)
                    && (part is not { } t || TimesOfDay.Of(w) == t))
                    .ToList();
                var redo = displays.Where(d => !keep.Contains(d)).ToList();
                return redo.Count != 0 ? PickRandom(redo, displays, m) : new Dictionary<string, Wallpaper>();
            });
        }

        public async Task ApplySettings(Settings next)
        {
            // Switching from another mode to random restarts the interval, so the switch itself
            // does not trigger a change at the next Tick.
            var wasRandom = Settings.Mode == Mode.Random;
            Settings = next.Normalised();
            Store.Save(Settings);
            SyncRunKey();

            if (Settings.Mode == Mode.Random && !wasRandom)
            {
                State.LastChange = DateTime.Now;
                Store.Save(State);
            }
            Changed?.Invoke();
            await Refit();
        }

        private TimeOfDay? TimeOfDayNow =>
            Settings.MatchTimeOfDay ? TimesOfDay.Of(DateTime.Now) : null;

        public async Task Refresh()
        {
            try { await gallery.FetchManifest(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Only saves the flag and notifies listeners; the next Tick sees the flag and stops or
        /// resumes changes.
        /// </summary>
        public void SetPaused(bool paused)
        {
            Settings = Settings.Copy();
            Settings.Paused = paused;
            Store.Save(Settings);
            Changed?.Invoke();
        }

        /// <summary>
        /// Records the offered version so CheckUpdate stops raising UpdateFound for it, while a
        /// later version still raises it.
        /// </summary>
        public void DismissUpdate()
        {
            if (Update is { } u)
            {
                State.NotifiedVersion = u.Version.ToString();
                Store.Save(State);
            }
        }

        // --- Work ---

        private async Task ChangeRandom(bool everyMonitor)
        {
            // Only a successful Apply resets the interval; if the Gallery can't be reached, the
            // next Tick tries again.
            if (await Apply((displays, m) =>
                    PickRandom(everyMonitor ? displays : Array.Empty<Display>(), displays, m)))
            {
                State.LastChange = DateTime.Now;
                Store.Save(State);
                // Apply raised Changed before the stamp, so the tooltip is redrawn from it.
                Changed?.Invoke();
            }
        }

        private async Task CheckLatest()
        {
            if (await Apply((displays, m) => Picker.Latest(displays, m.Wallpapers, Settings.Tags, TimeOfDayNow)))
            {
                State.LastLatestCheck = DateTime.Now;
                Store.Save(State);
            }
        }

        /// <summary>A random pick for <paramref name="targets"/>; the other monitors keep what they have.</summary>
        private Dictionary<string, Wallpaper> PickRandom(IReadOnlyList<Display> targets, IReadOnlyList<Display> displays, Manifest m)
        {
            // Passes on, as monitor id to wallpaper key, only the recorded pictures whose monitor
            // is still connected in the same orientation.
            var current = State.Current
                .Where(kv => displays.Any(d => d.Id == kv.Key && d.Portrait == kv.Value.Portrait))
                .ToDictionary(kv => kv.Key, kv => kv.Value.Key);

            // Drops keys the manifest no longer lists from both bags, so Picker is not handed
            // wallpapers the Gallery has removed.
            State.Bags.Landscape.IntersectWith(m.ByKey.Keys);
            State.Bags.Portrait.IntersectWith(m.ByKey.Keys);

            return Picker.Random(targets, displays, current, m.Wallpapers, Settings.Tags,
                State.Bags, rng, TimeOfDayNow);
        }

        /// <summary>Downloads what the chosen ones are missing and points the monitors at it.</summary>
        private async Task<bool> Apply(Func<IReadOnlyList<Display>, Manifest, Dictionary<string, Wallpaper>> choose)
        {
            // Returns false and does nothing while another Apply runs, and callers then leave
            // their timestamps alone.
            if (busy) return false;
            busy = true;
            try
            {
                Manifest manifest;
                try
                {
                    manifest = await gallery.FetchManifest();
                }
                catch (SchemaException)
                {
                    Problem = "This Wall Changer is too old for the Gallery. Download the new one.";
                    return false;
                }
                catch (Exception)
                {
                    Problem = "Can't reach the Gallery. The desktop stays as it is.";
                    return false;
                }

                // With no monitor that has a size there is nothing to set, and State is left
                // untouched.
                var displays = DesktopWallpaper.Displays();
                if (displays.Count == 0) return false;

                Problem = null;
                // The chooser returns only the monitors that should change, keyed by monitor id.
                // An empty result still stamps the time of day and cleans up below.
                foreach (var (id, w) in choose(displays, manifest))
                {
                    var display = displays.First(x => x.Id == id);

                    // Skips a monitor that already shows this picture in the same orientation, as
                    // long as its file still exists; a deleted file is downloaded again.
                    if (State.Current.TryGetValue(id, out var shown)
                        && shown.Key == w.Key
                        && shown.Portrait == display.Portrait
                        && File.Exists(shown.Path))
                    {
                        continue; // already shown there
                    }

                    string path;
                    // A failed download or set affects only that monitor. The loop goes on, and
                    // Problem keeps the last failure.
                    try { path = await gallery.Download(w); }
                    catch (Exception)
                    {
                        Problem = "A download failed. That monitor keeps what it shows.";
                        continue;
                    }
                    try { DesktopWallpaper.Set(id, path); }
                    catch (Exception)
                    {
                        Problem = "Windows refused the new wallpaper.";
                        continue;
                    }
                    // Recorded only after Windows has accepted the file, so State.Current follows
                    // what was actually set.
                    State.Current[id] = new Shown(w.Key, display.Portrait, w.Url, w.File, path);
                }

                // Stamped even if some monitors failed, so Tick does not refit again within the
                // same part of the day.
                State.TimeOfDay = TimesOfDay.Of(DateTime.Now);
                // Monitors that are no longer connected are forgotten. ToList copies the keys
                // first because the dictionary is changed inside the loop.
                foreach (var gone in State.Current.Keys.Where(k => displays.All(d => d.Id != k)).ToList())
                {
                    State.Current.Remove(gone);
                }

                // Runs after the removals, so the files of unplugged monitors are deleted too.
                CleanUp();
                Store.Save(State);
                return true;
            }
            finally
            {
                // Runs on every exit, the early returns included, so the window sees Problem
                // change.
                busy = false;
                Changed?.Invoke();
            }
        }

        /// <summary>Deletes the downloaded files that no monitor shows any more.</summary>
        private void CleanUp()
        {
            if (!Directory.Exists(Store.CurrentDir)) return;

            // Compares full paths without case, as Windows paths ignore case. Leftover .part files
            // are not in this set, so they are removed as well.
            var keep = State.Current.Values.Select(s => Path.GetFullPath(s.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(Store.CurrentDir))
            {
                if (keep.Contains(Path.GetFullPath(file))) continue;
                // A file that is still in use is left for the next cleanup.
                try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        private async Task CheckUpdate()
        {
            // Stamped before asking, so a failed check also waits a day.
            State.LastUpdateCheck = DateTime.Now;
            Store.Save(State);
            try
            {
                Update = await gallery.FetchUpdate();
            }
            catch (Exception)
            {
                return;
            }
            // UpdateFound fires only for a version not yet dismissed. Changed fires either way,
            // except when the fetch threw.
            if (Update is { } u && State.NotifiedVersion != u.Version.ToString())
            {
                UpdateFound?.Invoke();
            }
            Changed?.Invoke();
        }
        
        private void SyncRunKey()
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (Settings.StartWithWindows)
            {
                // The path is quoted in case it has spaces, and --login tells Main that Windows
                // started it.
                key.SetValue(RunValue, $"\"{Environment.ProcessPath}\" --login");
            }
            else
            {
                key.DeleteValue(RunValue, throwOnMissingValue: false);
            }
        }

        /// <summary>
        /// Null when no change is scheduled: while paused, in latest mode, or before the first
        /// interval has started.
        /// </summary>
        public DateTime? NextChange =>
            Settings.Paused || Settings.Mode != Mode.Random || State.LastChange is not { } last
                ? null
                : Schedule.NextChange(Settings, last);
    }
}
