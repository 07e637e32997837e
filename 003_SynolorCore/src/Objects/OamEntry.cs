namespace Synolor.Core.Objects;

/// <summary>A placed hardware sprite: screen position, attribute word and size.</summary>
public readonly record struct OamEntry(int X, int Y, ushort Word, bool Large)
{
    /// <summary>9-bit tile number.</summary>
    public int Tile => Word & 0x1FF;

    /// <summary>
    /// Bits 9-11; e.g. Word 0x7234 gives tile 0x34, palette 1, priority 3, FlipX set.
    /// </summary>
    public int Palette => (Word >> 9) & 7;

    public int Priority => (Word >> 12) & 3;

    public bool FlipX => (Word & 0x4000) != 0;

    public bool FlipY => (Word & 0x8000) != 0;
}
