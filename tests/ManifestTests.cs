namespace CyteTec.WallChanger.Tests;

public class ManifestTests
{
    [Fact]
    public void Parse_reads_the_entries_and_refuses_another_schema()
    {
        var m = Manifest.Parse("""{"schema":1,"wallpapers":[{"key":"a","url":"/a","file":"/a.png","date":"2026-01-01","time":"07:00","orient":"portrait","size":5,"tags":["x"]}]}""");
        var w = Assert.Single(m.Wallpapers);
        Assert.Equal(("a", true, 5L, "x"), (w.Key, w.Portrait, w.Size, w.Tags[0]));
        Assert.Throws<SchemaException>(() => Manifest.Parse("""{"schema":2,"wallpapers":[]}"""));
    }
}
