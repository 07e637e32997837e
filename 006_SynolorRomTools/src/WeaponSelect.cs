using System.Collections.Generic;
using System.Linq;

namespace Synolor.RomTools;

/// The weapon select screen's tables: slot options, per-weapon names, places, pictures and
/// previews, the stage characters, the labels, the glow lists and colours, the rotating
/// definitions, the preview pictures and the window.
public static class WeaponSelect
{
    public const int Stages = 6, Slots = 3, Weapons = 12;

    /// The three glow lists, as bank $05 addresses read from GlowPointers.
    public static List<int> GlowLists(SnesRom rom) =>
        Enumerable.Range(0, 3).Select(s => 0x050000 | Word(rom, WeaponSelect.GlowPointers + 2 * s)).ToList();
    public const int GlowPointers = 0x0599CD;

    public const int OptionsTable = 0x059CD5, NamesTable = 0x059D36, PlacesTable = 0x059DF6, PicturesTable = 0x059E0E;
    public const int PreviewTypes = 0x059E26;

    /// The normal and the lit helmet tables, two groups of four bytes each.
    public const int NormalHigh = 0x059E32, LitHigh = 0x059E3A;

    /// Each stage's slots: up to four option bytes, ended by a zero.
    public static List<List<List<int>>> Options(SnesRom rom) =>
        Enumerable.Range(0, Stages).Select(stage => Enumerable.Range(0, Slots).Select(slot =>
        {
            var list = new List<int>();
            for (int i = 0; i < 4; i++)
            {
                // Each stage takes 12 bytes, three slots of four. A slot whose four bytes are all
                // non-zero has no end marker and is rejected, so at most three options fit.
                int w = Byte(rom, OptionsTable + Weapons * stage + 4 * slot + i);
                if (w == 0)
                    return list;
                list.Add(w);
            }
            throw new System.IO.InvalidDataException($"stage {stage + 1} slot {slot}: no 0 ends the options (the count loop $05:98B5 would run on)");
        }).ToList()).ToList();

    /// The per-weapon names: 12 rows of 16 bytes each.
    public static List<List<int>> Names(SnesRom rom) =>
        Enumerable.Range(0, Weapons).Select(id => Enumerable.Range(0, 16)
            .Select(i => Byte(rom, WeaponSelect.NamesTable + 16 * id + i)).ToList()).ToList();

    public static List<int> Places(SnesRom rom) =>
        Enumerable.Range(0, Weapons).Select(i => Word(rom, WeaponSelect.PlacesTable + 2 * i)).ToList();

    public static List<int> Pictures(SnesRom rom) =>
        Enumerable.Range(0, Weapons).Select(id => Word(rom, WeaponSelect.PicturesTable + 2 * id)).ToList();

    /// One preview type byte per weapon.
    public static List<int> Previews(SnesRom rom) =>
        Enumerable.Range(0, Weapons).Select(id => Byte(rom, WeaponSelect.PreviewTypes + id)).ToList();

    /// The normal and the lit helmet selects. Each group must be its byte four times.
    public static List<int> Highs(SnesRom rom)
    {
        var list = new List<int>();
        // This reads four groups in the order normal, normal + 4, lit, lit + 4, and returns one
        // byte per group.
        foreach (int table in new[] { WeaponSelect.NormalHigh, WeaponSelect.NormalHigh + 4, WeaponSelect.LitHigh, WeaponSelect.LitHigh + 4 })
        {
            int v = Byte(rom, table);
            if (Enumerable.Range(1, 3).Any(i => Byte(rom, table + i) != v))
                throw new System.IO.InvalidDataException($"${table:X6}: not one byte four times");
            list.Add(v);
        }
        return list;
    }

    /// The confirmed and the cancelled picture per weapon, six bank $01 words each; a zero
    /// pointer gives an empty list.
    public const int SmallPicturesTable = 0x01DD31;
    public static List<List<List<int>>> SmallPictures(SnesRom rom) =>
        Enumerable.Range(0, Weapons).Select(id => Enumerable.Range(0, 2).Select(confirmed =>
        {
            // Each weapon takes 8 bytes, but only the first two words are read: cancelled at +0
            // and confirmed at +2.
            int pointer = Word(rom, WeaponSelect.SmallPicturesTable + 8 * id + 2 * confirmed);
            return pointer == 0 ? new List<int>() : Enumerable.Range(0, 6).Select(i => rom.Word(0x01, pointer + 2 * i)).ToList();
        }).ToList()).ToList();

    /// The five bytes at StageText.
    public static List<int> StageCharacters(SnesRom rom) =>
        Enumerable.Range(0, 5).Select(i => Byte(rom, WeaponSelect.StageText + i)).ToList();
    public const int StageText = 0x059CD0;

