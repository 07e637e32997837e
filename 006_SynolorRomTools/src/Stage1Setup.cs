namespace Synolor.RomTools;

/// <summary>
/// Stage 1's setup: the loader range and the common loads before it, the palette requests, the
/// run-time colours and the sprite definitions checked against captures.
/// </summary>
public static class Stage1Setup
{
    /// The stage loader's range, and the common loads that run before it.
    public const int LoaderStart = 0x00F3AC, LoaderEnd = 0x00F450;
    /// <summary>
    /// These run in array order into one memory, before the loader. The range at 0x00B730 is a
    /// common load of every stage.
    /// </summary>
    public static readonly (int Start, int End)[] CommonLoads =
    [
        (0x00DDA5, 0x00DDC7),
        (0x00B730, 0x00B75B),
    ];

    /// The colour buffers the stage changes at run time.
    public static readonly int[] RunTimeColours = [29, 30, 31, 142];

    /// The sprite definitions a captured session was seen to use.
    public static readonly int[] SpriteDefinitionsSeen =
    [
        0x8785, 0x8949, 0x894D, 0x8951, 0x8955, 0x8959, 0x895D, 0x8961,
        0x8965, 0x8969, 0x896D, 0x8C25, 0x8C29, 0x8C2D, 0x8C31, 0x91C3,
        0x91C7, 0x91CB, 0x91E3, 0x91E7, 0x91EB, 0x91F3, 0x91F7, 0x91FB,
        0x91FF, 0x9203, 0x920B, 0x920F, 0x9213, 0x921B, 0x921F, 0x92B3,
        0x92C3, 0x92FB, 0x92FF, 0x9303, 0x9307, 0x930B, 0x930F, 0x9427,
        0x942B,
    ];
    /// <summary>
    /// The runs step by 4, one address per definition, so 0x8C19 + 4 × 10 is 0x8C41. An address can
    /// be listed twice: 0x8C25 comes from the first run and again on its own, and 0x9313 appears
    /// twice as well.
    /// </summary>
    public static readonly int[] EnemyDefinitions =
        [.. Enumerable.Range(0, 11).Select(i => 0x8C19 + 4 * i),
         .. Enumerable.Range(0, 12).Select(i => 0x91E3 + 4 * i),
         0x926B, 0x9283, 0x9277,
         0x9213, 0x921B, 0x921F, 0x9223, 0x9227, 0x922B, 0x922F, 0x9233, 0x9237,
         0x8C25, 0x8C29, 0x8C2D, 0x8C31,
         0x9313, 0x9317, 0x931B, 0x931F, 0x9323, 0x9327, 0x932B, 0x932F,
         .. Enumerable.Range(0, 16).Select(i => 0x929B + 4 * i),
         .. Enumerable.Range(0, 8).Select(i => 0x92DB + 4 * i),
         0x9373, 0x9377,
         0x928B, 0x928F, 0x9293, 0x9297,
         0x923F, 0x9243, 0x9247, 0x924B, 0x924F,
         0x91CF, 0x91D3, 0x91D7, 0x91DB,
         0x9257, 0x925B, 0x925F, 0x9263,
         0x9367, 0x936B, 0x936F,
         0x92FB, 0x92FF, 0x9303, 0x9307, 0x930B, 0x930F, 0x9313,
         0x937B, 0x937F, 0x9383, 0x9387, 0x938B, 0x938F, 0x9393, 0x9397,
         .. Enumerable.Range(0, 32).Select(i => 0x93A7 + 4 * i),
         0x8F13, 0x8F17, 0x8F1B, 0x8F1F,
         .. Enumerable.Range(0, 8).Select(i => 0x8F33 + 4 * i),
         0x8F63, 0x8F67, 0x8F6B,
         0x8F23, 0x8F27, 0x8F2B, 0x8F2F,
         .. Enumerable.Range(0, 16).Select(i => 0x8F6F + 4 * i),
         .. Enumerable.Range(0, 32).Select(i => 0x8E93 + 4 * i)];

    public static readonly int[] EnemySmallDefinitions = [0xDF3D, 0xDF41, 0xDF45];
    public static readonly int[] EnemyPieces = [0xDFD5, 0xDFD9];

