/*
 * Models the image catalogue. Parse reads a JSON document whose schema number must equal Schema,
 * builds one Wallpaper per usable entry, and wraps them in a Manifest. ByKey builds a key lookup
 * on first use and caches it. TagCounts tallies tags across all entries.
 */
namespace CyteTec.WallChanger;

public sealed record Wallpaper(
    string Key, string Url, string File,
    string Date, string Time, bool Portrait, long Size,
    IReadOnlyList<string> Tags)
{
    // Lexicographic on date, then time, then the key.
    public string SortKey => $"{Date} {Time} {Key}";
}

// The manifest's schema is missing or not the one this build reads.
public sealed class SchemaException(int? schema)
    : Exception($"The manifest's schema is {schema?.ToString() ?? "missing"}; this build reads {Manifest.Schema}.");

public sealed class Manifest
{
    public const int Schema = 1;

    public required IReadOnlyList<Wallpaper> Wallpapers { get; init; }

    private Dictionary<string, Wallpaper>? byKey;
    public IReadOnlyDictionary<string, Wallpaper> ByKey =>
        byKey ??= Wallpapers.ToDictionary(w => w.Key);

    // Every tag in it, counted, in ordinal order of the tag.
    public IReadOnlyList<(string Tag, int Count)> TagCounts() =>
        [.. Wallpapers.SelectMany(w => w.Tags).GroupBy(t => t)
            .Select(g => (Tag: g.Key, Count: g.Count()))
            .OrderBy(t => t.Tag, StringComparer.Ordinal)];

    public static Manifest Parse(string json)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        var schema = root.TryGetProperty("schema", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number
            ? s.GetInt32() : (int?)null;
        // A missing, non-numeric or different schema value fails the whole parse with
        // SchemaException, before any entry is read.
        if (schema != Schema) throw new SchemaException(schema);
        var list = new List<Wallpaper>();
        foreach (var w in root.GetProperty("wallpapers").EnumerateArray())
        {
            // One malformed entry is not worth losing the catalogue over.
            try
            {
                // A missing required property throws KeyNotFoundException and a wrong value kind
                // throws InvalidOperationException; either drops only this entry. Any orient other
                // than "portrait" counts as landscape, and an absent size or tags list becomes 0
                // or empty.
                list.Add(new Wallpaper(
                    w.GetProperty("key").GetString()!,
                    w.GetProperty("url").GetString()!,
                    w.GetProperty("file").GetString()!,
                    w.GetProperty("date").GetString()!,
                    w.GetProperty("time").GetString()!,
                    w.GetProperty("orient").GetString() == "portrait",
                    w.TryGetProperty("size", out var size) ? size.GetInt64() : 0,
                    w.TryGetProperty("tags", out var tags)
                        ? tags.EnumerateArray().Select(x => x.GetString()!).ToList()
                        : []));
            }
            catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException) { }
        }
        return new Manifest { Wallpapers = list };
    }
}
