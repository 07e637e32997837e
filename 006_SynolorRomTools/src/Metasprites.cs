namespace Synolor.RomTools;

/// <summary>One sprite tile record: four bytes.</summary>
public readonly record struct SpritePiece(sbyte Dy, sbyte Dx, byte TileLow, byte Attributes)
{
    /// <summary>The tile number; bit 0 of the attribute byte is its high bit.</summary>
    public int Tile => TileLow | ((Attributes & 1) << 8);
    public int Palette => (Attributes >> 1) & 7;
    public int Priority => (Attributes >> 4) & 3;
    public bool FlipX => (Attributes & 0x40) != 0;
    public bool FlipY => (Attributes & 0x80) != 0;
    /// <summary>
    /// This is also the tile's high bit, so fixed-page pieces are tiles 0x100-0x1FF.
    /// </summary>
    public bool OnFixedPage => (Attributes & 1) != 0;
}

/// <summary>One metasprite: its piece list and flag byte.</summary>
public sealed record SpriteDefinition(int Address, int PiecesAddress, int Flag, SpritePiece[] Pieces)
{
    /// <summary>Every piece sits on the fixed tile page.</summary>
    public bool UsesOnlyFixedPage => Pieces.All(p => p.OnFixedPage);
}

/// <summary>Metasprite reader: an entry in bank 1 holds a pieces address, a piece count and a
/// flag byte.</summary>
public static class Metasprites
{
    public const int Bank = 1;

    public static SpriteDefinition Read(SnesRom rom, int address)
    {
        // The entry holds the pieces address word at +0, the count at +2 and the flag at +3. The
        // pieces are read from bank 1 as well.
        var piecesAddress = rom.Word(Bank, address);
        var count = rom.Byte(Bank, address + 2);
        var flag = rom.Byte(Bank, address + 3);
        var pieces = new SpritePiece[count];
        // A count of zero gives no pieces, and UsesOnlyFixedPage is then true.
        for (var i = 0; i < count; i++)
        {
            // Each piece is four bytes: dy, dx, tile low byte, attributes.
            var record = piecesAddress + i * 4;
            pieces[i] = new SpritePiece(
                (sbyte)rom.Byte(Bank, record),
                (sbyte)rom.Byte(Bank, record + 1),
                rom.Byte(Bank, record + 2),
                rom.Byte(Bank, record + 3));
        }

        return new SpriteDefinition(address, piecesAddress, flag, pieces);
    }

    /// <summary>An entry whose address points directly at a single bare piece.</summary>
    public static SpriteDefinition ReadBarePiece(SnesRom rom, int address) => new(
        address,
        address,
        -1,
        [
            new SpritePiece(
                (sbyte)rom.Byte(Bank, address),
                (sbyte)rom.Byte(Bank, address + 1),
                rom.Byte(Bank, address + 2),
                rom.Byte(Bank, address + 3)),
        ]);
}