    /// The player's object definitions: address, piece size, purpose
    /// and weapon.
    public static readonly (int Address, int PieceSize, string Purpose, int Weapon)[] PlayerObjectDefinitions =
    [
        (0xDF15, 8, "type 4 straight shot", 0),
        (0xDF19, 8, "type 5 side shot", 0),
        (0xDF1D, 8, "type 5 side shot", 0),
        .. Enumerable.Range(0, 8).Select(i => (0xDEFD + 4 * i, 8, "type 5 explosion / spark animation", 0)),
        .. Enumerable.Range(0, 11).Select(i => (0x888D + 4 * i, 16, "type 7 shot by height", 2)),
        .. Enumerable.Range(0, 16).Select(i => (0x87D5 + 4 * i, 16, "type 8 spread shot by angle", 3)),
        (0x8871, 16, "bomb", 7), (0x8875, 16, "bomb", 7), (0x8879, 16, "bomb trail", 7),
        (0x887D, 16, "bomb trail", 7), (0x8881, 16, "bomb trail", 7),
        (0x8885, 16, "bomb trail / blast", 7), (0x8889, 16, "blast fragment", 7),
        (0x8971, 16, "explosion spark", 0), (0x8975, 16, "explosion spark", 0),
        (0xDF39, 8, "explosion spark", 0), (0xDF49, 8, "explosion spark", 0),
        (0xDF4D, 8, "debris spark", 0), (0xDF51, 8, "debris spark", 0),
        (0x8839, 16, "type $0B explosion bomb", 6), (0x883D, 16, "type $0B explosion bomb", 6),
        .. Enumerable.Range(0, 12).Select(i => (0x8841 + 4 * i, 16, "type $10 fireball by its count", 6)),
        .. Enumerable.Range(0, 8).Select(i => (0x88B9 + 4 * i, 16, "type $0E cluster bomb (falling, spinning, bursting)", 9)),
        .. Enumerable.Range(0, 13).Select(i => (0xDFE1 + 4 * i, 8, "type $13 morning star orb", 10)),
        .. Enumerable.Range(0, 16).Select(i => (0x8D19 + 4 * i, 16, "type $14 needle by angle", 11)),
    ];

    /// The loadout of the captured runs.
    public static readonly int[] CaptureLoadout = [2, 3, 7];

    /// The loadout that carries a requested weapon: weapons 5 and 11 go in
    /// slot 0, weapon 10 in slot 1, weapons 6 and 9 in slot 2; any other
    /// weapon falls back to the captured loadout.
    public static int[] LoadoutFor(int weapon) => weapon switch
    {
        5 or 11 => [weapon, 3, 7],
        10      => [2, 10, 7],
        6 or 9  => [2, 3, weapon],
        _       => CaptureLoadout,
    };
    /// <summary>
    /// These are indexes for Palettes.RequestList. Palette applies list 0 first, and list 0x15 last
    /// and only when withScript is set.
    /// </summary>
    public const int RequestBeforeStage = 0;
    public const int RequestFromScript = 0x15;

    /// The brightness-table entry the stage 1 path uses.
    public const int BrightnessSetting = 2;

    /// <summary>
    /// Each call builds a fresh memory: the common loads in order, then the stage loader, so the
    /// loader's writes come last.
    /// </summary>
    public static LoadedMemory LoadMemory(SnesRom rom)
    {
        var memory = new LoadedMemory();
        foreach (var (start, end) in CommonLoads)
            LoadRoutines.Run(rom, LoadRoutines.Parse(rom, start, end), memory);
        LoadRoutines.Run(rom, LoadRoutines.Parse(rom, LoaderStart, LoaderEnd), memory);
        return memory;
    }

    /// CGRAM: the requested list, the stage's own list, then optionally the
    /// script's request.
    public static byte[] Palette(SnesRom rom, bool withScript = true)
    {
        // 512 bytes hold 256 colours of two bytes each. The lists are applied in this order onto
        // the same buffer.
        var cgram = new byte[0x200];
        Palettes.Apply(cgram, Palettes.ReadList(rom, Palettes.RequestList(rom, RequestBeforeStage)));
        Palettes.Apply(cgram, Palettes.ReadList(rom, Palettes.StageList(rom, 0)));
        // With withScript false, the result is the palette before the script's request.
        if (withScript)
            Palettes.Apply(cgram, Palettes.ReadList(rom, Palettes.RequestList(rom, RequestFromScript)));
        return cgram;
    }
}

