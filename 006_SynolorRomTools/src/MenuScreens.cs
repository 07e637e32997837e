using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Synolor.RomTools;

/// <summary>
/// The menu screens the renderer supports: the title screen, the configuration screen, the
/// weapon-select screen, and the continue and game-over screens.
/// </summary>
public static class MenuScreens
{
    public const int FontWord = 0x5000;
    public const int Bg3MapWord = 0x5800;
    public const int MenuTileWord = 0x1000;
    public const int ObjWord = 0x6000;

    /// <summary>The configuration screen's OBJ second page.</summary>
    public const int ObjSecondPageWord = 0x7000;

    /// <summary>The title screen's palette, 512 bytes at $04:C409.</summary>
    public const int TitlePaletteAddress = 0x4C409;

    /// <summary>The configuration screen's palette list.</summary>
    public const int SetupPaletteList = 0x8429;

    /// <summary>The table of the configuration screen's line texts.</summary>
    public const int SetupLines = 0x1EF90A;

    public const int SetupLineCount = 0xa;

    /// <summary>The pictures of the option buttons, three tile words each, eight bytes apart.</summary>
    public const int ButtonPictures = 0x1EFA48;

    public const int ButtonPictureCount = 6;

    /// <summary>The base the configuration screen's lines are drawn with.</summary>
    public const int SetupLineBase = 0x3C00;

    public const int SetupCursorBase = 0x2000;

    public const int SetupCursor = 0x2025;

    /// <summary>The weapon-select screen's data block.</summary>
    public const int WeaponDataBlock = 0x6F731;

    /// <summary>The weapon-select screen's palette list.</summary>
    public const int WeaponPaletteList = 0xEC88;

    /// <summary>The continue screen's BG1 block and BG2 block.</summary>
    public const int ContinueBg1Block = 0x7AAE1;
    public const int ContinueBg2Block = 0x8B830;

    /// <summary>The continue screen's OBJ page.</summary>
    public const int ContinueObjBlock = 0x13DD8C;

    /// <summary>The continue screen's map.</summary>
    public const int ContinueMapBlock = 0x9E4F3;

    /// <summary>The game-over screen's map.</summary>
    public const int GameOverMapBlock = 0x9E27D;

    public const int ContinuePaletteList = 0x8370;
    public const int ContinuePaletteItem = 0x4D2A9;

    /// <summary>
    /// ChrWord and MapWord are VRAM word addresses; the byte offset is twice the word.
    /// </summary>
    public sealed record Layer(string Name, int ChrWord, int MapWord, int Rows, int BitsPerPixel);
    public sealed record Text(int Address, int Base, string Use);

    /// <summary>
    /// MainLayers follows the SNES TM register: bit 0 BG1, bit 1 BG2, bit 2 BG3, bit 4 OBJ; for
    /// example, 0x17 shows BG1–BG3 and OBJ.
    /// </summary>
    public sealed record Screen(
        string Name,
        Layer[] Layers,
        int MainLayers,
        int ObjWord,
        Text[] Texts,
        Entry[]? Entries = null);

    public sealed record Entry(int Word, int Value, string Use);

    /// <summary>The configuration screen with the given cursor line, button pictures and option
    /// values: lines 4–7 with their values, the cursor's line drawn again in the cursor's colours,
    /// the cursor mark and the buttons' tile words.</summary>
    public static Screen SetupScreen(SnesRom rom, int cursorLine, int[] buttons, int[] values)
    {
        int[] lines = MenuText.Table(rom, SetupLines, SetupLineCount);
        var texts = new List<Text>();
        for (int line = 4; line < 8; line++)
        {
            texts.Add(new Text(lines[line], SetupLineBase, $"line {line} ($00:D97D)"));
            var (use, tablePointer, count, _) = SetupValues[line - 4];
            // values[line - 4] must be below that value's count, or the table index throws.
            texts.Add(new Text(MenuText.Table(rom, tablePointer, count)[values[line - 4]], SetupLineBase, $"{use} {values[line - 4]} ($00:DA09)"));
        }

        texts.Add(new Text(lines[cursorLine], SetupCursorBase, $"line {cursorLine}, the cursor's ($00:D9C6)"));
        if (cursorLine >= 4 && cursorLine < 8)
        {
            var (use, tablePointer, count, _) = SetupValues[cursorLine - 4];
            texts.Add(new Text(MenuText.Table(rom, tablePointer, count)[values[cursorLine - 4]], SetupCursorBase, use + ", the cursor's line"));
        }

        var entries = new List<Entry>
        {
            new Entry(MenuText.Read(rom, lines[cursorLine])[0].Word, SetupCursor, "the cursor ($00:D9F2)"),
        };
        for (int row = 0; row < 4; row++)
        {
            for (int tile = 0; tile < 3; tile++)
            {
                // Picture n's tiles start at $1E:FA48 + 8n; for example, picture 4, tile 2 is at
                // $FA48 + 32 + 4 = $FA6C. buttons[row] must be below ButtonPictureCount.
                entries.Add(new Entry(ButtonPictureWords[row] + tile, rom.Word(0x1E, 0xFA48 + 8 * buttons[row] + 2 * tile), $"button line {row}: picture {buttons[row]} ($00:DA90)"));
            }
        }

        return new Screen("setup",
            new[]
            {
                new Layer("bg1", MenuTileWord, 0x0800, 32, 4),
                new Layer("bg3", FontWord, Bg3MapWord, 32, 2),
            },
            MainLayers: 0x05,
            ObjWord,
            texts.ToArray(),
            entries.ToArray());
    }

