using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Synolor.RomTools;

/// <summary>
/// The logo screen: an 8 KiB compressed tile block, a compressed BG2 map,
/// and a screen list of further loads into the picture memory.
/// </summary>
public static class LogoScreen
{
    /// <summary>
    /// The Block constants are long addresses that Memory decompresses from. The Word constants are
    /// VRAM word addresses, each half of its byte index.
    /// </summary>
    public const int TileBlock = 0x1ccc21;
    public const int TileWord = 0x2000;
    public const int TileBytes = 0x2000;
    public const int Bg2MapBlock = 0x1cd6c8;
    public const int Bg2MapWord = 0x1000;
    public const int Bg2MapBytes = 0x800;
    public const int ScreenList = 0x01ecd7;
    public const int Bg1MapWord = 0x0000;

    public const int SetUpProgram = 0x01ece5;
    public const int FrameTable = 0x01eca7;
    public const int FrameCount = 4;
    public const int FrameBase = 0x2c00;
    // Per-row palette programs, read through RowLoad.
    public static readonly (int Row, int Program)[] RowPrograms =
        [(1, 0x01ed03), (2, 0x01ed0c), (3, 0x01ecfa)];

    /// <summary>
    /// Source keeps its bank in bits 16-23.
    /// </summary>
    public sealed record ListEntry(int VramWord, int Source);

    /// <summary>
    /// Each entry is a little-endian <c>[vram word, source]</c> with the
    /// source as a long address, and the list ends with the vram word
    /// <c>$ffff</c>. The two header bytes, kind and mode, must both be 0.
    /// </summary>
    public static IReadOnlyList<ListEntry> ReadScreenList(SnesRom rom, int list)
    {
        int bank = list >> 16;
        int offset = list & 0xFFFF;
        int kind = rom.Byte(bank, offset), mode = rom.Byte(bank, offset + 1);
        if (kind != 0 || mode != 0)
        {
            throw new InvalidDataException(
                $"screen list ${list:X6}: kind {kind}, mode {mode} (only 0, 0 is read)");
        }
        var entries = new List<ListEntry>();
        offset += 2;
        // Only the $ffff terminator stops the walk. Each entry is five bytes: 00 30 00 80 1D reads
        // as VRAM word $3000 from $1D8000.
        while (rom.Word(bank, offset) != 0xFFFF)
        {
            entries.Add(new ListEntry(
                rom.Word(bank, offset), rom.Word(bank, offset + 2) | (rom.Byte(bank, offset + 4) << 16)));
            offset += 5;
        }
        return entries;
    }

    /// <summary>
    /// Every load, into the picture memory: the tile block and the BG2 map,
    /// then each screen list entry at the VRAM word of its own header.
    /// </summary>
    public static LoadedMemory Memory(SnesRom rom)
    {
        var memory = new LoadedMemory();
        void Put(byte[] data, int bytes, int word)
        {
            // At most bytes are copied, but all of them are marked written, so a shorter image
            // still flags the full range. Word 0x2000 starts at byte 0x4000.
            Array.Copy(data, 0, memory.Vram, 2 * word, Math.Min(bytes, data.Length));
            Array.Fill(memory.VramWritten, true, 2 * word, bytes);
        }
        Put(Lz.Decompress(rom, 0x1c, 0xcc21).Data, TileBytes, TileWord);
        Put(Lz.Decompress(rom, 0x1c, 0xd6c8).Data, Bg2MapBytes, Bg2MapWord);
        // The list loads come last and overwrite any tile or map bytes they overlap. They use
        // RingLz, not Lz.
        foreach (var entry in ReadScreenList(rom, ScreenList))
        {
            var image = RingLz.Decompress(rom, entry.Source >> 16, entry.Source & 0xFFFF).Data;
            Put(image, image.Length, entry.VramWord);
        }
        return memory;
    }

    /// <summary>
    /// The palette as the set-up program writes it.
    /// </summary>
    public static byte[] Palette(SnesRom rom)
    {
        var cgram = new byte[512];
        // ReadList gets only the offset within the bank. The 512 bytes hold 256 two-byte colours.
        Palettes.Apply(cgram, Palettes.ReadList(rom, 0xece5));
        return cgram;
    }

    /// <summary>
    /// One frame of the beam's head: the entries of the text record that word FrameTable + 2 x frame
    /// points to (bank $01), plain characters taking FrameBase's bits.
    /// </summary>
    public static List<int> Frame(SnesRom rom, int frame) =>
        MenuText.Read(rom, MenuText.Table(rom, FrameTable, FrameCount)[frame])
            .SelectMany(run => run.Entries).Select(c => MenuText.Entry(c, FrameBase)).ToList();

    /// <summary>
    /// A single-item palette program, as its destination row and colours.
    /// A program with any other number of items is an error here.
    /// </summary>
    public static (int Row, int[] Colors) RowLoad(SnesRom rom, int program)
    {
        // The program's bank byte is dropped before reading.
        var items = Palettes.ReadList(rom, program & 0xFFFF);
        if (items.Count != 1)
        {
            throw new InvalidDataException(
                $"palette program ${program:X6}: {items.Count} items, one expected");
        }
        var item = items[0];
        // Destination 0x2206 gives row 3. Colours are little-endian words, and an odd final byte
        // is ignored.
        return ((item.Destination - 0x2200) / 2,
            [.. Enumerable.Range(0, item.Bytes.Length / 2)
                .Select(i => item.Bytes[2 * i] | (item.Bytes[2 * i + 1] << 8))]);
    }
}