/// <summary>
/// Stage 2's setup, the side view: its loader and setup ranges, screen layout, compressed blocks,
/// colours and sprite definitions.
/// </summary>
public static class Stage2Setup
{
    /// <summary>
    /// Selects Palettes.StageList entry 1; stage 1 passes 0.
    /// </summary>
    public const int StageIndex = 1;

    public const int LoaderStart = 0x00F451, LoaderEnd = 0x00F4F6;
    public const int SetupStart = 0x00DDDC, SetupEnd = 0x00DE82;
    public static readonly (int Start, int End)[] CommonLoads =
    [
        (0x00B730, 0x00B75B),
    ];

    /// The HUD colours copied from the ROM over colour buffers 28..31.
    public const int HudColours = 0x186F4, HudColoursFirst = 28, HudColoursCount = 4;
    public static readonly int[] RunTimeColours = [42, 43, 44, 45, 62, 63, 94, 104, 111, 142];

    /// The screen layout and the compressed blocks of the stage.
    public const int Bg1Map = 0x8000, Bg1Pages = 31;
    public const int Bg1Metatiles = 0xB000;
    public const int Bg2Map = 0x8F80, Bg2Pages = 14;
    public const int Bg2Metatiles = 0xC6E0;
    /// <summary>
    /// The star tiles are 16 bytes each, and StarTiles keeps the first 9, which is 144 bytes. From
    /// StarFirstTile 0xF7 they fill tiles 0xF7 to 0xFF, the top of a 256-tile range.
    /// </summary>
    public const int StarTilesBlock = 0xDFACF;
    /// <summary>
    /// StarMap reads 896 little-endian words from this block, 32 × StarRows (28), so the block must
    /// give at least 1792 bytes.
    /// </summary>
    public const int StarMapBlock = 0xEC31C;
    public const int StarFirstTile = 0x0F7, StarTileCount = 9, StarFirstRow = 4, StarRows = 28;
    public const int FixedPageBlock = 0xE8000;
    public const int SparksBlock = 0xAF65A;
    public const int ShipTilesBlock = 0xAE29D;
    public const int BossTilesBlock = 0xD9EC8;
    public const int BossTileBytes = 0x35C0;
    public const int BgTileWord = 0x0000, Bg2MapWord = 0x4000;

    /// The side-view object definitions: address, piece size, purpose
    /// and weapon.
    public static readonly (int Address, int PieceSize, string Purpose, int Weapon)[] SideViewDefinitions =
    [
        (0x8781, 16, "side-view ship ($02:B143)", 0),
        (0xDE9D, 8, "side-view ship's engine flame ($02:B2B2)", 0),
        (0xDEED, 8, "side-view type 4 straight shot", 0),
        (0xDEF1, 8, "side-view type 5 shot", 0), (0xDEF5, 8, "side-view type 5 shot", 0),
        .. Enumerable.Range(0, 4).Select(i => (0x879D + 4 * i, 16, "side-view type 7 shot by +16", 2)),
    ];

    /// The enemy definitions of the side-view stage.
    public static readonly int[] EnemyDefinitions =
    [
        36041, 36045, 36049, 36053,
        40647, 40651, 40655, 40659,
        .. Enumerable.Range(0, 12).Select(i => 40675 + 4 * i),
        .. Enumerable.Range(0, 6).Select(i => 40727 + 4 * i),
        .. Enumerable.Range(0, 12).Select(i => 40763 + 4 * i),
        .. Enumerable.Range(0, 6).Select(i => 40815 + 4 * i),
        .. Enumerable.Range(0, 81).Select(i => 41507 + 4 * i),
        41847, 41851,
    ];

    /// The enemy pieces of the side-view stage.
    public static readonly int[] EnemyPieces =
        [61225, 61229, 61233, 61373, 61377, 61381];

    public static LoadedMemory LoadMemory(SnesRom rom)
    {
        var memory = new LoadedMemory();
        foreach (var (start, end) in CommonLoads)
            LoadRoutines.Run(rom, LoadRoutines.Parse(rom, start, end), memory);
        // The setup range runs after the common loads and before the loader, and that order
        // decides which writes come last.
        LoadRoutines.Run(rom, LoadRoutines.Parse(rom, SetupStart, SetupEnd), memory);
        LoadRoutines.Run(rom, LoadRoutines.Parse(rom, LoaderStart, LoaderEnd), memory);
        return memory;
    }

