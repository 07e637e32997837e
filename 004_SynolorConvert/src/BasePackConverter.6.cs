using Synolor.Assets.Pack;
using Synolor.RomTools;

namespace Synolor.Convert;

/// <summary>Reads a supported ROM and writes an Synolor asset pack.</summary>
public static partial class BasePackConverter
{
    private sealed partial class TitleSets
    {
        internal int PaletteArgb4(int c)
        {
            var (r, g, b) = Bgr555.ToRgb(Palettes.Colour(palette4, c));
            // The cast must be unchecked because 0xFF000000 does not fit in an int. Alpha is
            // always opaque. Shifts bind tighter than |, so r=0xFF, g=0x80, b=0 gives 0xFFFF8000,
            // which is a negative int.
            return unchecked((int)0xFF000000) | r << 16 | g << 8 | b;
        }

        internal string PaletteHex4(int c) => Bgr555.ToHex(Palettes.Colour(palette4, c));

        internal int PaletteColour4(int c) => Palettes.Colour(palette4, c);

        /// <summary>
        /// Row f is entries 64f to 64f+63, so row 2 starts at entry 128. A short last row comes
        /// back with fewer than 64 entries.
        /// </summary>
        internal List<int> SurfaceRow(int f) => surface4.Skip(64 * f).Take(64).Select(e => (int)e).ToList();

        /// <summary>
        /// The first item is divided by 32 for the last argument, so 0x400 becomes 32.
        /// </summary>
        internal SpriteUpload SpriteUpload4((int, int, int) u) => new(u.Item2, u.Item3, spriteSheet4, u.Item1 / 32);

        internal int PaletteArgb5(int c)
        {
            var (r, g, b) = Bgr555.ToRgb(Palettes.Colour(palette5, c));
            return unchecked((int)0xFF000000) | r << 16 | g << 8 | b;
        }

        internal string PaletteHex5(int c) => Bgr555.ToHex(Palettes.Colour(palette5, c));

        internal int PaletteColour5(int c) => Palettes.Colour(palette5, c);

        /// <summary>Replays the script's work RAM loads in script order and records each
        /// sub-command 7 copy as a sheet and, where it lands in OBJ or past the BG base, a tile load.</summary>
        internal void CollectWorkRamSheets(IReadOnlyList<ScriptRecord> records, SortedDictionary<string, ChrSheetInfo> chrs,
            List<TileLoadInfo> loads, int bgWord, string prefix)
        {
            // This is a 64 KiB image of bank $7F. It is shared by every record, so a copy sees
            // what all earlier loads wrote.
            var workRam = new byte[65536];
            var sheet = 0;
            // Sorting by position applies overlapping loads in script order, so later ones
            // overwrite earlier ones.
            foreach (var record in records.Where(r => r.IsCommand && r.Command is 6 or 7 or 8).OrderBy(r => r.Position))
            {
                var entry = TileLoads.Read(rom, record.CommandArgument);
                // Only entries that have a source and a bank $7F buffer write here. Others still
                // count below if they are command 7.
                if (entry.Source != 0 && entry.Buffer >> 16 == 0x7F)
                {
                    var data = Lz.Decompress(rom, entry.Source >> 16, entry.Source & 0xFFFF).Data;
                    // Data running past the end of the bank is cut off instead of throwing. A
                    // buffer at $7FF000 with 8 KiB of data copies only 0x1000 bytes.
                    Array.Copy(data, 0, workRam, entry.Buffer & 0xFFFF, Math.Min(data.Length, 65536 - (entry.Buffer & 0xFFFF)));
                }
                // Commands 6 and 8 only fill work RAM. Only command 7 becomes a sheet.
                if (record.Command != 7)
                    continue;
                var tiles = entry.Bytes / 32;
                // Sheet indices start at 256 and count the command-7 copies, so the first name is
                // prefix-100.
                var index = 256 + sheet++;
                var name = $"{prefix}-{index:X3}";
                AddSheet(chrs, name, name, workRam, entry.Buffer & 0xFFFF, tiles * 32, 4,
                    $"work RAM ${entry.Buffer:X6} (what the script's loads left there), copied to VRAM word ${entry.VramWord:X4} by entry $04:{0xA863 + 10 * entry.Argument:X4}");
                // Words below 0x5000 count as BG, relative to bgWord. Everything else counts as
                // OBJ from 0x6000. Each tile is 16 words, so word 0x6200 is OBJ tile 32. BG copies
                // below bgWord still get a sheet but no load.
                var isBg = entry.VramWord < 0x5000;
                if (!isBg || entry.VramWord >= bgWord)
                    loads.Add(new TileLoadInfo(index, isBg ? "bg" : "obj",
                        isBg ? (entry.VramWord - bgWord) / 16 : (entry.VramWord - 0x6000) / 16, tiles, name,
                        $"sub-command 7 argument ${entry.Argument:X2} at position {record.Position}: copied from work RAM", null));
            }
        }