    /// The two label lists as [position, word] writes: each entry a byte count and its
    /// words, ended by a zero byte; an FF byte adds 32 to the position.
    public const int LabelsTable = 0x1BF726;
    public static List<List<int[]>> Labels(SnesRom rom) =>
        Enumerable.Range(0, 2).Select(k =>
        {
            int pos = Word(rom, WeaponSelect.LabelsTable + 2 * k), start = 0;
            var writes = new List<int[]>();
            // The first byte of each entry is a count. Zero ends the list, and FF moves the
            // position on one row of 32 without writing.
            for (int v = rom.Byte(0x1B, pos++); v != 0; v = rom.Byte(0x1B, pos++))
            {
                if (v == 0xFF) { start += 32; continue; }
                int p = start;
                int q = rom.Word(0x1B, pos);
                if (q < 256)                                   // a leading word below 256 is an offset
                    { p += q; v -= 2; pos += 2; }
                for (int i = 0; i < v / 2; i++)
                    writes.Add(new[] { p + i, rom.Word(0x1B, pos + 2 * i) });
                // pos skips the word bytes, minus two when an offset was read. Every entry moves
                // start on by 32. For example, count 6 with a leading word 0x0003 writes two
                // words, at start + 3 and start + 4.
                pos += v; start += 32;
            }
            return writes;
        }).ToList();

    /// A glow list: two words, then words to the trailing zero.
    public static List<int> Glow(SnesRom rom, int list)
    {
        // The two leading words are always kept, even when zero. The ending zero word is kept in
        // the list.
        var words = new List<int> { Word(rom, list), Word(rom, list + 2) };
        for (int p = list + 4; ; )
        {
            int w = Word(rom, p);
            words.Add(w);
            if (w == 0) return words;
            p += 2;
        }
    }

    /// The six slot colour words.
    public const int SlotColours = 0x04C30F;
    public static List<int> Colours(SnesRom rom) =>
        Enumerable.Range(0, 6).Select(i => Word(rom, SlotColours + 2 * i)).ToList();

    /// A rotating object's definition — the frame and the ring — as [dx, dy, tile],
    /// dx/dy signed bytes.
    public const int FrameDefinition = 0x059E42, RingDefinition = 0x059E4A;
    public static List<int[]> Definition(SnesRom rom, int address)
    {
        // The piece pointer is read in the same bank as the definition. Each piece takes 4 bytes:
        // dx, dy, then the tile word.
        int pieces = Word(rom, address);
        int count = Byte(rom, address + 2);
        return Enumerable.Range(0, count).Select(i => new[]
        {
            (sbyte)rom.Byte(address >> 16, pieces + 4 * i), (sbyte)rom.Byte(address >> 16, pieces + 4 * i + 1),
            rom.Word(address >> 16, pieces + 4 * i + 2)
        }).ToList();
    }

    /// Eight preview pictures from the compressed block at $06:F731: 7 rows of 8 words each,
    /// the last four starting 512 bytes on.
    public const int PreviewBlock = 456497;
    public static List<List<int>> PreviewPictures(SnesRom rom)
    {
        // 456497 is 0x06F731, so this splits into bank $06, offset $F731.
        byte[] store = Lz.Decompress(rom, PreviewBlock >> 16, PreviewBlock & 0xFFFF).Data;
        return Enumerable.Range(0, 8).Select(t =>
        {
            // Rows are 64 bytes apart, and each picture is one 16-byte column of them. Ids 4 to 7
            // start 512 bytes on. For example, id 5 starts at 512 + 16 = 528.
            int off = (t & 4) == 0 ? 0 : 32 * 16;
            int col = t & 3;
            return Enumerable.Range(0, 7).SelectMany(row => Enumerable.Range(0, 8)
                .Select(i => store[off + row * 64 + col * 16 + 2 * i] | store[off + row * 64 + col * 16 + 2 * i + 1] << 8)).ToList();
        }).ToList();
    }

    /// 224 id pairs, run-length: a count byte, above 128 a new pair for each line, else one
    /// pair repeated.
    public const int WindowTable = 0x0182F3;
    public static List<int[]> Window(SnesRom rom)
    {
        var selects = new List<int[]>();
        int p = WeaponSelect.WindowTable & 0xFFFF;
        // The last pair carries over between runs.
        int[] s = new int[2];
        while (selects.Count < 224)
        {
            int c = rom.Byte(0x01, p++);
            if (c == 0)                                  // terminator (run-length zero)
                break;
            // Example: 0x83 reads three pairs, one per line, while 0x05 reads one pair for five
            // lines. A count of 128 is not flagged, so it repeats one pair 128 times.
            bool flagged = c > 128;
            int run = flagged ? c - 128 : c;
            // Once 224 lines are filled, the rest of a run is dropped unread.
            for (int i = 0; i < run && selects.Count < 224; i++)
            {
                if (flagged || i == 0) { s = new int[] { rom.Byte(0x01, p), rom.Byte(0x01, p + 1) }; p += 2; }
                selects.Add(s);
            }
        }
        while (selects.Count < 224) selects.Add(s);      // the rest repeat the last pair
        return selects;
    }

    /// Whether GroundMask, shifted by the id, reaches bit 16.
    public const int GroundMask = 0x0F80;
    /// <summary>
    /// GroundMask sets bits 7 to 11, so only ids 5 to 9 shift a set bit onto bit 16.
    /// </summary>
    public static bool Ground(int id) => (WeaponSelect.GroundMask << id & 0x10000) != 0;

    /// <summary>
    /// Splits a 24-bit address into its bank and its 16-bit offset.
    /// </summary>
    static int Byte(SnesRom rom, int address) => rom.Byte(address >> 16, address & 0xFFFF);
    static int Word(SnesRom rom, int address) => rom.Word(address >> 16, address & 0xFFFF);
}
