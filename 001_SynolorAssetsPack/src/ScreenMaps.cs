namespace Synolor.Assets.Pack;

/// <summary>
/// Draws a pack's screens into their maps: every run of text to
/// where the layout says it goes (the pieces laid end to end), and
/// the entries given directly.
/// </summary>
public static class ScreenMaps
{
    /// <summary>The drawn maps, one per layer, by name.</summary>
    public static Dictionary<string, int[]> Build(Pack pack, ScreenFile screen)
    {
        // Copies each layer's entries, so drawing leaves the screen's own entries unchanged.
        var maps = screen.Layers.ToDictionary(l => l.Name, l => l.Entries.ToArray());
        var texts = pack.Texts() ?? throw new InvalidDataException("texts.json is missing");
        foreach (var use in screen.Texts)
            foreach (var run in texts.Records[use.Text])
                for (var i = 0; i < run.Entries.Count; i++)
                    Put(screen, maps, run.Word + i,
                        run.Entries[i] >= 0x10000 ? run.Entries[i] & 0xFFFF
                                                   : run.Entries[i] | use.Base);
        // Direct entries go in after the texts, so they overwrite a text at the same word.
        foreach (var entry in screen.Entries) Put(screen, maps, entry.Word, entry.Value);
        return maps;
    }

    public static void Put(ScreenFile screen, Dictionary<string, int[]> maps, int word, int value)
    {
        // Where layers overlap, the word goes to the first layer listed that covers it.
        var layer = screen.Layers.FirstOrDefault(l
                        => word >= l.MapWord && word < l.MapWord + l.Columns * l.Rows)
                    ?? throw new InvalidDataException(
                        screen.Name + ": VRAM word $" + word.ToString("X4") + " is in no layer's map");
        maps[layer.Name][word - layer.MapWord] = value;
    }
}