    public static LoadedMemory TitleMemory(SnesRom rom) => Run(rom, TitleLoads);

    public static LoadedMemory SetupMemory(SnesRom rom) => Run(rom, SetupLoads);

    public static LoadedMemory WeaponMemory(SnesRom rom)
    {
        LoadedMemory memory = Run(rom, WeaponLoads);
        // Marks the whole BG3 map as written, 0x1000 bytes from byte $B000 (64 rows of 32 words),
        // whether or not the load routines wrote it, so all 64 rows are read from memory as they
        // stand.
        Array.Fill(memory.VramWritten, true, 2 * Bg3MapWord, 0x1000);
        return memory;
    }

    /// <summary>The continue screen's video memory, or the game-over screen's when no continues
    /// are left: the four blocks decompressed into bank $7F, then uploaded.</summary>
    public static LoadedMemory ContinueMemory(SnesRom rom, bool continuesLeft = true)
    {
        var memory = new LoadedMemory();
        byte[] ram = memory.Wram7F;
        foreach (var (block, offset) in new[]
                 {
                     (ContinueBg1Block, 0x8000),
                     (ContinueBg2Block, 0xA000),
                     (ContinueObjBlock, 0xC000),
                     (continuesLeft ? ContinueMapBlock : GameOverMapBlock, 0xE000),
                 })
        {
            byte[] data = Decompress(rom, block);
            Array.Copy(data, 0, ram, offset, data.Length);
        }

        // Zeroes the second half of the 0x1000 bytes uploaded from $E000 to word 0, so words
        // $0400–$07FF (BG2's map) hold zeros whatever the map block decompressed to.
        Array.Clear(ram, 0xE800, 0x800);
        // One upload of 0x4000 bytes covers both BG blocks: $8000 goes to word $2000, and $A000,
        // 0x2000 bytes on, to word $3000, the ChrWords of the continue screen's layers.
        Upload(memory, ram, 0x8000, 0x4000, 0x2000);
        Array.Clear(ram, 0xB000, 0x1000);
        // Clearing $B000 only after the first upload matters: that upload already took $B000–$BFFF
        // as BG2's tiles. Here $B000–$BFFF gives a zero BG3 map, and the OBJ block at $C000 lands
        // 0x1000 bytes later, at word $5800 + $800 = $6000, which is ObjWord.
        Upload(memory, ram, 0xB000, 0x3000, Bg3MapWord);
        Upload(memory, ram, 0xE000, 0x1000, 0x0000);
        return memory;
    }

    public static byte[] TitlePalette(SnesRom rom) =>
        Enumerable.Range(0, 512).Select(i => rom.Byte(4, 0xC409 + i)).ToArray();

    public static byte[] ListPalette(SnesRom rom, int list)
    {
        // Colours the list does not set stay zero.
        var palette = new byte[512];
        Palettes.Apply(palette, Palettes.ReadList(rom, list));
        return palette;
    }

    public static byte[] WeaponPalette(SnesRom rom)
    {
        // The weapon list is applied on top of the title palette, so colours it does not set keep
        // the title's.
        byte[] palette = TitlePalette(rom);
        Palettes.Apply(palette, Palettes.ReadList(rom, WeaponPaletteList));
        return palette;
    }

    public static byte[] ContinuePalette(SnesRom rom)
    {
        IReadOnlyList<Palettes.Item> items = Palettes.ReadList(rom, ContinuePaletteList);
        // Only the single 512-byte item is returned, so a list of any other shape is refused
        // rather than partly dropped.
        if (items.Count != 1 || items[0].Address != 0xD2A9 || items[0].Destination != 0x2000 || items[0].Bytes.Length != 512)
        {
            throw new InvalidDataException("the continue screen's palette list is not the one item read in the disassembly");
        }

        return items[0].Bytes;
    }

    /// <summary>Draws the screen's texts into the memory and writes its entries' words.</summary>
    public static LoadedMemory WithTexts(SnesRom rom, LoadedMemory memory, Screen screen)
    {
        foreach (Text text in screen.Texts)
        {
            MenuText.Draw(MenuText.Read(rom, text.Address), text.Base, memory.Vram, memory.VramWritten);
        }

        foreach (Entry entry in screen.Entries ?? Array.Empty<Entry>())
        {
            // Stored low byte first. Only the low 16 bits of Value are kept, and the written flags
            // are left unchanged.
            memory.Vram[2 * entry.Word] = (byte)entry.Value;
            memory.Vram[2 * entry.Word + 1] = (byte)(entry.Value >> 8);
        }

        return memory;
    }

