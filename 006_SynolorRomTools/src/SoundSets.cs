/*
 * Parses Synolor's SPC upload lists. Each list has a $0002 header followed by records up to a
 * $FFFF terminator, and a record is either a raw ROM copy or a Ring-LZ block. ReadAll walks the
 * lists back to back from FirstList and requires exactly 32 lists ending at ListsEnd. Stages and
 * Songs decode fixed record tables in bank 1. WriteInto lays the entries of a set over a 64 KiB
 * memory image.
 */
namespace Synolor.RomTools;

/// <summary>Synolor's raw and packed SPC material: sound lists, stage requests,
/// and song requests.</summary>
public static class SoundSets
{
    /// <summary>
    /// Source is a 24-bit CPU address. Packed is false for a raw copy.
    /// </summary>
    public sealed record Entry(int Destination, int Source, bool Packed, byte[] Data);

    public sealed record SoundSet(int Address, int Length, IReadOnlyList<Entry> Entries)
    {
        public void WriteInto(byte[] memory, bool[]? written = null)
        {
            foreach (Entry entry in Entries)
                for (int i = 0; i < entry.Data.Length; i++)
                {
                    // Destinations wrap at 0x10000, so memory must be 65536 bytes long. Later
                    // entries overwrite earlier ones, and written marks every byte touched.
                    int at = (entry.Destination + i) & 0xFFFF;
                    memory[at] = entry.Data[i];
                    if (written is not null) written[at] = true;
                }
        }
    }

    public sealed record StageEntry(int Index, int List, int Music, int Fourth);
    public sealed record Song(int Id, int Music, int List);

    /// <summary>
    /// These are long addresses in bank 1; FirstList is $01:8000.
    /// </summary>
    public const int FirstList = 0x18000;
    public const int ListsEnd = 0x18288;
    public const int ListCount = 32;
    public const int Header = 0x0002;
    public const int StageTable = 0x18354;
    public const int StageCount = 7;
    public const int ScriptTable = 0x1E94D;
    public const int ScriptArguments = 0x08;
    public const int SongTable = 0x1859A;

    public static SoundSet Read(SnesRom rom, int address)
    {
        int bank = address >> 16, at = address & 0xFFFF;
        int header = rom.Word(bank, at);
        if (header != Header) throw new InvalidDataException($"Sound list ${bank:X2}:{at:X4} has header ${header:X4}, not ${Header:X4}.");
        int start = at; at += 2;
        List<Entry> entries = [];
        for (;;)
        {
            int destination = rom.Word(bank, at);
            // The terminator counts toward the list length.
            if (destination == 0xFFFF) { at += 2; break; }
            // A raw record is 9 bytes: the $FFFE marker, a destination word, a 3-byte source and a
            // length word. The bytes are copied unchanged.
            if (destination == 0xFFFE)
            {
                int literalDestination = rom.Word(bank, at + 2);
                int source = Long(rom, bank, at + 4);
                int length = rom.Word(bank, at + 7);
                int sourceOffset = SnesRom.Offset(source >> 16, source & 0xFFFF);
                entries.Add(new(literalDestination, source, false, rom.Bytes.Slice(sourceOffset, length).ToArray()));
                at += 9;
            }
            else
            {
                // Any other word is itself the destination and is followed by a 3-byte source,
                // making a 5-byte record.
                int source = Long(rom, bank, at + 2);
                entries.Add(new(destination, source, true, RingLz.Decompress(rom, source >> 16, source & 0xFFFF).Data));
                at += 5;
            }
        }
        // A header, one packed record and the terminator give a length of 2 + 5 + 2 = 9.
        return new(address, at - start, entries);
    }

    public static List<SoundSet> ReadAll(SnesRom rom)
    {
        List<SoundSet> sets = [];
        // Each list starts right where the previous one ended.
        for (int address = FirstList; address < ListsEnd;)
        {
            SoundSet set = Read(rom, address);
            sets.Add(set);
            address += set.Length;
        }
        if (sets.Count != ListCount || sets[^1].Address + sets[^1].Length != ListsEnd)
            throw new InvalidDataException($"Sound lists: {sets.Count} read, ending at ${sets[^1].Address + sets[^1].Length:X6}.");
        return sets;
    }

    public static List<StageEntry> Stages(SnesRom rom)
        => Enumerable.Range(0, StageCount).Select(i =>
        {
            // Each stage has a 4-byte record: a list pointer within bank 1, a music byte and a
            // fourth byte. Stage 2 is at $835C.
            int at = 0x8354 + 4 * i;
            return new StageEntry(i, 0x010000 | rom.Word(1, at), rom.Byte(1, at + 2), rom.Byte(1, at + 3));
        }).ToList();

    /// <summary>First word of the script list selected by each stage fourth value.</summary>
    public static SortedDictionary<int, int> ScriptLists(SnesRom rom)
        => new(Enumerable.Range(1, ScriptArguments).ToDictionary(a => a, a => 0x010000 | rom.Word(1, 0xE94D + 2 * a)));

    /// <summary>Song IDs, SPC music selection and music-list address,
    /// read until an $FF terminator.</summary>
    public static List<Song> Songs(SnesRom rom)
    {
        List<Song> songs = [];
        // Each record is 6 bytes and only the first four are read. Because a first byte of $FF
        // ends the table, no song can have ID $FF.
        for (int at = 0x859A; rom.Byte(1, at) != 0xFF; at += 6)
            songs.Add(new(rom.Byte(1, at), rom.Byte(1, at + 1), 0x010000 | rom.Word(1, at + 2)));
        return songs;
    }

    /// <summary>
    /// Reads a 3-byte little-endian address: the low word, then the bank byte shifted into bits
    /// 16-23.
    /// </summary>
    private static int Long(SnesRom rom, int bank, int at) => rom.Word(bank, at) | rom.Byte(bank, at + 2) << 16;
}
