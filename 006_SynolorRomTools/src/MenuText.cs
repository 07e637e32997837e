/*
 * Decodes menu text into runs, each a VRAM word address with tilemap entries, and writes them into
 * a byte copy of VRAM. Read produces the runs that Draw consumes, and Entry turns each stored
 * character into its tilemap word.
 */
namespace Synolor.RomTools;

/// <summary>Menu text runs, drawn into a VRAM tilemap.</summary>
public static class MenuText
{
    public const int End = 0xFF;
    public const int NewRun = 0xFE;
    public const int SetHigh = 0xFD;

    public sealed record Run(int Word, int[] Entries);

    public static IReadOnlyList<Run> Read(SnesRom rom, int address)
    {
        var bank = address >> 16;
        var offset = address & 0xFFFF;
        var runs = new List<Run>();
        // A page set by SetHigh stays in force for later characters, including those in later
        // runs.
        int? high = null;
        do
        {
            var word = rom.Word(bank, offset);
            offset += 2;
            var entries = new List<int>();
            while (true)
            {
                var value = rom.Byte(bank, offset++);
                if (value == SetHigh)
                {
                    high = rom.Byte(bank, offset++);
                    continue;
                }

                if (value == NewRun || value == End)
                {
                    break;
                }

                // Bit 16 marks a paged character for Entry; page 0x21 with byte 0x40 gives
                // 0x012140.
                entries.Add(high is { } page ? value | page << 8 | 0x010000 : value);
                if (entries.Count > 0x100)
                {
                    throw new InvalidDataException($"text ${address:X6}: no end");
                }
            }

            runs.Add(new Run(word, entries.ToArray()));
        }
        while (rom.Byte(bank, offset - 1) != End);
        return runs;
    }

    /// <summary>
    /// Plain characters take bits from baseEntry (0x40 with 0x2000 gives 0x2040); paged ones keep
    /// their own 16 bits (0x012140 gives 0x2140).
    /// </summary>
    public static int Entry(int character, int baseEntry) => character < 0x010000
        ? character | baseEntry
        : character & 0xFFFF;

    public static void Draw(IReadOnlyList<Run> runs, int baseEntry, byte[] vram, bool[]? written = null)
    {
        foreach (var run in runs)
        {
            for (var column = 0; column < run.Entries.Length; column++)
            {
                // Addition binds before the mask, so the address wraps within 0x8000 words.
                var address = run.Word + column & 0x7FFF;
                var value = Entry(run.Entries[column], baseEntry);
                var byteAddress = address * 2;
                vram[byteAddress] = (byte)value;
                vram[byteAddress + 1] = (byte)(value >> 8);
                if (written is not null)
                {
                    written[byteAddress] = written[byteAddress + 1] = true;
                }
            }
        }
    }

    /// <summary>Text pointer tables store words: each combines with the table's own bank.</summary>
    public static int[] Table(SnesRom rom, int address, int count) => Enumerable.Range(0, count)
        .Select(i => (address & 0xFF0000) | rom.Word(address >> 16, (address & 0xFFFF) + 2 * i))
        .ToArray();
}