    private static LoadedMemory Run(SnesRom rom, (int Start, int End)[] ranges)
    {
        var memory = new LoadedMemory();
        // The second value of each pair is passed to Parse as the routine's end. All routines run
        // in order into one memory, so a later one overwrites an earlier one's writes.
        foreach (var (start, end) in ranges)
        {
            LoadRoutines.Run(rom, LoadRoutines.Parse(rom, start, end), memory);
        }

        return memory;
    }

    private static byte[] Decompress(SnesRom rom, int block) =>
        Lz.Decompress(rom, block >> 16, block & 0xFFFF).Data;

    private static void Upload(LoadedMemory memory, byte[] source, int from, int bytes, int vramWord)
    {
        Array.Copy(source, from, memory.Vram, 2 * vramWord, bytes);
        Array.Fill(memory.VramWritten, true, 2 * vramWord, bytes);
    }

    /// <summary>The load routines run for the title screen.</summary>
    public static readonly (int Start, int End)[] TitleLoads =
    {
        (0xB6B3, 0xB7A3),
        (0xE1F5, 0xE21B),
    };

    /// <summary>The title screen.</summary>
    public static readonly Screen Title = new("title",
        new[]
        {
            new Layer("bg1", MenuTileWord, 0x0000, 32, 4),
            new Layer("bg2", MenuTileWord, 0x0800, 32, 4),
            new Layer("bg3", FontWord, Bg3MapWord, 32, 2),
        },
        MainLayers: 0x17,
        ObjWord,
        new[]
        {
            new Text(0x1FFEA0, 0x2000, "START / SET UP, the cursor on START ($00:B877; $1F:FE9C is a table of it and $1F:FEB3, the cursor on SET UP)"),
            new Text(0x1FFE4C, 0x2000, "the copyright lines ($00:B887)"),
            new Text(0x1FFE8A, 0x2B00, "the TM mark on BG1 ($00:B88E, base $2B00)"),
            new Text(0x1FFFDE, 0x2000, "CREDIT ($00:B898; the digit after it, $1E60 + 1 at word $5B5D, is the game's)"),
        });

    /// <summary>The load routines run for the configuration screen.</summary>
    public static readonly (int Start, int End)[] SetupLoads =
    {
        (0xE1F5, 0xE21B),
        (0xD6EC, 0xD787),
    };

    /// <summary>The configuration screen's four values: their name, the pointer to their text
    /// table, the number of values and the word that holds them.</summary>
    public static readonly (string Use, int TablePointer, int Count, int Word)[] SetupValues =
    {
        ("triggerSpeed", 0x1EF99E, 5, 0x1E58),
        ("level", 0x1EF9A8, 4, 0x1E5A),
        ("sound", 0x1EF9B0, 2, 0x1E5C),
        ("brightness", 0x1EF9B4, 5, 0x1E5E),
    };

    /// <summary>The tile words of the button pictures on lines 0–3.</summary>
    public static readonly int[] ButtonPictureWords = { 0x5915, 0x5935, 0x5955, 0x5975 };

    /// <summary>
    /// Each index must stay below ButtonPictureCount.
    /// </summary>
    public static readonly int[] PowerOnButtons = { 1, 0, 4, 5 };

    /// <summary>
    /// Each value must stay below its SetupValues count: 5, 4, 2 and 5.
    /// </summary>
    public static readonly int[] PowerOnValues = { 2, 1, 1, 2 };

    /// <summary>The load routines run for the weapon-select screen.</summary>
    public static readonly (int Start, int End)[] WeaponLoads =
    {
        (0x2F2A7, 0x2F379),
        (0xE1F5, 0xE21B),
    };

    public static readonly int[] WeaponRunTimeColours = { 119, 120 };

    /// <summary>The weapon-select screen, 64 rows per layer.</summary>
    public static readonly Screen Weapon = new("weapon",
        new[]
        {
            new Layer("bg1", MenuTileWord, 0x0000, 64, 4),
            new Layer("bg2", MenuTileWord, 0x0800, 64, 4),
            new Layer("bg3", FontWord, Bg3MapWord, 64, 2),
        },
        MainLayers: 0x17,
        ObjWord,
        Array.Empty<Text>());

    /// <summary>The continue screen: BG1 and BG2 on the main screen.</summary>
    public static readonly Screen Continue = new("continue",
        new[]
        {
            new Layer("bg1", 0x2000, 0x0000, 32, 4),
            new Layer("bg2", 0x3000, 0x0400, 32, 4),
        },
        MainLayers: 0x13,
        ObjWord,
        new[]
        {
            new Text(0x183A9, 0x3400, "1P and HI ($00:A634; the scores are the game's, $00:A876)"),
            new Text(0x183C0, 0x3000, "GAME OVER ($00:A642)"),
            new Text(0x183EA, 0x3400, "$00:A651, with continues left"),
            new Text(0x183F6, 0x3400, "$00:A65B, with continues left (the digit $1E60 + $3460 at word $075D is the game's)"),
        });

    /// <summary>The game-over screen is the continue screen without the two texts drawn only
    /// with continues left.</summary>
    public static readonly Screen GameOver = Continue with
    {
        Name = "gameover",
        Texts = Continue.Texts[..2],
    };
}
