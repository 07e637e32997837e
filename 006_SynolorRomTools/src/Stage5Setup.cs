/*
 * Gathers stage five's starting state from the ROM. Palette builds a 512-byte palette of two bytes
 * per colour from two palette lists and a three-colour copy. LoadMemory replays the ROM's load
 * routines into one shared LoadedMemory, and Ground then slices that memory's WRAM bank 7E. The
 * routines run in a fixed order: the common loads, then setup, then the loader, so later ones see
 * and can overwrite what earlier ones wrote. The map ranges and metatile address agree with the
 * ones StageMaps.Stage5 reads.
 */
namespace Synolor.RomTools;

/// <summary>
/// Static state installed by stage five's procedure before its generic request.
/// </summary>
public static class Stage5Setup
{
    /// <summary>
    /// Zero-based: it is passed to Palettes.StageList, so stage five is index 4.
    /// </summary>
    public const int StageIndex = 4;

    /// <summary>
    /// Start and end addresses of the routine that LoadMemory parses and runs last.
    /// </summary>
    public const int LoaderStart = 0xF640;
    public const int LoaderEnd = 0xF6C7;

    /// <summary>
    /// Start and end addresses of the routine run after the common loads and before the loader.
    /// </summary>
    public const int SetupStart = 0xE05F;
    public const int SetupEnd = 0xE0BC;

    public const int SpriteTilesBlock = 1_425_494;

    public const int FixedPageBlock = 1_343_488;

    /// <summary>
    /// Each map spans 0x1400 bytes, which StageMaps.Stage5 reads as 320 rows of 16 bytes, eight
    /// metatile words each.
    /// </summary>
    public const int Bg1Map = 0x8000;
    public const int Bg1MapEnd = 0x9400;
    public const int Bg2Map = 0x9400;
    public const int Bg2MapEnd = 0xA800;
    public const int Metatiles = 0xB000;

    public const int BgTileWord = 0x1000;
    public const int Bg1MapWord = 0x0000;
    public const int Bg2MapWord = 0x0800;

    public const int LoadedBgTiles = 0x32C;

    /// <summary>
    /// A 24-bit address, with bank 0x04 in the top byte and offset 0xC25F below; the three colours
    /// take six bytes from there.
    /// </summary>
    public const int HudColours = 0x4C25F;
    public const int HudColoursFirst = 29;
    public const int HudColoursCount = 3;

    public static readonly (int Source, int Destination, int Tiles)[] SpriteUploads = { (0, 0xA0, 0x20) };

    /// <summary>
    /// Start and end address pairs, run in array order before the setup routine.
    /// </summary>
    public static readonly (int Start, int End)[] CommonLoads = { (0xB730, 0xB75B), (0xDD33, 0xDD8E), (0xDEB0, 0xDEEF) };

    public static readonly int[] RunTimeColours =
    {
        41, 42, 43, 44, 45, 75, 76, 77, 78, 142
    };

