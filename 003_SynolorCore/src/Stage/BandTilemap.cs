namespace Synolor.Core.Stage;

/// <summary>
/// The side-view band plane's tilemap, the 0x800 video memory words from
/// <see cref="MapWord"/> in their own order: two screens of 32 by 32, the right one from word
/// 0x400. Columns come from the ground, tiles from the routines and whole maps from the script's
/// tile loads; <see cref="Version"/> moves with every change.
/// </summary>
public sealed class BandTilemap
{
    public const int MapWord = 0x3800, Words = 0x800, HudRows = 3;
    private readonly ushort[] _words = new ushort[Words];

    public int Version { get; private set; }

    /// <summary>
    /// The map loads by tile-load argument: the first word and the words. Whoever builds the run
    /// fills it from the stage's "bg2map" loads; an argument not held here loads nothing.
    /// </summary>
    public IReadOnlyDictionary<int, (int First, IReadOnlyList<int> Words)> Maps { get; set; } =
        new Dictionary<int, (int First, IReadOnlyList<int> Words)>();

    public ushort[] Snapshot() => (ushort[])_words.Clone();

    /// <summary>Copies the ground column under the fetch position (one per 8 pixels).</summary>
    public void CopyColumn(int fetchPosition, SideViewGround ground)
    {
        int column = fetchPosition >> 3 & 63;
        for (int row = 0; row < Math.Min(ground.Rows, 32); row++)
            Put((column & 32) << 5 | row << 5 | column & 31, ground.EntryAt(column, row));
    }

    /// <summary>Writes one tile at a video memory word.</summary>
    public void Write(int word, ushort tile) => Put(word - MapWord, tile);

    public void TileLoad(int argument)
    {
        if (!Maps.TryGetValue(argument, out var map)) return;
        for (int i = 0; i < map.Words.Count; i++)
            Put(map.First + i, (ushort)map.Words[i]);
    }

    /// <summary>Clears the top rows of both screens, where the moved HUD goes.</summary>
    public void ClearForHud()
    {
        for (int screen = 0; screen < Words; screen += 0x400)
            Array.Clear(_words, screen, HudRows * 32);
        Version++;
    }

    private void Put(int index, ushort word)
    {
        index &= Words - 1;
        if (_words[index] == word) return;
        _words[index] = word;
        Version++;
    }
}
