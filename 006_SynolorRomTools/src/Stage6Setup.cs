/*
 * Builds stage six's starting state from the ROM in two forms. LoadMemory replays the common
 * loads, the setup routine and two loader parts into one LoadedMemory, clearing a span of bank 7E
 * between the two parts. LoadBaseMemory takes that result and replays the stage script's tile-load
 * commands, up to a position limit, on top of it. Palette merges two palette lists, Ground slices
 * bank 7E, and the BG3 methods decompress tiles and a map from bank 0x19. The map and base
 * constants match the addresses StageMaps.Stage6 and Stage6Base read.
 */
namespace Synolor.RomTools;

/// <summary>
/// Static state installed by stage six's procedure before its generic request.
/// </summary>
public static class Stage6Setup
{
    /// <summary>
    /// Zero-based index for Palettes.StageList; LoadBaseMemory also passes the literal 5 to
    /// StageScript.Read.
    /// </summary>
    public const int StageIndex = 5;

    /// <summary>
    /// LoadMemory zeroes these 0x160 bytes of bank 7E, 0x9880 to 0x99DF, between the two loader
    /// parts.
    /// </summary>
    public const int SecondFill = 0x9880;
    public const int SecondFillBytes = 0x160;

    public const int SetupStart = 0xE0C1;
    public const int SetupEnd = 0xE169;

    public const int FixedPageBlock = 1_625_566;
    public const int ShipTilesBlock = 713_373;
    public const int SparksBlock = 718_426;
    /// <summary>
    /// Bg3TilesBlock and Bg3MapBlock are flat 24-bit addresses: 1_701_429 is 0x19F635 and 1_701_552
    /// is 0x19F6B0, the bank and offsets that Bg3Tiles and Bg3Map decompress from.
    /// </summary>
    public const int Bg3TilesBlock = 1_701_429;
    public const int Bg3MapBlock = 1_701_552;
    public const int Bg3FirstTile = 0xE0;
    public const int Bg3MapFirstRow = 4;
    public const int Bg3MapRows = 32;
    public const int FontBlock = 425_984;

    /// <summary>
    /// Bg1Map, Bg2Map, MapPages, Metatiles and MapRows are the values StageMaps.Stage6 passes to
    /// SideView.
    /// </summary>
    public const int Bg1Map = 0x8000;
    public const int Bg2Map = 0x8F80;
    public const int MapPages = 12;
    public const int Metatiles = 0xB000;
    public const int MapRows = 16;

    public const int BgTileWord = 0x2000;
    public const int Bg1MapWord = 0x0000;
    public const int Bg2MapWord = 0x1000;

    public const int LoadedBgTiles = 0x27B;

    /// <summary>
    /// Script position limit: LoadBaseMemory replays only the load commands whose Position is at or
    /// below this value.
    /// </summary>
    public const int BaseLoadsUntil = 0xF3C;
    public const int BaseTileWord = 0x1000;
    public const int BaseBg1MapWord = 0x0000;
    public const int BaseBg2MapWord = 0x0800;
    /// <summary>
    /// BaseFirstPage, the two page counts, BaseMapRows and BaseMetatiles are the values
    /// StageMaps.Stage6Base passes to SideViewFrom.
    /// </summary>
    public const int BaseFirstPage = 15;
    public const int Bg1BasePages = 27;
    public const int Bg2BasePages = 3;
    public const int BaseMetatiles = 0xB000;

    /// <summary>
    /// Added to Bg1Map this gives 0x8D80, the bg2 map start used in StageMaps.Stage6Base.
    /// </summary>
    public const int Bg2BaseOffset = 0xD80;
    public const int BaseMapRows = 8;

    public static readonly int[] RunTimeColours =
    {
        46, 47, 49, 50, 51, 52, 53, 63, 72, 73, 74, 75, 78, 79, 110, 111, 142, 235, 236
    };

    /// <summary>
    /// Run in order by LoadMemory, with the SecondFill clear between them.
    /// </summary>
    public static readonly (int Start, int End)[] LoaderParts =
    {
        (0xF6DF, 0xF73D),
        (0xF755, 0xF76C)
    };

