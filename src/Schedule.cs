/*
 * Holds the timing rules. It parses the hour interval and computes the next due change from
 * Settings. It also cleans daily times so that no two lie within MinGap, measured around midnight
 * by TooClose.
 */
namespace CyteTec.WallChanger;

public static class Schedule
{
    public const int MinEveryHours = 1;
    public const int MaxEveryHours = 168;

    // The box's whole grammar: a whole number of hours, minimum one — so the
    // interval can't turn the changer into a strobe. Trimmed text inside the
    // bounds; anything else — numbers too big to fit, letters — gives null.
    public static int? ParseEveryHours(string text) =>
        int.TryParse(text.Trim(), out var n) && n is >= MinEveryHours and <= MaxEveryHours ? n : null;

    // When the next change is due. null means never — login-only schedules
    // aren't timed. For daily times, the soonest of them after the last change.
    public static DateTime? NextChange(Settings s, DateTime lastChange) => s.Schedule switch
    {
        ScheduleKind.LoginOnly => null,
        ScheduleKind.DailyAt => s.DailyTimes.Select(t => NextDaily(lastChange, t)).DefaultIfEmpty(DateTime.MaxValue).Min(),
        _ => lastChange.AddHours(s.EveryHours),
    };

    // The next occurrence of a wall-clock time, today if it hasn't passed yet.
    public static DateTime NextDaily(DateTime after, TimeSpan at)
    {
        var today = after.Date + at;
        // The comparison is strict. With after at 09:00, both 08:00 and 09:00 roll to tomorrow,
        // while 10:00 stays today.
        return today > after ? today : today.AddDays(1);
    }

    // Daily times cleaned up: inside a day, to the minute, once each, in order,
    // and none within MinGap of one already kept. Never empty — 08:00 if
    // nothing is left.
    public static List<TimeSpan> Spaced(IEnumerable<TimeSpan> times)
    {
        var kept = new List<TimeSpan>();
        // Times are truncated to the minute before duplicates are removed. They are then sorted,
        // so the earliest of a close group is kept: 06:15, 06:30, 07:20 keeps 06:15 and 07:20.
        foreach (var t in times.Where(t => t >= TimeSpan.Zero && t < TimeSpan.FromDays(1))
            .Select(t => new TimeSpan(t.Hours, t.Minutes, 0)).Distinct().Order())
        {
            // Each time is checked only against those already kept, wrap included: with 00:30
            // kept, a later 23:45 is dropped.
            if (TooClose(kept, t) is null) kept.Add(t);
        }
        return kept.Count > 0 ? kept : [new TimeSpan(8, 0, 0)];
    }

    // The bare minimum an applied time is kept from the others: two duplicates
    // are obviously worthless, but near-duplicates (06:30 past 06:15) rotate
    // the image twice inside half an hour.
    public static readonly TimeSpan MinGap = TimeSpan.FromHours(1);

    // How often Latest mode looks again for newer images.
    public static readonly TimeSpan LatestCheck = TimeSpan.FromHours(1);

    // How often the Gallery is asked for a newer version of the app.
    public static readonly TimeSpan UpdateCheck = TimeSpan.FromDays(1);

    // A new time's first neighbour inside MinGap (across midnight too), null
    // if it clears them all.
    public static TimeSpan? TooClose(IEnumerable<TimeSpan> times, TimeSpan t)
    {
        foreach (var x in times)
        {
            var d = (t - x).Duration();
            // Takes the shorter way round the clock: 23:30 and 00:15 differ by 23:15 directly but
            // by 00:45 across midnight, which is inside MinGap.
            if (TimeSpan.FromDays(1) - d < d) d = TimeSpan.FromDays(1) - d;
            if (d < MinGap) return x;
        }
        return null;
    }
}