    public static readonly int[] EnemyDefinitions =
    {
        0xC0F3, 0xC0FB, 0xC103, 0xC467, 0xC46B, 0xC46F, 0xDADF, 0xDAE3, 0xDAFF, 0xDB03,
        0xBDA7, 0xBDAB, 0xBDAF, 0xBDB3, 0xBDB7, 0xBDBB, 0xBDBF, 0xBDC3, 0xBDC7, 0xBDCB,
        0xBDCF, 0xBDD3, 0xBDD7, 0xBDDB, 0xBDDF, 0xBDE3,
        0xC117, 0xC11B, 0xC11F, 0xC123, 0xC127, 0xC12B, 0xC12F, 0xC133, 0xC137, 0xC13B,
        0xC13F, 0xC143, 0xC147, 0xC14B, 0xC14F, 0xC153, 0xC157, 0xC15B, 0xC15F, 0xC163,
        0xC167, 0xC16B, 0xC16F, 0xC173, 0xC17B, 0xC17F, 0xC183, 0xC187, 0xC18B, 0xC18F,
        0xDAA7, 0xDAAB, 0xDAB7, 0xDABB, 0xDACF, 0xDAD3, 0xDAD7, 0xDADB,
        0xA96F, 0xA973, 0xA977, 0xA97B, 0xA97F, 0xA983, 0xA987, 0xA98B, 0xA98F, 0xA993,
        0xA997, 0xA99B, 0xA99F, 0xA9A3, 0xA9A7, 0xA9AB, 0xA9AF, 0xA9B3, 0xA9B7, 0xA9BB,
        0xA9BF, 0xA9C3,
        0xBD67, 0xBD6B, 0xBD6F, 0xBD73, 0xBD77, 0xBD7B, 0xBD7F, 0xBD83, 0xBD87, 0xBD8B,
        0xBD8F, 0xBD93, 0xBD97, 0xBD9B, 0xBD9F, 0xBDA3,
        0xBDEB, 0xBDEF, 0xBDF3, 0xBDF7, 0xBDFB, 0xBDFF, 0xBE03, 0xBE07, 0xBE0B, 0xBE0F,
        0xBE13,
        0xC0AB, 0xC0AF, 0xC0B3, 0xC0B7, 0xC0BB, 0xC0BF, 0xC0C3, 0xC0C7, 0xC0CB, 0xC0CF,
        0xC0D3, 0xC0D7, 0xC0DF, 0xC0E3, 0xC0E7, 0xC0EB, 0xC0EF, 0xC0F7, 0xC0FF, 0xC107,
        0xC10B, 0xC10F, 0xC113,
        0xC433, 0xC437, 0xC43B, 0xC43F, 0xC443, 0xC447, 0xC44B, 0xC44F, 0xC453, 0xC457,
        0xC45B, 0xC45F, 0xC463, 0xC47B,
        0xD7AF, 0xD7B3, 0xD7B7, 0xD7BB, 0xD7BF, 0xD7C7, 0xD7CB, 0xD7CF, 0xD7D3, 0xD7D7,
        0xD7DB, 0xD7DF, 0xD7E3, 0xD7E7, 0xD7EB, 0xD7EF, 0xD7F3, 0xD7F7, 0xD7FB, 0xD7FF,
        0xD80B, 0xD80F, 0xD813, 0xD817, 0xD81B, 0xD81F, 0xD823, 0xD827, 0xD82B, 0xD82F,
        0xD833,
        0xDA8F, 0xDA93, 0xDAAF, 0xDAB3, 0xDAE7, 0xDAEB,
        0xF63E, 0xF642, 0xF646, 0xF64A, 0xF64E, 0xF652, 0xF656, 0xF65A, 0xF65E, 0xF662,
        0xF666, 0xF66A, 0xF66E, 0xF672, 0xF676
    };

    /// <summary>
    /// The palette at the start of play: the common request (table 0), the stage table, then
    /// the HUD colours copied straight from ROM.
    /// </summary>
    public static byte[] Palette(SnesRom rom)
    {
        // Two bytes per colour for 256 colours, starting zeroed.
        var result = new byte[512];
        Palettes.Apply(result, Palettes.ReadList(rom, Palettes.RequestList(rom, 0)));
        Palettes.Apply(result, Palettes.ReadList(rom, Palettes.StageList(rom, StageIndex)));
        // Writes colours 29 to 31 (bytes 58 to 63) last, so they replace whatever the two lists
        // put there.
        for (int i = 0; i < HudColoursCount * 2; i++)
        {
            result[HudColoursFirst * 2 + i] = rom.Byte(HudColours >> 16, (HudColours & 0xFFFF) + i);
        }
        return result;
    }

    public static LoadedMemory LoadMemory(SnesRom rom)
    {
        var memory = new LoadedMemory();
        foreach (var common in CommonLoads)
        {
            LoadRoutines.Run(rom, LoadRoutines.Parse(rom, common.Start, common.End), memory);
        }
        LoadRoutines.Run(rom, LoadRoutines.Parse(rom, SetupStart, SetupEnd), memory);
        LoadRoutines.Run(rom, LoadRoutines.Parse(rom, LoaderStart, LoaderEnd), memory);
        return memory;
    }

    /// <summary>
    /// Copies the last 1024 bytes of bank 7E, 0xFC00 to 0xFFFF, so Wram7E must be at least 64 KiB
    /// long.
    /// </summary>
    public static byte[] Ground(LoadedMemory memory) => memory.Wram7E.AsSpan(0xFC00, 1024).ToArray();
}