    public static readonly (int Start, int End)[] CommonLoads =
    {
        (0xB730, 0xB75B),
        (0xDD13, 0xDD33),
        (0xDD51, 0xDD8E)
    };

    public static readonly int[] EnemyDefinitions =
    {
        0xC4FB, 0xC4FF, 0xC503, 0xC507, 0xC50B, 0xC50F, 0xC513, 0xC517, 0xC51B, 0xC51F,
        0xC523, 0xC527, 0xC52B, 0xC52F, 0xC533, 0xC537, 0xC53B, 0xC543, 0xC547, 0xC54B,
        0xC54F, 0xC553, 0xC557, 0xC55B, 0xC55F, 0xC563, 0xC567, 0xC56B, 0xC56F, 0xC573,
        0xC577, 0xC57B, 0xC57F, 0xC583, 0xC587, 0xC58B, 0xC58F, 0xC593, 0xC597, 0xC59B,
        0xC59F, 0xC5A3, 0xC5A7, 0xC5AB, 0xC5AF, 0xC5B3, 0xC5B7, 0xC5BB, 0xC5BF, 0xC5C3,
        0xC5C7, 0xC5CB, 0xC5CF, 0xC5D3, 0xC5D7, 0xC5DB,
        0xC84B, 0xC84F, 0xC853, 0xC857, 0xC85F, 0xC863, 0xC867, 0xC86B, 0xC86F, 0xC873,
        0xC877, 0xC87B, 0xC87F, 0xC883, 0xC887, 0xC88B, 0xC88F, 0xC893, 0xC897, 0xC89B,
        0xC89F, 0xC8A3, 0xC8A7, 0xC8AB, 0xC8AF, 0xC8B3, 0xC8B7, 0xC8BB, 0xC8BF, 0xC8C3,
        0xC8C7, 0xC8CB, 0xC8CF, 0xC8D3, 0xC8D7, 0xC8DB, 0xC8DF, 0xC8E3, 0xC8E7, 0xC8EB,
        0xC8EF, 0xC8F3,
        0xC8FF, 0xC903, 0xC90F, 0xC913, 0xC91F, 0xC923, 0xC927, 0xC92B, 0xC92F, 0xC933,
        0xC937, 0xC93B, 0xC93F, 0xC943, 0xC947, 0xC94B, 0xC94F, 0xC953, 0xC967, 0xC96B,
        0xC96F, 0xC983, 0xC987, 0xC98B, 0xC98F, 0xC993, 0xC997, 0xC99B, 0xC99F, 0xC9A3,
        0xC9A7, 0xC9AB, 0xC9AF, 0xC9B3, 0xC9B7, 0xC9BB, 0xC9C7, 0xC9CB, 0xC9CF, 0xC9D3,
        0xC9D7, 0xC9DB, 0xC9DF, 0xC9E3, 0xC9E7, 0xC9F3, 0xC9F7, 0xC9FB, 0xC9FF, 0xCA03,
        0xCA07, 0xCA0B, 0xCA0F, 0xCA13, 0xCA17, 0xCA1B, 0xCA1F, 0xCA23, 0xCA3B, 0xCA3F,
        0xCA43, 0xCA47, 0xCA4B, 0xCA4F, 0xCA5B, 0xCA5F, 0xCA63, 0xCA67, 0xCA6B, 0xCA6F,
        0xCA73, 0xCA77, 0xCA7B, 0xCA7F, 0xCA83, 0xCA87, 0xCA8B, 0xCA8F, 0xCA93, 0xCA97,
        0xCA9B, 0xCA9F, 0xCAA3, 0xCAA7, 0xCAAB, 0xCAB7, 0xCABB, 0xCABF, 0xCAC3, 0xCAC7,
        0xCACB, 0xCACF, 0xCAD3, 0xCAD7, 0xCADF, 0xCAE3, 0xCAE7, 0xCAEB, 0xCAEF, 0xCAF3,
        0xCAF7, 0xCAFB, 0xCAFF, 0xCB03, 0xCB07, 0xCB0B, 0xCB0F, 0xCB13, 0xCB17, 0xCB1B,
        0xCB1F, 0xCB23, 0xCB27, 0xCB2B, 0xCB2F, 0xCB33, 0xC95F, 0xCB37, 0xCB3B, 0xCB3F,
        0xCB43, 0xCB47, 0xCB4B, 0xCB5B, 0xCB5F, 0xCB63, 0xCB67, 0xCB6B, 0xCB6F, 0xCB73,
        0xCB77, 0xCB7B, 0xCB7F, 0xCB83, 0xCB87, 0xCB8B, 0xCB8F, 0xCB93, 0xCB97, 0xCBC3,
        0xCBC7, 0xCBCB, 0xCBCF, 0xCBD3, 0xCBDB, 0xCBDF, 0xCBE3, 0xCBE7, 0xCBEB, 0xCBEF,
        0xCBF3, 0xCBF7, 0xCBFB, 0xCBFF, 0xCC03, 0xCC07, 0xCC0B, 0xCC0F, 0xCC13, 0xCC1B,
        0xCC1F, 0xCC23, 0xCC27, 0xCC2B, 0xCC2F, 0xCC33,
        0xD2DF, 0xD2F3, 0xD2F7, 0xD2FB, 0xD2FF, 0xD303, 0xD307, 0xD30B, 0xD30F, 0xD313,
        0xD317, 0xD31B, 0xD31F, 0xD323, 0xD327, 0xD32B, 0xD32F, 0xD333, 0xD337, 0xD33B,
        0xD33F, 0xD343, 0xD347, 0xD34B, 0xD34F, 0xD353, 0xD357, 0xD35B, 0xD35F, 0xD363,
        0xD367, 0xD36B, 0xD36F, 0xD373, 0xD377, 0xD37B, 0xD37F, 0xD383, 0xD387, 0xD38B,
        0xD38F, 0xD393, 0xD397, 0xD39B, 0xD39F, 0xD3A3, 0xD3A7, 0xD3AB, 0xD3AF, 0xD3B3,
        0xD3B7, 0xD3BB, 0xD3BF, 0xD3C3, 0xD3C7, 0xD3CB, 0xD3CF, 0xD3D3, 0xD3D7, 0xD3DB,
        0xD3DF, 0xD3E3,
        0xDF21, 0xDF25, 0xDF29, 0xDF2D,
        0xD3E7, 0xD3EB, 0xD3EF, 0xD3F3, 0xD3F7, 0xD3FB, 0xD3FF, 0xD403, 0xD407, 0xD40B,
        0xD40F, 0xD413, 0xD417, 0xD41B, 0xD41F, 0xD423, 0xD427, 0xD42B, 0xD42F, 0xD433,
        0xD437, 0xD43B, 0xD43F, 0xD443,
        0xDEA9, 0xDEAD, 0xDEB1, 0xDF31, 0xDF35, 0xC85B, 0xC53F, 0xC963, 0xC973, 0xC977,
        0xC97B, 0xC97F, 0xCA27, 0xCA2B, 0xCA2F, 0xCA33, 0xCA37, 0xCA53, 0xCA57, 0xCBD7,
        0xCADB, 0xD2EF
    };

