/*
 * These rules are tested without the harness or a served Gallery. Each test builds Settings,
 * Wallpaper and Display values in memory and calls the static methods of Schedule, Settings,
 * TimesOfDay, Manifest and Picker directly. Random picks use fixed seeds, so every run draws the
 * same numbers.
 */
namespace CyteTec.WallChanger.Tests;

/// <summary>The rules the jobs rest on: Schedule, Settings, TimesOfDay, Manifest and Picker.</summary>
public class RuleTests
{
    /// <summary>
    /// A time of day from hours and optional minutes, with no seconds.
    /// </summary>
    static TimeSpan T(int h, int m = 0) => new(h, m, 0);

    /// <summary>
    /// A wallpaper whose url and file come from the key, with size 0; date and time default to noon
    /// on one shared day, so tests change only what they compare.
    /// </summary>
    static Wallpaper W(string key, bool portrait = false, string date = "2026-01-01", string time = "12:00", params string[] tags) =>
        new(key, "/" + key, "/" + key + ".png", date, time, portrait, 0, tags);

    /// <summary>
    /// Surrounding spaces are trimmed; 0 and 169 fall outside 1 to 168; a number too large for an
    /// int gives null rather than an error.
    /// </summary>
    [Theory]
    [InlineData(" 12 ", 12)]
    [InlineData("168", 168)]
    [InlineData("0", null)]
    [InlineData("169", null)]
    [InlineData("99999999999", null)]
    public void The_hour_box_takes_a_whole_number_from_1_to_168(string text, int? hours) =>
        Assert.Equal(hours, Schedule.ParseEveryHours(text));

    [Fact]
    public void The_next_change_follows_the_schedule_kind_and_the_soonest_later_daily_time()
    {
        // The last change is at 09:00.
        var last = new DateTime(2026, 5, 1, 9, 0, 0);
        Assert.Equal(last.AddHours(5), Schedule.NextChange(new Settings { EveryHours = 5 }, last));
        Assert.Null(Schedule.NextChange(new Settings { Schedule = ScheduleKind.LoginOnly }, last));
        var daily = new Settings { Schedule = ScheduleKind.DailyAt, DailyTimes = [T(8), T(9), T(18), T(12)] };
        // The daily times are unsorted. 09:00 is not later than the last change, so 12:00 is the
        // soonest later time.
        Assert.Equal(last.Date + T(12), Schedule.NextChange(daily, last));
        daily.DailyTimes = [T(9)];
        // With only 09:00, the next change is 09:00 on the following day.
        Assert.Equal(last.Date.AddDays(1) + T(9), Schedule.NextChange(daily, last));
    }

    [Fact]
    public void Daily_times_are_kept_to_the_minute_once_each_and_an_hour_apart_across_midnight()
    {
        // Seconds are dropped (06:15:10 becomes 06:15, then repeats 06:15). In sorted order, 06:30
        // is too close to 06:15, while 07:20 is 65 minutes after it. 23:45 is 45 minutes before
        // 00:30 across midnight, so it is dropped.
        Assert.Equal([T(0, 30), T(6, 15), T(7, 20)],
            Schedule.Spaced([T(23, 45), T(6, 30), new TimeSpan(6, 15, 10), T(7, 20), T(0, 30), T(6, 15)]));
        // Both values lie outside a single day, so none is kept and the result is the single
        // 08:00.
        Assert.Equal([T(8)], Schedule.Spaced([TimeSpan.FromDays(1), TimeSpan.FromMinutes(-1)]));
        // 00:15 is 45 minutes after 23:30 across midnight, so TooClose returns 23:30.
        Assert.Equal(T(23, 30), Schedule.TooClose([T(12), T(23, 30)], T(0, 15)));
        // 23:00 and 00:00 are exactly an hour apart, which is not too close.
        Assert.Null(Schedule.TooClose([T(23)], T(0)));
    }

