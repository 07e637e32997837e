namespace Synolor.RomTools;

/// <summary>
/// Ground graphics load table: each entry holds a 24-bit LZ source and a
/// 24-bit work RAM destination.
/// </summary>
public static class GroundLoads
{
    public const int Table = 0x04AD59, EntryBytes = 6, Command = 10;
    public const int GroundTable = 0x7EFC00, GroundTiles = 1024;

    public static GroundLoadEntry Read(SnesRom rom, int argument)
    {
        // Entry n starts at $AD59 + 6n in bank 4, so entry 2 is at $AD65: three-byte little-endian
        // source, then three-byte destination.
        int pointer = (Table & 0xFFFF) + EntryBytes * argument;
        // Has to match the bank byte of Table.
        const int bank = 4;
        int Long(int address) =>
            rom.Byte(bank, address) | rom.Byte(bank, address + 1) << 8 |
            rom.Byte(bank, address + 2) << 16;
        return new GroundLoadEntry(argument, Long(pointer), Long(pointer + 3));
    }

    /// <summary>First tile loaded by a ground-table entry.</summary>
    public static int? FirstTile(GroundLoadEntry entry) =>
        entry.Destination is >= GroundTable and < GroundTable + GroundTiles
            ? entry.Destination - GroundTable : null;

    public static byte[] Data(SnesRom rom, GroundLoadEntry entry, int firstTile)
    {
        byte[] data = Lz.Decompress(rom, entry.Source >> 16,
            entry.Source & 0xFFFF).Data;
        // Keeps firstTile plus length within the 1024 ground tiles, so from tile 1000 at most 24
        // bytes are kept.
        return data.Length <= GroundTiles - firstTile ? data
            : data[..(GroundTiles - firstTile)];
    }
}