    public static LoadedMemory LoadBaseMemory(SnesRom rom)
    {
        // Starts from the full LoadMemory result, so the commands below act on top of whatever the
        // routines left.
        var memory = LoadMemory(rom);
        // Keeps commands 6, 7, 8 and 0x10 at or before BaseLoadsUntil and replays them by
        // position; OrderBy is stable, so records at the same position keep their script order.
        foreach (var record in StageScript.Read(rom, 5).Where(r => r.IsCommand)
            .Where(r => r.Command is 6 or 7 or 8 or 0x10 && r.Position <= Stage6Setup.BaseLoadsUntil)
            .OrderBy(r => r.Position))
        {
            // Command 0x10 loads nothing: it zeroes bank 7F from 0x8000 to 0x9FFF and moves to the
            // next record.
            if (record.Command == 0x10)
            {
                Array.Clear(memory.Wram7F, 0x8000, 0x2000);
                continue;
            }
            // The argument's high byte picks the TileLoads entry; Buffer is a 24-bit address whose
            // top byte picks the WRAM bank.
            var load = TileLoads.Read(rom, record.CommandArgument);
            var destination = memory.Wram(load.Buffer >> 16);
            // A zero source skips decompression, but for commands 7 and 8 the buffer's current
            // contents are still copied to VRAM below.
            if (load.Source != 0)
            {
                // Source carries the bank in its top byte; the data lands at Buffer's low 16 bits.
                var lz = Lz.Decompress(rom, load.Source >> 16, load.Source & 0xFFFF).Data;
                Array.Copy(lz, 0, destination, load.Buffer & 0xFFFF, lz.Length);
            }
            // Command 6 only fills the WRAM buffer; commands 7 and 8 also copy it to VRAM and mark
            // those bytes written.
            if (record.Command != 6)
            {
                // VramWord is a word address, so the byte offset is twice it, and the count is
                // clipped at the 64 KiB end. For example, VramWord 0x7C00 gives offset 0xF800 and
                // allows at most 0x800 bytes.
                var n = Math.Min(load.Bytes, 0x10000 - 2 * load.VramWord);
                Array.Copy(destination, load.Buffer & 0xFFFF, memory.Vram, 2 * load.VramWord, n);
                Array.Fill(memory.VramWritten, true, 2 * load.VramWord, n);
            }
        }
        return memory;
    }

