namespace Synolor.Core.Stage;

using Synolor.Core.Objects;

/// <summary>
/// Stage 6's side-view ground plane: a buffer of 64 columns, fed metatile by metatile from the map.
/// </summary>
public sealed class SideViewGround : IGroundTiles
{
    /// <summary>
    /// Column indices wrap to this width through &amp; 0x3f.
    /// </summary>
    public const int Columns = 0x40;
    private readonly Func<int, int, ushort> mapEntry;
    private readonly int mapWidth;
    private readonly int metatileRows;
    private readonly ushort[] _entries;

    public SideViewGround(Func<int, int, ushort> mapEntry, int mapWidthInTiles, int metatileRows = 8)
    {
        this.mapEntry = mapEntry;
        this.mapWidth = mapWidthInTiles;
        this.metatileRows = metatileRows;
        this.Rows = metatileRows * 4;
        this._entries = new ushort[Columns * metatileRows * 4];
    }

    public int Rows { get; }
    public int Fetched { get; private set; }

    /// The cells written, while tracking is on.
    public List<(int X, int Y)>? Changes { get; set; }
    /// <summary>The positions a fetch with a request leaves alone.</summary>
    public short ProtectFrom { get; set; }
    public short ProtectTo { get; set; }
    /// <summary>
    /// Bumps on every entry write.
    /// </summary>
    public int Version { get; private set; }
    public ushort[] Snapshot()
    {
        return (ushort[])this._entries.Clone();
    }
    /// <summary>One row's entry.</summary>
    public ushort EntryAt(int column, int row) =>
        row < 0 || row >= this.Rows ? (ushort)0 : this._entries[(row * Columns) + (column & 0x3f)];

    /// Clears one entry.
    public void Erase(int column, int row) => this.Write(column, row, 0);

    /// Takes over another plane's entries and fetch count.
    public void Continue(SideViewGround previous, int fetched)
    {
        // Copies through EntryAt, so rows beyond previous.Rows become 0. Changes records nothing
        // here, and Version bumps once.
        for (int y = 0; y < this.Rows; y++)
        {
            for (int x = 0; x < Columns; x++)
            {
                this._entries[(y * Columns) + x] = previous.EntryAt(x, y);
            }
        }
        this.Fetched = fetched;
        this.Version++;
    }

    /// One entry's write.
    public void Write(int column, int row, ushort entry)
    {
        // Out-of-range rows are dropped without a Version bump.
        if (row < 0 || row >= this.Rows)
        {
            return;
        }
        this._entries[(row * Columns) + (column & 0x3f)] = entry;
        this.Version++;
        this.Changes?.Add((column & 0x3f, row));
    }

    /// Fetches metatiles until the fetch count reaches the requested one.
    public void CatchUp(int fetched, int request)
    {
        // Fetched wraps at 0x4000, so any target in 0..0x3fff is reached within 16384 fetches. A
        // target outside that range can never match and throws.
        int guard = 0;
        while (this.Fetched != fetched)
        {
            if (guard++ == 0x4000)
            {
                throw new InvalidOperationException($"the fetch count {fetched} is not reachable from {this.Fetched}");
            }
            this.WriteMetatile(request);
            this.Fetched &= 0x3fff;
        }
    }

    /// One metatile fetch.
    private void WriteMetatile(int request)
    {
        int index = this.Fetched++;
        this.Version++;
        // Fetches run down one column of metatiles, then move to the next column.
        int column = index / this.metatileRows;
        int row = index % this.metatileRows;
        // Each metatile column is 4 tiles wide and the ring starts at 48: column 0 lands at 48,
        // column 4 at 0, column 15 at 44.
        int position = ((column & 0xf) * 4) + 48 & 0x3f;
        // For example, row 1 at position 48 gives 512 | 96 = 608.
        short worldPosition = (short)((row << 9) | (position * 2));
        // A protected metatile is still counted in Fetched and still bumps Version.
        if (request != 0 && worldPosition >= this.ProtectFrom && worldPosition < this.ProtectTo)
        {
            return;
        }
        for (int gy = 0; gy < 4; gy++)
        {
            for (int gx = 0; gx < 4; gx++)
            {
                int src = (column * 4) + gx;
                // Source columns past the map width fill with 0. The source column is not wrapped,
                // only the buffer position is.
                ushort cell = src < this.mapWidth ? this.mapEntry(src, (row * 4) + gy) : (ushort)0;
                this._entries[(((row * 4) + gy) * Columns) + position + gx] = cell;
                this.Changes?.Add((position + gx, (row * 4) + gy));
            }
        }
    }
}
