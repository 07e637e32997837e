/*
 * Turns the map words left in WRAM bank 7E into a grid of metatile cells for each background
 * layer, and expands any cell into its 4 by 4 block of tile entries. Each StageN method picks a
 * byte layout and addresses for its two layers, and the private helpers read the words into rows
 * of MapCell. A StageLayer keeps a reference to the same WRAM array and resolves cells on demand.
 * EntryAt calls Expand, which reads the cell's 32-byte metatile from the table at TableStart and
 * applies the cell's mirror and flip.
 */
namespace Synolor.RomTools;

/// <summary>
/// A two-byte metatile entry.
/// </summary>
public readonly record struct TileEntry(ushort Value)
{
    /// <summary>
    /// Bits 0-9 hold the tile number, 10-12 the palette, 13 the priority, 14 the horizontal flip
    /// and 15 the vertical flip, as in a SNES background map entry.
    /// </summary>
    public int Tile => Value & 0x3FF;

    public int Palette => (Value >> 10) & 7;

    public bool Priority => (Value & 0x2000) != 0;

    public bool FlipX => (Value & 0x4000) != 0;

    public bool FlipY => (Value & 0x8000) != 0;
}

/// <summary>
/// A 16-bit word in a background map.
/// </summary>
public readonly record struct MapCell(ushort Word)
{
    /// <summary>
    /// Eleven bits, so metatiles 0 to 2047; here bit 15 mirrors and bit 14 flips, the reverse of
    /// TileEntry's flip bits, and Expand maps one onto the other.
    /// </summary>
    public int Metatile => Word & 0x7FF;

    public bool MirrorX => (Word & 0x8000) != 0;

    public bool FlipY => (Word & 0x4000) != 0;
}

/// <summary>
/// Holds a layer's cell grid plus the WRAM array and table address needed to expand any cell on
/// demand.
/// </summary>
public sealed class StageLayer
{
    public required string Name { get; init; }

    public required int WidthInMetatiles { get; init; }

    public required int TableStart { get; init; }

    /// <summary>Rows of cells, top to bottom, left to right.</summary>
    public required MapCell[][] Rows { get; init; }

    /// <summary>
    /// Must span 64 KiB, since metatile reads wrap their addresses with &amp; 0xFFFF.
    /// </summary>
    public required byte[] Wram { get; init; }

    public int RowCount => Rows.Length;

    /// <summary>The 16 raw entries of metatile `number`, before any flip.</summary>
    public TileEntry[] RawMetatile(int number)
    {
        var result = new TileEntry[16];
        // 32 bytes per metatile: with TableStart 0xB000, metatile 5 starts at 0xB0A0, and metatile
        // 0x7FF wraps to 0xAFE0.
        int start = (number * 32 + TableStart) & 0xFFFF;
        for (int i = 0; i < 16; i++)
        {
            int at = (start + i * 2) & 0xFFFF;
            result[i] = new TileEntry((ushort)(Wram[at] | Wram[(at + 1) & 0xFFFF] << 8));
        }
        return result;
    }

    /// <summary>
    /// Expand a cell row-major: positions 0-3 are the first 8-pixel row, left to right. A
    /// mirrored cell reverses each 4-group and toggles bit 14 on its entries; a flipped cell
    /// reverses the groups and toggles bit 15.
    /// </summary>
    public TileEntry[] Expand(MapCell cell)
    {
        var raw = RawMetatile(cell.Metatile);
        var result = new TileEntry[16];
        // A mirror toggles bit 14 (horizontal flip) and a flip toggles bit 15 (vertical flip) on
        // every entry, so a tile already flipped in the table comes out unflipped.
        ushort flips = (ushort)(((cell.FlipY ? 0x8000 : 0)) | ((cell.MirrorX ? 0x4000 : 0)));
        for (int tileRow = 0; tileRow < 4; tileRow++)
        {
            for (int tileColumn = 0; tileColumn < 4; tileColumn++)
            {
                // For example, a mirrored cell's column 0 takes raw column 3, so position 4 (row
                // 1, column 0) reads raw entry 7.
                int sourceRow = cell.FlipY ? 3 - tileRow : tileRow;
                int sourceColumn = cell.MirrorX ? 3 - tileColumn : tileColumn;
                result[tileRow * 4 + tileColumn] = new TileEntry(
                    (ushort)(raw[sourceRow * 4 + sourceColumn].Value ^ flips));
            }
        }
        return result;
    }