    public static LoadedMemory LoadMemory(SnesRom rom)
    {
        var memory = new LoadedMemory();
        foreach (var common in Stage6Setup.CommonLoads)
        {
            var parsed = LoadRoutines.Parse(rom, common.Start, common.End);
            LoadRoutines.Run(rom, parsed, memory);
        }
        var setup = LoadRoutines.Parse(rom, Stage6Setup.SetupStart, Stage6Setup.SetupEnd);
        LoadRoutines.Run(rom, setup, memory);

        var first = LoadRoutines.Parse(rom, Stage6Setup.LoaderParts[0].Start, Stage6Setup.LoaderParts[0].End);
        LoadRoutines.Run(rom, first, memory);

        // Runs after the first loader part, so anything that part wrote in this span is zeroed
        // before the second part runs.
        Array.Clear(memory.Wram7E, Stage6Setup.SecondFill, Stage6Setup.SecondFillBytes);

        var second = LoadRoutines.Parse(rom, Stage6Setup.LoaderParts[1].Start, Stage6Setup.LoaderParts[1].End);
        LoadRoutines.Run(rom, second, memory);
        return memory;
    }

    /// <summary>
    /// The level's colours at the instant play begins: the common request (table 0), then
    /// the stage's table.
    /// </summary>
    public static byte[] Palette(SnesRom rom)
    {
        // Unlike stage five, no HUD colours are copied after the two lists.
        var result = new byte[512];
        Palettes.Apply(result, Palettes.ReadList(rom, Palettes.RequestList(rom, 0)));
        Palettes.Apply(result, Palettes.ReadList(rom, Palettes.StageList(rom, Stage6Setup.StageIndex)));
        return result;
    }

    /// <summary>
    /// The last 1024 bytes of bank 7E, as in stage five.
    /// </summary>
    public static byte[] Ground(LoadedMemory memory) => memory.Wram7E.AsSpan(0xFC00, 1024).ToArray();

    /// <summary>BG3's tiles and map at start.</summary>
    public static byte[] Bg3Tiles(SnesRom rom) => Lz.Decompress(rom, 0x19, 0xF635).Data;

    /// <summary>
    /// Reads 1024 little-endian words (a 32 by 32 map), so the decompressed data must hold at least
    /// 2048 bytes or the indexing throws.
    /// </summary>
    public static ushort[] Bg3Map(SnesRom rom)
    {
        var bytes = Lz.Decompress(rom, 0x19, 0xF6B0).Data;
        return [.. Enumerable.Range(0, 1024).Select(i => (ushort)(bytes[2 * i] | bytes[2 * i + 1] << 8))];
    }
}
