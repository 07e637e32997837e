namespace Synolor.Core.Stage;

/// <summary>
/// A BG tilemap as video memory holds it, for the flooded stage's BG1 and stage 6's two planes:
/// 64 by 64 entries, row by row. Each step copies what the ground streamed, then the picture
/// words the routines wrote.
/// </summary>
public sealed class Bg1VideoMemory
{
    public const int Width = 64, Entries = Width * Width;
    private readonly ushort[] _entries = new ushort[Entries];

    /// <summary>Copies the ground's changed cells and empties its change list.</summary>
    public void Copy(SideViewGround? ground)
    {
        if (ground?.Changes is not { } changes) return;
        foreach (var (x, y) in changes)
            if (y < Width) _entries[y * Width + x] = ground.EntryAt(x, y);
        changes.Clear();
    }

    /// <summary>
    /// Writes one entry at a video memory word: bits 0-4 the column, 5-9 the row, bit 10 the right
    /// screen and bit 11 the lower one; higher bits are dropped.
    /// </summary>
    public void Write(int word, ushort piece)
    {
        int x = (word & 31) | (word >> 5 & 32), y = (word >> 5 & 31) | (word >> 6 & 32);
        _entries[y * Width + x] = piece;
    }

    /// <summary>A copy of the 4,096 entries.</summary>
    public ushort[] Snapshot() => (ushort[])_entries.Clone();
}
