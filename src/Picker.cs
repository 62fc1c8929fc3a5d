/*
 * Chooses which catalogue image goes on which monitor. Pool narrows the catalogue to one shape and
 * to what Qualifies, optionally preferring a time of day. Latest hands the newest of that pool to
 * monitors in number order. Random draws per monitor, using the caller's Bags to avoid repeats
 * across calls and the current assignments to avoid showing one image twice.
 */
namespace CyteTec.WallChanger;

public static partial class Picker
{
    // Carrying any of the chosen tags; with none chosen, every wallpaper does.
    public static bool Qualifies(Wallpaper w, IReadOnlyCollection<string> tags) =>
        tags.Count == 0 || w.Tags.Any(tags.Contains);

    // Same shape and carrying the chosen tags. When a time of day is wanted,
    // only those taken in that light — unless there are none, then the whole
    // pool rather than nothing.
    private static List<Wallpaper> Pool(
        IEnumerable<Wallpaper> all, bool portrait, IReadOnlyCollection<string> tags,
        TimeOfDay? timeOfDay)
    {
        var pool = all.Where(w => w.Portrait == portrait && Qualifies(w, tags)).ToList();
        if (timeOfDay is not { } time) return pool;
        var matching = pool.Where(w => TimesOfDay.Of(w) == time).ToList();
        return matching.Count > 0 ? matching : pool;
    }

    // Latest mode: the newest wallpapers of the right shape, one per
    // monitor of that shape in number order. When a shape has fewer images
    // than monitors, the monitors left over get nothing.
    public static Dictionary<string, Wallpaper> Latest(
        IReadOnlyList<Display> displays, IReadOnlyList<Wallpaper> all,
        IReadOnlyCollection<string> tags, TimeOfDay? timeOfDay = null)
    {
        var result = new Dictionary<string, Wallpaper>();
        foreach (bool portrait in new[] { false, true })
        {
            // Ordinal descending on SortKey puts the latest date first; with equal date and time,
            // the larger key comes first.
            var pool = Pool(all, portrait, tags, timeOfDay)
                .OrderByDescending(w => w.SortKey, StringComparer.Ordinal)
                .ToList();
            var monitors = displays.Where(d => d.Portrait == portrait).OrderBy(d => d.Number).ToList();
            for (var i = 0; i < monitors.Count && i < pool.Count; i++) result[monitors[i].Id] = pool[i];
        }
        return result;
    }

    // Random mode: for each target, draw from its shape's bag. A bag is the
    // whole visible pool with what's been drawn marked off; when nothing's
    // left, the mark is cleared (and whatever else is on screen right now and
    // this monitor's own image are re-marked) so a two-image pool alternates
    // instead of flickering.
    public static Dictionary<string, Wallpaper> Random(
        IReadOnlyList<Display> targets, IReadOnlyList<Display> displays,
        IReadOnlyDictionary<string, string?> current, IReadOnlyList<Wallpaper> all,
        IReadOnlyCollection<string> tags, Bags bags, Random rng,
        TimeOfDay? timeOfDay = null)
    {
        var result = new Dictionary<string, Wallpaper>();
        // Starts as what every monitor shows now and is updated after each pick, so a later target
        // in this call avoids images just given to earlier ones.
        var assigned = displays.ToDictionary(d => d.Id, d => current.GetValueOrDefault(d.Id));
        foreach (var display in targets)
        {
            var shape = Pool(all, display.Portrait, tags, timeOfDay);
            var others = assigned.Where(kv => kv.Key != display.Id && kv.Value is not null)
                .Select(kv => kv.Value!).ToHashSet();
            var mine = assigned.GetValueOrDefault(display.Id);
            var bag = bags.For(display.Portrait);

            List<Wallpaper> eligible() => [.. shape.Where(w =>
                !bag.Contains(w.Key) && !others.Contains(w.Key) && w.Key != mine)];

            // Example with a pool of A and B, this monitor showing A and the bag holding A: only B
            // is eligible and is drawn. On the next call both are marked, so the reset clears
            // them, re-marks B as this monitor's own image, and A is drawn.
            var candidates = eligible();
            if (candidates.Count == 0)
            {
                // The shape's marks are cleared; what the other monitors show
                // and this monitor's own image stay marked and are not drawn.
                bag.ExceptWith(shape.Select(w => w.Key));
                bag.UnionWith(others);
                if (mine is not null) bag.Add(mine);
                candidates = [.. shape.Where(w => !others.Contains(w.Key) && w.Key != mine)];
            }
            // Still empty when every image of the shape is on another monitor or on this one; that
            // monitor is then left out of the result.
            if (candidates.Count == 0) continue;
            var pick = candidates[rng.Next(candidates.Count)];
            bag.Add(pick.Key);
            assigned[display.Id] = pick.Key;
            result[display.Id] = pick;
        }
        return result;
    }
}