    /// <summary>`x` is in background tiles: `x / 4` selects the metatile column.</summary>
    public TileEntry EntryAt(int x, int y) =>
        Expand(Rows[y / 4][x / 4])[(y % 4) * 4 + x % 4];
}

public static class StageMaps
{
    /// <summary>
    /// bg1 uses the TopView layout from 0x7000 for 304 rows; bg2 follows at 0x9600 as 408 linear
    /// rows of 8 cells, ending at 0xAF80, where bg1's metatile table begins.
    /// </summary>
    public static (StageLayer Bg1, StageLayer Bg2) Stage1(byte[] wram7E)
    {
        var bg1Rows = new MapCell[304][];
        for (int row = 0; row < 304; row++)
        {
            bg1Rows[row] = new MapCell[16];
            // Row 9 gives 0x7110 for the right half and 0x7190 for the left; the last row, 303,
            // ends at 0x95FF, just before bg2.
            int source = 0x7000 + (row / 8) * 0x100 + (row % 8) * 16;
            for (int i = 0; i < 8; i++)
            {
                bg1Rows[row][i] = new MapCell(Word(wram7E, source + 0x80 + i * 2));
                bg1Rows[row][8 + i] = new MapCell(Word(wram7E, source + i * 2));
            }
        }
        var bg2Rows = new MapCell[408][];
        for (int index = 0; index < 408; index++)
        {
            bg2Rows[index] = new MapCell[8];
            for (int i = 0; i < 8; i++)
            {
                bg2Rows[index][i] = new MapCell(Word(wram7E, 0x9600 + index * 16 + i * 2));
            }
        }

        return (
            new StageLayer { Name = "bg1", WidthInMetatiles = 16, TableStart = 0xAF80, Rows = bg1Rows, Wram = wram7E },
            new StageLayer { Name = "bg2", WidthInMetatiles = 8, TableStart = 0xDF80, Rows = bg2Rows, Wram = wram7E });
    }

    /// <summary>
    /// Eight-row pages are 0x80 bytes, so bg1's 31 pages end at 0x8F80, where bg2 starts.
    /// </summary>
    public static (StageLayer Bg1, StageLayer Bg2) Stage2(byte[] wram7E) =>
        (SideView("bg1", wram7E, 0x8000, pages: 31, tableStart: 0xB000),
         SideView("bg2", wram7E, 0x8F80, pages: 14, tableStart: 0xC6E0));

    /// <summary>
    /// Both layers share the table at 0xB700, where bg2's map ends; bg1 has 280 rows and bg2 has
    /// 160.
    /// </summary>
    public static (StageLayer Bg1, StageLayer Bg2) Stage3(byte[] wram7E) =>
        (TopView("bg1", wram7E, start: 0x8000, end: 0xA300, tableStart: 0xB700),
         TopView("bg2", wram7E, start: 0xA300, end: 0xB700, tableStart: 0xB700));

    /// <summary>
    /// Sixteen-row pages are 0x100 bytes, so bg1's 31 pages end at 0x9F00, where bg2 starts.
    /// </summary>
    public static (StageLayer Bg1, StageLayer Bg2) Stage4(byte[] wram7E) =>
        (SideView("bg1", wram7E, 0x8000, pages: 31, tableStart: 0xB000, height: 16),
         SideView("bg2", wram7E, 0x9F00, pages: 5, tableStart: 0xB000, height: 16));

    public static (StageLayer Bg1, StageLayer Bg2) Stage5(byte[] wram7E) =>
        (Linear("bg1", wram7E, start: 0x8000, end: 0x9400, tableStart: 0xB000),
         Linear("bg2", wram7E, start: 0x9400, end: 0xA800, tableStart: 0xB000));

    public static (StageLayer Bg1, StageLayer Bg2) Stage6(byte[] wram7E) =>
        (SideView("bg1", wram7E, 0x8000, pages: 12, tableStart: 0xB000, height: 16),
         SideView("bg2", wram7E, 0x8F80, pages: 12, tableStart: 0xB000, height: 16));

