using Synolor.Core.Objects;

namespace Synolor.Core.Stage;

// StageGround — a stage's collision ground. It reads the stage map like StageBackdrop, with one
// streamed map entry per (column, row). Unlike the backdrop, it changes at run time. A demolished
// tile reads as a blank entry. Collision IS the map entries (GroundTileCollides), so a demolished
// tile is no longer solid and is no longer drawn.
public sealed class StageGround : IGroundTiles
{
    private readonly StageScroll _scroll;
    private readonly Func<int, int, ushort> _mapEntry;
    private readonly int _firstRowRead;
    private readonly int _heightInTiles;
    private readonly HashSet<(int Column, int Row)> _erased = new();
    private readonly Dictionary<(int Column, int Row), ushort> _written = new();

    public StageGround(StageScroll scroll, Func<int, int, ushort> mapEntry, int firstRowRead, int heightInTiles)
    {
        _scroll = scroll;
        _mapEntry = mapEntry;
        _firstRowRead = firstRowRead;
        _heightInTiles = heightInTiles;
    }

    // Demolished map-tile cells, and the cells that had a new ground entry written into them.
    public IReadOnlyCollection<(int Column, int Row)> Erased => _erased;
    public IReadOnlyDictionary<(int Column, int Row), ushort> Written => _written;

    // Bumped on every change.
    public int Version { get; private set; }

    // With this set, positions above the first row read have no map row.
    public bool BlankPastTop { get; set; }

    // The map tile entry here: a cell without a map row or a demolished cell reads blank, a
    // written cell reads as written, otherwise the stage map entry.
    public ushort EntryAt(int column, int row)
    {
        int? mapRow = MapTileRow(column, row);
        if (!mapRow.HasValue || _erased.Contains((column, mapRow.Value)))
        {
            return 0;
        }

        return _written.TryGetValue((column, mapRow.Value), out ushort entry) ? entry : _mapEntry(column, mapRow.Value);
    }

    // Erases the 8x8 map tile of a tilemap coordinate pair (4 tilemap tiles per 8x8 tile).
    public void Erase(int column, int row)
    {
        // A cell with no map row is ignored and Version stays unchanged.
        if (MapTileRow(column, row) is not int mapRow)
        {
            return;
        }

        // Clearing any written entry keeps a cell in at most one of the two sets, so EntryAt's
        // order never matters.
        _erased.Add((column, mapRow));
        _written.Remove((column, mapRow));
        ++Version;
    }

    // Overwrites the ground 8x8 at tilemap column `column` and tilemap row `row`.
    public void Write(int column, int row, ushort entry)
    {
        if (MapTileRow(column, row) is not int mapRow)
        {
            return;
        }

        _erased.Remove((column, mapRow));
        _written[(column, mapRow)] = entry;
        ++Version;
    }

    // The map tile's row; null before anything was fetched, past the top when BlankPastTop is set,
    // or outside the map's rows. Rows above the first read wrap back in steps of 16.
    public int? MapTileRow(int column, int row)
    {
        int mapColumn = column >> 2;
        int mapRow = row >> 2;
        // Shift binds looser than subtraction, so this is (Bg1Fetched - 1 - mapColumn) >> 4. For
        // example, Bg1Fetched 40 and mapColumn 3 give 36 >> 4 = 2. A negative result means nothing
        // has been fetched for this column yet.
        int end = _scroll.Bg1Fetched - 1 - mapColumn >> 4;
        if (end < 0)
        {
            return null;
        }

        // This is the largest row at or below end that matches 14 - mapRow modulo 16. For example,
        // end 20 and mapRow 2 give 20 - Mod(8, 16) = 12.
        int mapRowOf = end - Mod(end - (14 - mapRow), 16);
        if (mapRowOf > _firstRowRead && BlankPastTop)
        {
            return null;
        }

        while (mapRowOf > _firstRowRead)
        {
            mapRowOf -= 16;
        }

        if (mapRowOf < 0)
        {
            return null;
        }

        // Each map row spans 4 tilemap rows, and row & 3 picks one of them. For example,
        // firstRowRead 30, mapRowOf 28 and row 6 give 4 * 2 + 2 = 10.
        int tileRow = 4 * (_firstRowRead - mapRowOf) + (row & 3);
        return tileRow < 0 || tileRow >= _heightInTiles ? null : tileRow;
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so -3 % 16 is -3; this returns 13 instead.
    /// </summary>
    private static int Mod(int value, int modulus) => (value % modulus + modulus) % modulus;
}