    [Fact]
    public void Normalised_folds_in_daily_at_resets_bad_values_and_drops_blank_or_repeated_tags()
    {
        var old = new Settings { DailyAt = T(7, 30), EveryHours = 169, Schedule = (ScheduleKind)9, Tags = ["a", " ", "b", "a", ""] };
        // Normalised returns a new Settings and leaves the old one untouched, as the DailyAt check
        // below shows.
        var s = old.Normalised();
        Assert.Equal([T(7, 30)], s.DailyTimes);
        Assert.Null(s.DailyAt);
        // 169 hours and an undefined schedule kind both fall back to their defaults.
        Assert.Equal((3, ScheduleKind.Every), (s.EveryHours, s.Schedule));
        Assert.Equal(["a", "b"], s.Tags);
        Assert.Equal(T(7, 30), old.DailyAt);
        Assert.Equal(3, new Settings { EveryHours = 0 }.Normalised().EveryHours);
        // Copy gives its own lists, so changing the copy's tags and times leaves the original's
        // counts as they were.
        var copy = s.Copy();
        copy.Tags.Add("c");
        copy.DailyTimes.Clear();
        Assert.Equal((2, 1), (s.Tags.Count, s.DailyTimes.Count));
    }

    /// <summary>
    /// Each part starts on the hour given: early morning at 05:00, midday at 10:00, afternoon at
    /// 14:00, evening at 18:00, and evening runs past midnight to 04:59. A one-digit hour, 24:00
    /// and an empty time have no part.
    /// </summary>
    [Theory]
    [InlineData("04:59", TimeOfDay.Evening)]
    [InlineData("05:00", TimeOfDay.EarlyMorning)]
    [InlineData("09:59", TimeOfDay.EarlyMorning)]
    [InlineData("10:00", TimeOfDay.Midday)]
    [InlineData("14:00", TimeOfDay.Afternoon)]
    [InlineData("18:00", TimeOfDay.Evening)]
    [InlineData("7:30", null)]
    [InlineData("24:00", null)]
    [InlineData("", null)]
    public void A_wallpapers_time_falls_in_its_part_of_the_day(string time, TimeOfDay? part) =>
        Assert.Equal(part, TimesOfDay.Of(W("w", time: time)));

    /// <summary>
    /// A missing schema, the schema written as a string, and schema 2 all throw SchemaException.
    /// </summary>
    [Theory]
    [InlineData("""{"wallpapers":[]}""")]
    [InlineData("""{"schema":"1","wallpapers":[]}""")]
    [InlineData("""{"schema":2,"wallpapers":[]}""")]
    public void A_missing_or_other_schema_fails_the_whole_manifest(string json) =>
        Assert.Throws<SchemaException>(() => Manifest.Parse(json));

    [Fact]
    public void A_malformed_entry_is_dropped_and_the_rest_kept()
    {
        var m = Manifest.Parse("""
            {"schema":1,"wallpapers":[
              {"key":"a","url":"/a","file":"/a.png","date":"2026-01-01","time":"07:00","orient":"portrait","size":5,"tags":["x"]},
              {"url":"/b","file":"/b.png","date":"2026-01-01","time":"07:00","orient":"portrait"},
              {"key":"c","url":"/c","file":"/c.png","date":"2026-01-01","time":"07:00","orient":"landscape","size":"big"},
              {"key":"d","url":"/d","file":"/d.png","date":"2026-01-01","time":"07:00","orient":"square"}]}
            """);
        // b has no key and c has a size that is not a number, so both are dropped. d's unknown
        // orientation is kept as landscape.
        Assert.Equal(["a", "d"], m.Wallpapers.Select(w => w.Key));
        Assert.Equal((true, 5L, "x"), (m.ByKey["a"].Portrait, m.ByKey["a"].Size, m.ByKey["a"].Tags.Single()));
        // A missing size reads as 0 and missing tags as an empty list.
        Assert.Equal((false, 0L, 0), (m.ByKey["d"].Portrait, m.ByKey["d"].Size, m.ByKey["d"].Tags.Count));
    }