        internal SpriteUpload SpriteUpload5((int, int, int) u) => new(u.Item2, u.Item3, spriteSheet5, u.Item1 / 32);

        internal int PaletteArgb6(int c)
        {
            var (r, g, b) = Bgr555.ToRgb(Palettes.Colour(palette6, c));
            return unchecked((int)0xFF000000) | r << 16 | g << 8 | b;
        }

        internal string PaletteHex6(int c) => Bgr555.ToHex(Palettes.Colour(palette6, c));

        internal int PaletteColour6(int c) => Palettes.Colour(palette6, c);

        internal SpriteUpload SpriteUpload6((int, int, int) u) => new(u.Item2, u.Item3, spriteSheet5, u.Item1 / 32);
    }

    private sealed class WordData
    {
        public byte[] data = null!;

        /// <summary>
        /// Word i is little-endian at bytes 2i and 2i+1. Bytes 34 12 give 0x1234.
        /// </summary>
        internal int Word(int i) => data[2 * i] | data[2 * i + 1] << 8;
    }

    private sealed class TableReaders
    {
        public int[] target = null!;
        public SnesRom rom = null!;
        public SortedDictionary<string, List<int[]>> small = null!;

        internal IntroPaletteLoad PaletteLoad(Palettes.Item item)
        {
            // Destinations at 0x2200 and up are live, and their start is counted from 0x2200.
            // Lower ones are counted from 0x2000, so 0x2040 gives index 32.
            var live = item.Destination >= 0x2200;
            var start = (item.Destination - (live ? 0x2200 : 0x2000)) / 2;
            // An odd trailing byte is dropped.
            var words = Enumerable.Range(0, item.Bytes.Length / 2)
                .Select(i => item.Bytes[2 * i] | item.Bytes[2 * i + 1] << 8).ToList();
            // Only target loads are written into target. Live loads are only returned.
            if (!live)
                for (var k = 0; k < words.Count; k++)
                    target[start + k] = words[k];
            return new IntroPaletteLoad(live ? "live" : "target", start, words);
        }

        internal List<int> Words(int address, int count)
            => Enumerable.Range(0, count).Select(i => rom.Word(address >> 16, (address & 0xFFFF) + 2 * i)).ToList();

        internal List<int> Bytes(int address, int count)
            => Enumerable.Range(0, count).Select(i => rom.Byte(address >> 16, (address & 0xFFFF) + i)).ToList();

        internal void AddWeaponDefinitions(int first, int count)
        {
            // Definitions are 4 bytes apart in bank $04. + binds tighter than |, so the bank is
            // ORed onto first+4k. A repeated key overwrites the earlier entry.
            for (var k = 0; k < count; k++)
                small[$"$04:{first + 4 * k:X4}"] = WeaponSelect.Definition(rom, 0x40000 | first + 4 * k);
        }

        /// <summary>
        /// Rows are 32 bytes from 0x1AF993, so row 2 starts at 0x1AF9D3.
        /// </summary>
        internal List<int> RowBytes(int p) => Bytes(0x1AF993 + 32 * p, 32);
    }
}
