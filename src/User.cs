/*
 * Holds the intervals that decide when work is due and the state kept between runs. That state
 * covers what each monitor shows, the bags of wallpapers not yet shown, and when the last change
 * and checks happened. Engine reads and updates State and saves it through Store.
 */
using CyteTec.WallChanger;

namespace CyteTec.WallChanger
{
    /// <summary>
    /// When things are due.
    /// </summary>
    class Schedule
    {
        /// <summary>How often the Gallery is asked whether there is a new one.</summary>
        public static readonly TimeSpan LatestCheck = TimeSpan.FromMinutes(15);

        /// <summary>For Wall Changer itself.</summary>
        public static readonly TimeSpan UpdateCheck = TimeSpan.FromDays(1);

        public static DateTime? NextChange(Settings s, DateTime last)
        {
            if (s.Mode != Mode.Random) return null;
            // For example, a last change at 10:00 with RandomMinutes set to 45 gives 10:45.
            // Outside random mode there is no next change.
            return last + TimeSpan.FromMinutes(s.RandomMinutes);
        }
    }

    sealed class State
    {
        /// <summary>monitor id -> what is there</summary>
        public Dictionary<string, Shown> Current { get; set; } = new();
        public Bags Bags { get; set; } = new();
        public DateTime? LastChange { get; set; }
        public DateTime? LastLatestCheck { get; set; }
        public DateTime? LastUpdateCheck { get; set; }
        public string? NotifiedVersion { get; set; }

        /// <summary>The time of day the wallpapers were last set in.</summary>
        public TimeOfDay? TimeOfDay { get; set; }
    }

    /// <summary>What Windows is showing on one monitor.</summary>
    sealed class Shown
    {
        public Shown() { }
        public Shown(string key, bool portrait, string url, string file, string path)
        {
            Key = key;
            Url = url;
            File = file;
            Path = path;
            Portrait = portrait;
        }

        public string Key { get; set; } = "";
        public string Url { get; set; } = "";

        /// <summary>Relative, as the Gallery lists it - so the manifest can be checked against what is held.</summary>
        public string File { get; set; } = "";

        /// <summary>Where the copy on this PC lives.</summary>
        public string Path { get; set; } = "";

        /// <summary>Whether the monitor was portrait when it was chosen.</summary>
        public bool Portrait { get; set; }
    }

    /// <summary>
    /// Wallpapers still to be shown, one bag per orientation.
    /// The bags live in the state file, so a restart does not repeat itself.
    /// </summary>
    sealed class Bags
    {
        public HashSet<string> Landscape { get; set; } = new();
        public HashSet<string> Portrait { get; set; } = new();

        /// <summary>
        /// Both pick the bag by orientation, Portrait when true and Landscape otherwise. Removing a
        /// key that isn't there does nothing.
        /// </summary>
        public bool Has(bool portrait) => (portrait ? Portrait : Landscape).Count > 0;
        public void Remove(bool portrait, string key) => (portrait ? Portrait : Landscape).Remove(key);
    }
}
