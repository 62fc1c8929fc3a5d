/*
 * Sorts an hour, a clock time or a wallpaper's time string into one of four day bands, and names
 * each band for display.
 */
namespace CyteTec.WallChanger;

public enum TimeOfDay
{
    EarlyMorning,
    Midday,
    Afternoon,
    Evening
}

public static class TimesOfDay
{
    // Half-open bands: early morning at 05:00–09:59, midday at 10:00–13:59,
    // afternoon at 14:00–17:59, and evening for the rest.
    public static TimeOfDay Of(int hour) => hour switch
    {
        < 5 => TimeOfDay.Evening,
        < 10 => TimeOfDay.EarlyMorning,
        < 14 => TimeOfDay.Midday,
        < 18 => TimeOfDay.Afternoon,
        _ => TimeOfDay.Evening
    };

    /// <summary>
    /// Uses only the hour, so 04:59 is Evening and 05:00 is EarlyMorning.
    /// </summary>
    public static TimeOfDay Of(DateTime t) => Of(t.Hour);

    // From the wallpaper's own Time field, by its first two digits. Null for anything unparseable.
    public static TimeOfDay? Of(Wallpaper w)
    {
        // For "07:30" the hour 7 gives EarlyMorning; "7:30" fails to parse its first two
        // characters and "-1:00" fails the range check, so both give null.
        if (w.Time.Length < 2 || !int.TryParse(w.Time.AsSpan(0, 2), out var hour) || hour is < 0 or >= 24) return null;
        return Of(hour);
    }

    public static string Name(TimeOfDay t) => t switch
    {
        TimeOfDay.EarlyMorning => "early morning",
        TimeOfDay.Midday => "midday",
        TimeOfDay.Afternoon => "afternoon",
        _ => "evening"
    };
}
