/*
 * Persists two JSON documents: user settings under the roaming application-data folder and hidden
 * run state under the local one, both written indented with enums as their names. Loading gives a
 * fresh object whenever a file is missing, malformed or unreadable, so callers never get null, and
 * settings also pass through Normalised. Saving always writes a temporary file and then moves it
 * over the real one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteTec.WallChanger;

// What is on each monitor right now.
public sealed record Shown(string Key, bool Portrait, string Url, string File, string Path);

// Everything the app has to remember between runs that the user never sees.
public sealed class State
{
    // What is showing on each monitor, by display id.
    public Dictionary<string, Shown> Current { get; set; } = [];

    // Per-slot rotation bags.
    public Bags Bags { get; set; } = new();

    public DateTime? LastChange { get; set; }

    // When the latest wallpaper in the feed was last checked.
    public DateTime? LastLatestCheck { get; set; }

    public DateTime? LastUpdateCheck { get; set; }

    // Which time-of-day band was last shown, so we can tell a genuine transition
    // from repeated ticks of the same one.
    public TimeOfDay? TimeOfDay { get; set; }

    // The version we have told the user is out, so the same release is not announced twice.
    public string? NotifiedVersion { get; set; }
}

public static class Store
{
    public static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyteTec");

    public static readonly string LocalDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyteTec");

    // Where the wallpapers currently shown are kept.
    public static readonly string CurrentDir = Path.Combine(LocalDir, "current");

    private static readonly string SettingsFile = Path.Combine(SettingsDir, "settings.json");
    private static readonly string StateFile = Path.Combine(LocalDir, "state.json");

    /// <summary>
    /// Enums are written by name, so an unknown name in a file fails deserialisation and the whole
    /// document falls back to defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    // First-run detection is this file's existence, not the Tags: an empty
    // Tags list from a user who ticked none must not read as "first run".
    public static bool HasSettings => File.Exists(SettingsFile);

    public static Settings LoadSettings() => (Load<Settings>(SettingsFile) ?? new Settings()).Normalised();

    public static void Save(Settings s) => Save(SettingsFile, s);

    /// <summary>
    /// Unlike settings, state is used exactly as read; a lost or unreadable file restarts with no
    /// record of what is shown or when it last changed.
    /// </summary>
    public static State LoadState() => Load<State>(StateFile) ?? new State();

    public static void Save(State s) => Save(StateFile, s);

    private static T? Load<T>(string path) where T : class
    {
        // A file holding the JSON literal null also deserialises to null and so yields defaults;
        // exceptions outside the three filtered types still reach the caller.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null; }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException) { return null; }
    }

    // Write to a temporary file and move it over, so nothing ever reads a half-written one.
    private static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
        // If writing fails part-way, only the .tmp file is affected, and the next save overwrites
        // it.
        File.Move(tmp, path, overwrite: true);
    }
}
