/*
 * Holds the user's rotation choices, each with a default. Copy gives an instance whose Tags and
 * DailyTimes lists are its own. Normalised works on such a copy to bring out-of-range or leftover
 * values back into shape, leaving the original untouched.
 */
using System.Text.Json.Serialization;

namespace CyteTec.WallChanger;

// What rotates and by how much. Every field has a default; normalise before save.
public sealed class Settings
{
    public Mode Mode { get; set; } = Mode.Random;

    public ScheduleKind Schedule { get; set; } = ScheduleKind.Every;

    public int EveryHours { get; set; } = 3;

    // The times a day. For login-only these survive from being picked earlier
    // — the shape remembers itself.
    public List<TimeSpan> DailyTimes { get; set; } =
        CyteTec.WallChanger.Schedule.Spaced([new(8, 0, 0), new(11, 0, 0), new(16, 0, 0), new(19, 0, 0)]);

    // The single daily time from before there were several — read, and
    // folded into DailyTimes on normalise.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TimeSpan? DailyAt { get; set; }

    public bool OnLogin { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;

#pragma warning disable CA1002, CA2227 // the settings form is pure data — no invariants to hide behind an interface
    // Select all when none are — the empty selection means every image.
    public List<string> Tags { get; set; } = [];

    // Prefer images taken at the current time of day when there are any.
    public bool MatchTimeOfDay { get; set; }

    // Keep the wallpaper and forget the clock: no change of any kind, at a
    // scheduled time or at sign-in, until it's switched off again.
    public bool Paused { get; set; }

    // A sign-in brings a change when asked for, and always under the
    // login-only schedule, which changes at no other time.
    [JsonIgnore]
    public bool ChangesAtLogin => OnLogin || Schedule == ScheduleKind.LoginOnly;
#pragma warning restore CA1002, CA2227

    public Settings Copy()
    {
        // MemberwiseClone is shallow, so the two lists are rebuilt below; without that, edits to a
        // copy's tags or times would reach the original.
        var s = (Settings)MemberwiseClone();
        s.Tags = [.. Tags];
        s.DailyTimes = [.. DailyTimes];
        return s;
    }

    public Settings Normalised()
    {
        var s = Copy();
        // Outside Schedule's bounds the default of 3 returns.
        if (s.EveryHours is < CyteTec.WallChanger.Schedule.MinEveryHours or > CyteTec.WallChanger.Schedule.MaxEveryHours) s.EveryHours = 3;
        if (!Enum.IsDefined(s.Schedule)) s.Schedule = ScheduleKind.Every;
        // A set DailyAt replaces the whole list and is then cleared, so it stays null and is not
        // written again.
        if (s.DailyAt is { } old) { s.DailyTimes = [old]; s.DailyAt = null; }
        s.DailyTimes = CyteTec.WallChanger.Schedule.Spaced(s.DailyTimes);
        // Blank tags are removed and duplicates collapse under exact comparison, keeping the order
        // of first occurrences.
        s.Tags = [.. s.Tags.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct()];
        return s;
    }
}
