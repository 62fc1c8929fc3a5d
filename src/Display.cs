/*
 * Display holds a monitor's id, shape and number; Bags keeps one set of drawn image keys per
 * shape, selected by For.
 */
namespace CyteTec.WallChanger;

public sealed record Display(string Id, bool Portrait, int Number);

// One pool per shape — a portrait image on a landscape monitor would
// crop badly.
public sealed class Bags
{
    public HashSet<string> For(bool portrait) => portrait ? Portrait : Landscape;
    public HashSet<string> Landscape { get; set; } = new();
    public HashSet<string> Portrait { get; set; } = new();
}