    /// CGRAM: the requested list, the stage's own list, then the HUD colours.
    public static byte[] Palette(SnesRom rom)
    {
        var cgram = new byte[0x200];
        Palettes.Apply(cgram, Palettes.ReadList(rom, Palettes.RequestList(rom, 0)));
        Palettes.Apply(cgram, Palettes.ReadList(rom, Palettes.StageList(rom, StageIndex)));
        // Four colours are 8 bytes, written at bytes 56 to 63 (buffers 28 to 31). They are written
        // after both lists, so they are the final values there.
        for (int i = 0; i < HudColoursCount * 2; i++)
            cgram[HudColoursFirst * 2 + i] = rom.Byte(HudColours >> 16, (HudColours & 0xFFFF) + i);
        return cgram;
    }

    /// The ground data the loaders leave at $7E:FC00.
    public static byte[] Ground(LoadedMemory memory) =>
        memory.Wram7E.AsSpan(0xFC00, 0x400).ToArray();

    /// The star layer's map: 896 words.
    public static ushort[] StarMap(SnesRom rom)
    {
        byte[] data = Lz.Decompress(rom, StarMapBlock >> 16, StarMapBlock & 0xFFFF).Data;
        return Enumerable.Range(0, 896)
            .Select(i => (ushort)(data[i * 2] | data[i * 2 + 1] << 8))
            .ToArray();
    }

    /// The star layer's tiles.
    public static byte[] StarTiles(SnesRom rom) =>
        Lz.Decompress(rom, StarTilesBlock >> 16, StarTilesBlock & 0xFFFF).Data
          .AsSpan(0, StarTileCount * 16).ToArray();
}

/// Stage 3's setup: its loader ranges, compressed blocks, screen layout,
/// sprite uploads, colours and sprite definitions.
public static class Stage3Setup
{
    public const int StageIndex = 2;
    public const int LoaderStart = 0x00F4F6, LoaderEnd = 0x00F5AA;
    public const int SetupStart = 0x00DEF7, SetupEnd = 0x00DF63;
    /// <summary>
    /// These run in this order, before the setup range and the loader.
    /// </summary>
    public static readonly (int Start, int End)[] CommonLoads =
    [
        (0x00B730, 0x00B75B),
        (0x00DD33, 0x00DD8E),
        (0x00DEB0, 0x00DEEF),
    ];

    public const int FixedPageBlock = 0xF9DE2;
    /// <summary>
    /// The bounds are inclusive, so 0x9B to 0xFF is 101 tiles.
    /// </summary>
    public const int FixedTailFirstTile = 0x9B, FixedTailLastTile = 0xFF;

    /// The compressed screen layout: the two maps followed by the metatiles.
    public const int Bg1Map = 0x8000, Bg1MapEnd = Bg1Map + 140 * 0x40;
    /// <summary>
    /// Each map is a count times 0x40 bytes. BG1 runs from 0x8000 to 0xA300 (140 × 0x40 = 0x2300),
    /// BG2 from 0xA300 to 0xB700 (80 × 0x40 = 0x1400), and the metatiles follow at 0xB700.
    /// </summary>
    public const int Bg2Map = Bg1MapEnd, Bg2MapEnd = Bg2Map + 80 * 0x40;
    public const int Metatiles = Bg2MapEnd;

    /// The sprite tile uploads from the stage's sprite block: source offset,
    /// destination tile and tile count.
    public static readonly (int Source, int Destination, int Tiles)[] SpriteUploads =
        [(0, 136, 8), (512, 152, 40)];

    /// <summary>
    /// At 32 bytes per tile, SpriteUploads reads 256 bytes from offset 0 into tiles 136 to 143, and
    /// 1280 bytes from offset 512 into tiles 152 to 191.
    /// </summary>
    public const int SpriteTilesBlock = 0xFB180;

    /// <summary>
    /// Three colours are 6 bytes, written at bytes 58 to 63 (buffers 29 to 31) after both lists.
    /// </summary>
    public const int HudColours = 0x4C25F, HudColoursFirst = 29, HudColoursCount = 3;
    public static readonly int[] RunTimeColours = [40, 41, 42, 43, 44, 68, 69, 70, 142];

    public const int SkyTable = 0x1EFB04;
    public const int BgTileWord = 0x2000;

