namespace Synolor.Assets.Pack;

/// <summary>
/// A stage in the form the game draws it: a cell per 32x32 metatile, each
/// one a metatile number and how it is flipped, and the sixteen 8x8-tile
/// entries each metatile number names.
///
/// Built from the asset pack's map and metatile tables, so the drawing
/// code needs nothing from the pack but this.
/// </summary>
public sealed class StageGrid
{
    /// <summary>A map word: bits 31 and 30 flip a cell.</summary>
    public const long FlipHorizontal = 0x80000000;
    public const long FlipVertical = 0x40000000;

    private readonly long[] _cells;
    private readonly Dictionary<int, int[]> _metatiles;

    public int WidthInMetatiles { get; }
    public int RowCount { get; }
    public int WidthInTiles => WidthInMetatiles * 4;
    public int HeightInTiles => RowCount * 4;

    private StageGrid(int width, int rows, long[] cells, Dictionary<int, int[]> metatiles)
    {
        WidthInMetatiles = width;
        RowCount = rows;
        _cells = cells;
        _metatiles = metatiles;
    }

    /// <summary>
    /// Build the grid from the editor's map (layer data is the number plus
    /// one in the low 28 bits, the two flip bits above) and the metatile
    /// tables. A cell's number is -1 for an empty cell.
    /// </summary>
    public static StageGrid From(TiledMap map, MetatileFile metatiles)
    {
        // Single throws unless the map has exactly one layer.
        var layer = map.Layers.Single();

        // With this check, any column and row inside the map index inside _cells.
        if (layer.Data.Count != map.Width * map.Height)
        {
            throw new InvalidDataException("Tiled layer size does not match the map.");
        }

        return new StageGrid(
            map.Width,
            map.Height,
            layer.Data.ToArray(),
            metatiles.Metatiles.ToDictionary(m => m.Number, m => m.Entries));
    }

    /// <summary>
    /// The cell at column, row in metatiles; the number is -1 for an empty
    /// cell.
    /// </summary>
    public (int Number, bool FlippedHorizontally, bool FlippedVertically) Cell(int column, int row)
    {
        var word = _cells[row * WidthInMetatiles + column];
        // For example, 0x80000006 gives number 5, flipped horizontally, and a word of 0 gives -1.
        // Bits 28 and 29 are dropped.
        return ((int)(word & 0x0fffffff) - 1,
            (word & FlipHorizontal) != 0,
            (word & FlipVertical) != 0);
    }

    /// <summary>
    /// From does not check cell numbers against the tables, so a drawer can check here before
    /// MetatileEntry or EntryAt.
    /// </summary>
    public bool HasMetatile(int number) => _metatiles.ContainsKey(number);

    /// <summary>
    /// The entry one 8x8 tile of a metatile draws, from the sixteen the file
    /// names (four at a time, top row first). x and y are in tiles (0 to 3),
    /// before the metatile's flips.
    /// </summary>
    public int MetatileEntry(int number, int x, int y) =>
        _metatiles[number][(y & 3) * 4 + (x & 3)];

    /// <summary>
    /// The entry drawn at (x, y) in the stage's tiles (divide by 4 for
    /// metatiles), with the cell's flips applied to the position and
    /// combined with the entry's own flip bits.
    /// </summary>
    public int EntryAt(int x, int y)
    {
        // x and y must be non-negative. Empty cells are not skipped here, so callers test Cell
        // first.
        var (number, flipH, flipV) = Cell(x / 4, y / 4);
        var row = y % 4;
        var column = x % 4;

        // The cell's flips mirror the position inside the metatile, so row 1 becomes row 2. The
        // entry's own flip bits are then toggled by XOR, so 0x4012 in a horizontally flipped cell
        // gives 0x0012.
        if (flipV)
        {
            row = 3 - row;
        }

        if (flipH)
        {
            column = 3 - column;
        }

        // Bits 14 and 15 of the entry are the tile's own flips, which the
        // metatile's flips add to rather than replace.
        return _metatiles[number][row * 4 + column]
            ^ (flipH ? 0x4000 : 0)
            ^ (flipV ? 0x8000 : 0);
    }
}