    /// <summary>
    /// bg1's window starts at page 15 (0x8780), and its 27 pages end at 0x9500, which is also where
    /// bg2's window (page 15 from 0x8D80) starts.
    /// </summary>
    public static (StageLayer Bg1, StageLayer Bg2) Stage6Base(byte[] wram7E) =>
        (SideViewFrom("base-bg1", wram7E, 0x8000, firstPage: 15, pages: 27, tableStart: 0xB000, height: 8),
         SideViewFrom("base-bg2", wram7E, 0x8D80, firstPage: 15, pages: 3, tableStart: 0xB000, height: 8));

    // --- shared helpers ---------------------------------------------------

    /// <summary><see cref="SideView"/> windowed to the pages from <paramref name="firstPage"/> on.</summary>
    private static StageLayer SideViewFrom(string name, byte[] wram7E, int map,
        int firstPage, int pages, int tableStart, int height)
    {
        // Same addressing as SideView, but column i reads page firstPage + i / 8.
        var rows = new MapCell[height][];
        for (int row = 0; row < height; row++)
        {
            rows[row] = new MapCell[pages * 8];
            for (int i = 0; i < pages * 8; i++)
            {
                rows[row][i] = new MapCell(Word(wram7E,
                    map + (firstPage + i / 8) * height * 16 + row * 16 + (i % 8) * 2));
            }
        }
        return new StageLayer { Name = name, WidthInMetatiles = pages * 8, TableStart = tableStart, Rows = rows, Wram = wram7E };
    }

    private static StageLayer Linear(string name, byte[] wram7E, int start, int end, int tableStart)
    {
        // 16 bytes per row; a trailing partial row is dropped by the division.
        var rows = new MapCell[(end - start) / 16][];
        for (int row = 0; row < rows.Length; row++)
        {
            rows[row] = new MapCell[8];
            for (int i = 0; i < 8; i++)
            {
                rows[row][i] = new MapCell(Word(wram7E, start + row * 16 + i * 2));
            }
        }
        return new StageLayer { Name = name, WidthInMetatiles = 8, TableStart = tableStart, Rows = rows, Wram = wram7E };
    }

    /// <summary>
    /// The 16-wide layout with two halves: `start + index / 8 * $100 + (index % 8) * 16` is
    /// the row's right half, and the left half follows it at `+ $80`.
    /// </summary>
    private static StageLayer TopView(string name, byte[] wram7E, int start, int end, int tableStart)
    {
        // 32 bytes per row, eight rows to each 0x100 page; for index 9 the right half is at start
        // + 0x110 and the left half at start + 0x190.
        var rows = new MapCell[(end - start) / 32][];
        for (int index = 0; index < rows.Length; index++)
        {
            rows[index] = new MapCell[16];
            int source = start + (index / 8) * 0x100 + (index % 8) * 16;
            for (int i = 0; i < 8; i++)
            {
                rows[index][i] = new MapCell(Word(wram7E, source + 0x80 + i * 2));
                rows[index][8 + i] = new MapCell(Word(wram7E, source + i * 2));
            }
        }
        return new StageLayer { Name = name, WidthInMetatiles = 16, TableStart = tableStart, Rows = rows, Wram = wram7E };
    }

    /// <summary>
    /// The common layout: `map + column / 8 * height * 16 + row * 16 + (column % 8) * 2`.
    /// </summary>
    private static StageLayer SideView(string name, byte[] wram7E, int map, int pages, int tableStart, int height = 8)
    {
        // Pages are blocks of eight columns by height rows; with height 8, column 10, row 3 reads
        // map + 0x80 + 0x30 + 4.
        var rows = new MapCell[height][];
        for (int row = 0; row < height; row++)
        {
            rows[row] = new MapCell[pages * 8];
            for (int column = 0; column < pages * 8; column++)
            {
                rows[row][column] = new MapCell(Word(wram7E,
                    map + column / 8 * height * 16 + row * 16 + (column % 8) * 2));
            }
        }
        return new StageLayer { Name = name, WidthInMetatiles = pages * 8, TableStart = tableStart, Rows = rows, Wram = wram7E };
    }

    /// <summary>
    /// Little-endian word from a and a + 1, with no wrap.
    /// </summary>
    private static ushort Word(byte[] b, int a) => (ushort)(b[a] | b[a + 1] << 8);
}