    /// The enemy definitions of the stage.
    public static readonly int[] EnemyDefinitions =
    [
        46087, 46135, 46139, 46143, 46147, 46151, 46155, 46159, 46163,
        46167, 46171, 46175, 46179, 46183,
        46187, 46191, 46195, 46199, 46203, 46207,
        46211, 46223, 46239, 46247, 46279,
        46291, 46295, 46299, 46303, 46307, 46311, 46315, 46319, 46323,
        46327, 46331, 46335, 46339, 46343, 46347, 46351, 46355, 46359,
        46363, 46367, 46375, 46391, 46395, 46407, 46423, 46427, 46443,
        46539, 46543, 46547, 46551, 46555, 46559, 46563, 46567, 46571,
        46575, 46579, 46583, 46587, 46591, 46595, 46599, 46603, 46607,
        46611, 46615, 46619, 46623, 46627, 46631, 46635, 46639, 46643,
        46647, 46651, 46655, 46659, 46667, 46671, 46675, 46679, 46683,
        46687, 46691, 46695, 46707, 46711, 46715, 46719, 46723, 46727,
        46731, 46735, 46739, 46743,
        57601, 57605, 57609, 57613,
        62334, 62338, 62342, 62346, 62350, 62354, 62358, 62362, 62366,
        62370, 62374, 62378, 62382, 62386, 62390, 62394, 62398, 62402,
        62406, 62410, 62414, 62418, 62422, 62426, 62430, 62434, 62438,
        62442, 62446, 62450, 62454, 62458, 62462, 62466, 62470, 62474,
        62478, 62482, 62486, 62490, 62494, 62498, 62502, 62506, 62510,
        62514, 62518, 62522, 62526, 62530, 62534, 62538, 62542, 62546,
        62550, 62554, 62558,
        46215, 46219, 46223, 46227, 46231, 46235, 46239, 46243,
        46371, 46375, 46379, 46383, 46387, 46391, 46395, 46399, 46403,
        46407, 46411, 46415, 46419, 46423, 46427, 46431,
    ];
    /// The pieces the composite sprites refer to.
    public static readonly int[] EnemyPieces = [57585, 57589, 57593, 57597];

    public static LoadedMemory LoadMemory(SnesRom rom)
    {
        var memory = new LoadedMemory();
        foreach (var (start, end) in CommonLoads)
            LoadRoutines.Run(rom, LoadRoutines.Parse(rom, start, end), memory);
        LoadRoutines.Run(rom, LoadRoutines.Parse(rom, SetupStart, SetupEnd), memory);
        LoadRoutines.Run(rom, LoadRoutines.Parse(rom, LoaderStart, LoaderEnd), memory);
        return memory;
    }

    /// CGRAM: the requested list, the stage's own list, then the HUD colours.
    public static byte[] Palette(SnesRom rom)
    {
        var cgram = new byte[0x200];
        Palettes.Apply(cgram, Palettes.ReadList(rom, Palettes.RequestList(rom, 0)));
        Palettes.Apply(cgram, Palettes.ReadList(rom, Palettes.StageList(rom, StageIndex)));
        for (int i = 0; i < HudColoursCount * 2; i++)
            cgram[HudColoursFirst * 2 + i] = rom.Byte(HudColours >> 16, (HudColours & 0xFFFF) + i);
        return cgram;
    }

    /// The ground data the loaders leave at $7E:FC00.
    public static byte[] Ground(LoadedMemory memory) =>
        memory.Wram7E.AsSpan(0xFC00, 0x400).ToArray();
}

/// Stage 4's setup: its sprite definitions, loader ranges, compressed blocks,
/// colours, screen layout and the animated water surface.
public static class Stage4Setup
{
    public const int StageIndex = 3;

    /// The enemy definitions and pieces of the stage.
    public static readonly int[] EnemyDefinitions =
    [
        .. Enumerable.Range(0, 110).Select(i => 39391 + 4 * i),
        .. Enumerable.Range(0, 55).Select(i => 42603 + 4 * i),
        57417, 57505,
    ];
    /// <summary>
    /// Seven pieces, 57445 to 57469 in steps of 4.
    /// </summary>
    public static readonly int[] EnemyPieces =
        [.. Enumerable.Range(0, 7).Select(i => 57445 + 4 * i)];

    public const int LoaderStart = 0x00F5AA, LoaderEnd = 0x00F640;
    public const int SetupStart = 0x00DF69, SetupEnd = 0x00E026;
    public static readonly (int Start, int End)[] CommonLoads =
    [
        (0x00B730, 0x00B75B), (0x00DD13, 0x00DD33), (0x00DD51, 0x00DD8E),
    ];