    /// <summary>
    /// Two landscape displays with ids "1" and "2"; the third argument sets their order for Latest.
    /// </summary>
    static readonly Display One = new("1", false, 1), Two = new("2", false, 2);

    [Fact]
    public void Random_repeats_nothing_until_the_bag_is_spent_then_starts_over_without_the_shown_one()
    {
        List<Wallpaper> all = [W("a"), W("b"), W("c"), W("p", portrait: true)];
        var bags = new Bags();
        var shown = new Dictionary<string, string?>();
        var seen = new List<string>();
        for (var i = 0; i < 4; i++)
        {
            // Each round uses its own seed and the key now shown, which the pick must never
            // repeat.
            var pick = Picker.Random([One], [One], shown, all, [], bags, new Random(i))["1"].Key;
            Assert.DoesNotContain(pick, shown.Values);
            seen.Add(shown["1"] = pick);
        }
        // The first three picks use a, b and c once each; the portrait p never lands on a
        // landscape display.
        Assert.Equal(["a", "b", "c"], seen.Take(3).OrderBy(k => k));
        // Once the bag is spent it is refilled without the key on show, leaving two of the three
        // landscape keys.
        Assert.Equal(2, bags.Landscape.Count);
    }

    [Fact]
    public void Random_never_puts_one_image_on_two_monitors_and_leaves_a_monitor_out_when_none_is_free()
    {
        List<Wallpaper> all = [W("a"), W("b")];
        for (var i = 0; i < 5; i++)
            Assert.Equal("b", Picker.Random([Two], [One, Two], new Dictionary<string, string?> { ["1"] = "a" }, all, [], new Bags(), new Random(i))["2"].Key);
        var shown = new Dictionary<string, string?> { ["1"] = "a", ["2"] = "b" };
        // Both keys are on show, and One's own a may not repeat, so One is left out of the result.
        Assert.Empty(Picker.Random([One], [One, Two], shown, all, [], new Bags(), new Random()));
    }

    [Fact]
    public void Latest_gives_the_newest_of_each_shape_in_monitor_order_and_nothing_to_monitors_left_over()
    {
        List<Wallpaper> all = [W("old"), W("new", date: "2026-02-01"), W("late", time: "23:00"), W("tall", portrait: true)];
        Display tall = new("3", true, 3), third = new("4", false, 4);
        // Displays are passed out of order; picks follow the third argument. The latest date (new)
        // goes first, then the later time on an equal date (late), then old; the portrait display
        // gets tall.
        var picks = Picker.Latest([third, Two, tall, One], all, []);
        Assert.Equal(["new", "late", "old", "tall"], new[] { "1", "2", "4", "3" }.Select(id => picks[id].Key));
        // Two portrait displays share one portrait wallpaper, so only one gets a pick.
        Assert.Single(Picker.Latest([new("5", true, 5), tall], all, []));
    }

    [Fact]
    public void Tags_and_the_time_of_day_narrow_the_pool_which_falls_back_when_no_time_matches()
    {
        List<Wallpaper> all = [W("noon", tags: "sun"), W("dawn", time: "06:00", tags: "sun"), W("night", time: "22:00", tags: "moon")];
        // A wallpaper with any ticked tag qualifies, and early morning narrows the sun wallpapers
        // to dawn.
        Assert.Equal("dawn", Picker.Latest([One], all, ["sun", "rain"], TimeOfDay.EarlyMorning)["1"].Key);
        // No sun wallpaper is from the evening, so the time filter falls back to all sun
        // wallpapers. noon is newest, since its time beats dawn's on the same date.
        Assert.Equal("noon", Picker.Latest([One], all, ["sun"], TimeOfDay.Evening)["1"].Key);
        // With no tags every wallpaper qualifies, and evening picks night.
        Assert.Equal("night", Picker.Latest([One], all, [], TimeOfDay.Evening)["1"].Key);
    }
}
