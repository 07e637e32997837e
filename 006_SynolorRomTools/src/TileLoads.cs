namespace Synolor.RomTools;

/// <summary>
/// One entry of the tile-load table at <c>$04:A863</c>, ten bytes apiece:
/// a 24-bit compressed source, a 24-bit buffer address, the VRAM word
/// address and the byte count. A stream command's argument is the entry index.
/// </summary>
public sealed record TileLoadEntry(
    int Argument, int Source, int Buffer, int VramWord, int Bytes);

public static class TileLoads
{
    public const int Table = 0x04A863;
    public const int EntryBytes = 10;
    public const int Command = 0x08;

    public static TileLoadEntry Read(SnesRom rom, int argument)
    {
        const int bank = 0x04;
        // Entries sit ten bytes apart from 0xA863 in bank 0x04, so argument 3 starts at 0xA881.
        // The argument is not range-checked.
        int at = (Table & 0xFFFF) + EntryBytes * argument;
        int Long(int address) => rom.Byte(bank, address) | rom.Byte(bank, address + 1) << 8
            | rom.Byte(bank, address + 2) << 16;
        return new TileLoadEntry(
            argument, Long(at), Long(at + 3), rom.Word(bank, at + 6), rom.Word(bank, at + 8));
    }

    public static byte[] Data(SnesRom rom, TileLoadEntry entry)
    {
        var data = Lz.Decompress(rom, entry.Source >> 16, entry.Source & 0xFFFF).Data;
        // Output longer than the entry's byte count is cut to it. Shorter output is returned as it
        // is.
        return data.Length > entry.Bytes ? data[..entry.Bytes] : data;
    }
}