    /// The sprite tile uploads from the stage's sprite block: source offset,
    /// destination tile and tile count.
    public const int SpriteTilesBlock = 0x12EF32;
    public static readonly (int Source, int Destination, int Tiles)[] SpriteUploads =
        [(0, 136, 8), (512, 152, 40)];

    /// <summary>
    /// This is written in decimal; in hex it is 0x12CF7B.
    /// </summary>
    public const int FixedPageBlock = 1232763;
    /// <summary>
    /// These are the same blocks as Stage2Setup.ShipTilesBlock and SparksBlock.
    /// </summary>
    public const int ShipTilesBlock = 0xAE29D;
    public const int SparksBlock = 0xAF65A;

    /// The HUD colours copied from the ROM over colour buffers 28..31.
    public const int HudColours = 0x4BA65, HudColoursFirst = 28, HudColoursCount = 4;
    public static readonly int[] RunTimeColours = [81, 82, 83, 84, 85, 86, 113, 114, 115, 116, 117, 118, 142];

    /// The stage's compressed screen layout.
    public const int Bg1Map = 0x8000, Bg1Pages = 31;
    public const int Bg2Map = 0x9F00, Bg2Pages = 5;
    public const int Metatiles = 0xB000;
    public const int MapRows = 16;
    public const int BgTileWord = 0x1000, Bg2MapWord = 0x4800, Bg1MapWord = 0x0000;
    public const int LoadedBgTiles = 811;

    /// The animated water: the surface frame table, its rows and the tiles.
    public const int WaterSurface = 0x1EFBA6;
    /// <summary>
    /// WaterSurfaceFrameEntries reads 256 words, which over 4 frames is 64 each, the same count as
    /// WaterRows.
    /// </summary>
    public const int WaterSurfaceRow = 40, WaterSurfaceFrames = 4;
    public const int WaterBodyFirstRow = 42, WaterRows = 64;
    public const ushort WaterBodyEntry = 0x3CF7;
    /// <summary>
    /// WaterTiles takes 9 tiles of 16 bytes from byte 0xF7 × 16 = 3952 of the font block. These are
    /// tiles 0xF7 to 0xFF, the same range the star tiles use in stage 2.
    /// </summary>
    public const int WaterFirstTile = 0xF7, WaterTileCount = 9;
    public const int FontBlock = 0x68000;

    public static LoadedMemory LoadMemory(SnesRom rom)
    {
        var memory = new LoadedMemory();
        foreach (var (start, end) in CommonLoads)
            LoadRoutines.Run(rom, LoadRoutines.Parse(rom, start, end), memory);
        LoadRoutines.Run(rom, LoadRoutines.Parse(rom, SetupStart, SetupEnd), memory);
        LoadRoutines.Run(rom, LoadRoutines.Parse(rom, LoaderStart, LoaderEnd), memory);
        return memory;
    }

    /// CGRAM: the requested list, the HUD colours, then the stage's own list.
    public static byte[] Palette(SnesRom rom)
    {
        var cgram = new byte[0x200];
        Palettes.Apply(cgram, Palettes.ReadList(rom, Palettes.RequestList(rom, 0)));
        // Unlike stages 2 and 3, the HUD colours go in before the stage's own list, which is then
        // applied over them.
        for (int i = 0; i < HudColoursCount * 2; i++)
            cgram[HudColoursFirst * 2 + i] = rom.Byte(HudColours >> 16, (HudColours & 0xFFFF) + i);
        Palettes.Apply(cgram, Palettes.ReadList(rom, Palettes.StageList(rom, StageIndex)));
        return cgram;
    }

    /// The ground data the loaders leave at $7E:FC00.
    public static byte[] Ground(LoadedMemory memory) =>
        memory.Wram7E.AsSpan(0xFC00, 0x400).ToArray();

    /// The water surface's 256 map entries across its frames.
    public static ushort[] WaterSurfaceFrameEntries(SnesRom rom) =>
        Enumerable.Range(0, 256)
            .Select(i => (ushort)rom.Word(WaterSurface >> 16, (WaterSurface & 0xFFFF) + 2 * i))
            .ToArray();

    /// The water tiles, cut out of the font block.
    public static byte[] WaterTiles(SnesRom rom) =>
        Lz.Decompress(rom, FontBlock >> 16, FontBlock & 0xFFFF).Data
          .AsSpan(WaterFirstTile * 16, WaterTileCount * 16).ToArray();
}
