// Stand-in for the asset pack built from a player's ROM: the six stages from made-up data. Top view
// 1, 3 and 5 (5 with its lava), side view 2 and 6 (6 with the base part's layers and phases), the
// flooded stage 4 with its water layer; each with small maps of four box-pattern metatiles and a
// script that places some of the stage's own enemy types and, at the end, the stage's boss.
using Synolor.Assets.Pack;
using static Synolor.Stubs.MadeUp;

namespace Synolor.Stubs;

public static class MadeUpStages
{
    /// <summary>Each stage's boss type, as the game's logic knows them.</summary>
    public static readonly int[] Bosses = [0x3A, 0x71, 0x41, 0x7E, 0x5B, 0xBA];

    /// <summary>
    /// Each stage's own enemies the script places before the boss: (type, argument). The argument
    /// is what the placement reads: an X or Y pixel in the low byte, the variant in the high byte.
    /// </summary>
    public static readonly (int Type, int Argument)[][] Enemies =
    [
        [(0xA0, 0x0060), (0x76, 0x00A0), (0x88, 0x0080), (0x4F, 0x0050), (0x8D, 0x00B0), (0x84, 0x0070), (0x4C, 0x0080), (0x8C, 0x0040), (0x87, 0x0090),
         (0xA1, 0x0060), (0x2C, 0x0080), (0x64, 0x0070), (0xA2, 0x0090), (0x60, 0x0080), (0x77, 0x0050)],
        [(0x17, 0x0050), (0x7A, 0x0070), (0x7D, 0x0090), (0x79, 0x0060), (0x27, 0x0080), (0x75, 0x00A0), (0x7C, 0x0170), (0x7B, 0x0001), (0x83, 0x0080),
         (0x86, 0x0080), (0xA5, 0x0070), (0x81, 0x0090), (0x85, 0x0080), (0xA3, 0x0060)],
        [(0x4B, 0x0060), (0xDF, 0x0080), (0xDB, 0x00A0), (0x52, 0x0070), (0x38, 0x0090), (0xC5, 0x0160), (0xD8, 0x0270),
         (0xDD, 0x0080), (0xD4, 0x0070), (0x55, 0x0090), (0x54, 0x0060)],
        [(0x17, 0x0050), (0x7A, 0x0070), (0x79, 0x0060), (0x7C, 0x0070), (0x58, 0x0180)],
        [(0x9E, 0x0060), (0xA7, 0x0080), (0xDE, 0x00A0), (0x9C, 0x0070), (0xA8, 0x0090), (0x96, 0x4060), (0x97, 0x0150),
         (0xDC, 0x0080), (0xA9, 0x0070), (0x50, 0x0090), (0xE1, 0x0060)],
        [(0x23, 0x0080), (0xCF, 0x0090), (0x22, 0x0060), (0x33, 0x6001), (0xD6, 0x0070), (0x2F, 0x0080), (0xD7, 0x0170)],
    ];

    /// <summary>
    /// What each script places once, after the first wave of its enemies: the mid bosses (the boss
    /// rush's first fights) and stage 6's two hulls (argument 0 the first, bit 6 the second).
    /// </summary>
    public static readonly (int Type, int Argument)[][] Once =
    [
        [(0x2B, 0x0080)], [], [(0x92, 0x0080)], [], [], [(0x95, 0x0000), (0x95, 0x0040), (0x24, 0x0080)],
    ];

    /// <summary>The boss rush's song for each stage's boss: the script's sound set (command 1) and push (command 2).</summary>
    public static readonly (int Set, int Push)[] Songs = [(9, 0x56), (10, 0x57), (11, 0x58), (12, 0x59), (13, 0x5A), (14, 0x54)];

    public static void Write(PackWriter w)
    {
        var chr = new SortedDictionary<string, ChrSheetInfo>(StringComparer.Ordinal)
        {
            ["bg"] = Sheet(w, "stage-bg", 256, 4),
            ["obj"] = Sheet(w, "stage-obj", 512, 4),
            ["bg3"] = Sheet(w, "stage-bg3", 64, 2),
            // The sprite page's fixed half (tiles 256-511): shots, explosions.
            ["obj-fixed"] = Sheet(w, "stage-obj-fixed", 256, 4),
        };
        var mode7 = Sheet(w, "stage-mode7", 256, 8);
        for (int n = 1; n <= 6; n++)
        {
            // Stage 2's boss is a mode-7 picture with its own 8 bpp characters.
            var stageChr = new SortedDictionary<string, ChrSheetInfo>(chr, StringComparer.Ordinal);
            if (n == 2) stageChr["boss-mode7"] = mode7;
            Stage(w, n, stageChr);
        }
        RootSprites(w);
        w.WriteJson("frames.json", new FramesFile(
            "Made up: no sprite definitions; a missing one is drawn as page-0 tiles 0, 1, 16 and 17.", []));
        w.WriteJson("tables.json", new ObjectTablesFile(
            "Made up: sine tables by angle (0-255 a full turn) as signed 8.8 speeds, and a flat perspective by Y high byte.",
            Sine(512), Sine(256), Sine(128), [.. Enumerable.Range(0, 256)]));
    }

    static List<int> Sine(double amplitude)
        => [.. Enumerable.Range(0, 256).Select(a => (int)Math.Round(amplitude * Math.Sin(a * Math.PI / 128)))];

    static void Stage(PackWriter w, int n, SortedDictionary<string, ChrSheetInfo> chr)
    {
        string name = "stage" + n, dir = $"stages/{name}/";
        bool side = n is 2 or 4 or 6, water = n == 4, six = n == 6;
        // Top view: 16 metatiles (64 tiles) wide for the ground look-ups, 64 rows, read upward from
        // the last row. Side view: 32 wide, 16 rows (the water stage and stage 6 need 16).
        int width = side ? 32 : 16, rows = side ? 16 : 64;
        var names = six ? new[] { "bg1", "bg2", "base-bg1", "base-bg2" } : new[] { "bg1", "bg2" };
        var layers = names.Select((layer, i) => Layer(w, dir, layer, i, width, rows, side)).ToList();
        var loads = new List<TileLoadInfo>
        {
            new(1, TileLoadInfo.Bg, 256, 64, "bg", "made up"),
            new(2, TileLoadInfo.Obj, 128, 32, "obj", "made up"),
        };
        // Stage 6's base reads its characters from tile 256 on (its own set): the sheet there.
        if (six) loads.Add(new(3, TileLoadInfo.Bg, 0, 256, "bg", "made up: the base's characters"));
        var stage = new StageFile(name, Palette(w, name, n), "script.json", chr, layers,
            Scroll: "scroll.json", Ground: "ground.json", TileLoads: loads, Index: n - 1,
            View: side ? StageFile.Side : StageFile.Top, Sprites: null, Bg3: side ? "bg3.json" : null);
        w.WriteJson(dir + "stage.json", stage);
        w.WriteJson(dir + "script.json", Script(n));
        w.WriteJson(dir + "ground.json", new GroundFile(
            "Made up: no tile stops shots (tile 0 must stay 0).", [.. new int[1024]],
            [new GroundLoadInfo(1, 16, [0, 0, 0, 0], "made up")]));
        if (side)
        {
            w.WriteJson(dir + "scroll.json", SideScroll(n));
            w.WriteJson(dir + "bg3.json", Bg3(water));
        }
        else
            w.WriteJson(dir + "scroll.json", TopScroll(n));
    }

    static StageLayerInfo Layer(PackWriter w, string dir, string name, int index, int width, int rows, bool side)
    {
        // Four metatiles, 0-3, each 16 tiles of the dim palette row, so the sprites stand out; the
        // map never holds an empty cell.
        var metatiles = Enumerable.Range(0, 4).Select(m => new MetatileEntry(m,
            [.. Enumerable.Range(0, 16).Select(i => Entry(16 * (4 * index + m) + i, 7, index == 0 && m == 3))])).ToList();
        w.WriteJson($"{dir}{name}-metatiles.json", new MetatileFile(0, metatiles));
        var data = new List<long>();
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < width; column++)
            {
                int m = index == 0 ? ((column / 2 + row / 2) % 3 == 0 ? 1 : (column + row) % 2 == 0 ? 0 : 2) + (row % 8 == 7 ? 1 : 0)
                                   : (column * 3 + row * 5) % 4;
                data.Add((m & 3) + 1 + ((column + row) % 5 == 0 ? StageGrid.FlipHorizontal : 0));
            }
        w.WriteJson($"{dir}{name}.tmj", new TiledMap("map", "1.10", "orthogonal", "right-down", width, rows, 32, 32, false, 2, 1,
            [new TiledLayer(1, name, "tilelayer", width, rows, 0, 0, 1.0, true, data)], []));
        return new StageLayerInfo(name, name + ".tmj", name + "-metatiles.json", "bg", width, rows,
            side ? 0 : rows - 1, "Made up: four box-pattern metatiles.", side ? StageLayerInfo.Right : StageLayerInfo.Up);
    }

    static ScriptFile Script(int n)
    {
        var records = new List<ScriptEntry>();
        int address = 0x8000 + 0x100 * n;
        void Add(int position, string kind, int type, int argument)
        {
            byte[] bytes = [(byte)position, (byte)(position >> 8), (byte)type, (byte)argument, (byte)(argument >> 8)];
            records.Add(new ScriptEntry($"$1C:{address:X4}", position, 0, kind, type, argument, Convert.ToHexString(bytes)));
            address += bytes.Length;
        }
        // The boss's song: its set, then its start.
        void Song(int stage, int at)
        {
            Add(at, "command", 1, Songs[stage - 1].Set);
            Add(at, "command", 2, Songs[stage - 1].Push);
        }
        Add(0, "command", 0, 0x11);
        Add(4, "command", 9, 1);
        Add(8, "command", 1, n);
        Add(12, "command", 5, 0x15);
        Add(16, "command", 8, 1);
        Add(24, "command", 10, 1);
        int position = 96;
        // Each enemy twice, a wave apart, with the stage's once-only ones between, then the boss.
        for (int round = 0; round < 2; round++)
        {
            if (round == 1)
            {
                // Stage 6's hulls come in section $95 (command 28, bit 0).
                if (n == 6) Add(position, "command", 28, 1);
                foreach (var (type, argument) in Once[n - 1])
                {
                    // Stage 6's song comes with its machine, the rush's fight there.
                    if (type == 0x24) Song(n, position);
                    Add(position, "object", type, argument);
                    position += 96;
                }
            }
            foreach (var (type, argument) in Enemies[n - 1])
            {
                Add(position, "object", type, argument);
                position += 48;
            }
        }
        // Stage 6 loads its base's characters and turns into its base (command 16) four steps before
        // its phases' base start, where the main map's columns run out, and meets its boss there.
        if (n == 6) { Add(BaseStart - 4, "command", 8, 3); Add(BaseStart - 4, "command", 16, 0); position = BaseStart + 0x200; }
        if (n != 6) Song(n, position);
        // Stage 2's boss walks in while the scroll moves and waits for it to stop; the others
        // come once the ramp (command 24) is stopping it, 16 pixels on.
        if (n == 2) Add(position, "object", Bosses[n - 1], 0x0080);
        Add(n == 2 ? position + 192 : position, "command", 24, 0);
        // The boss's own set-up: stage 3's waits for BG2 to stop, stage 5's lava runs gate 3,
        // stage 4's water shows the boss picture (request 12).
        if (n == 3) Add(position + 8, "command", 20, 0);
        if (n == 5) Add(position + 8, "command", 9, 3);
        if (n == 4) Add(position + 8, "command", 26, 12);
        if (n != 2) Add(position + 12, "object", Bosses[n - 1], 0x0080);
        return new ScriptFile($"Made up: stage {n}'s script, some of its own enemies and at the end its boss ${Bosses[n - 1]:X2}.", records);
    }

    /// <summary>Stage 6's base start: the main map is 32 metatile columns of 32 pixels.</summary>
    const int BaseStart = 0x400;

    // Ramp 0 (the script's command 24 before the boss) slows the scroll from 0x100 to a stop;
    // a ramp ends only when the speed meets its target exactly.
    static readonly List<SpeedRampEntry> Ramps = [new(0, 0xFFF8), new(0x200, 8)];

    static ScrollFile TopScroll(int n)
    {
        // Flat: the renderer adds the line itself, so a curve of zeros shows the map unbent.
        var lines = Enumerable.Range(0, 224).ToList();
        List<int> flat = [.. new int[224]];
        LavaFile? lava = n == 5
            ? new LavaFile([.. Enumerable.Range(0, 5).Select(i => Bgr(31, 10 + 4 * i, 2))],
                [.. Enumerable.Range(0, 5).Select(i => Bgr(24 + i, 4 + 3 * i, 0))],
                [.. Enumerable.Range(0, 5).Select(i => Bgr(28 - i, 16 - 3 * i, 0))], 96, 0, 0, 0)
            : null;
        return new ScrollFile($"Made up: stage {n}'s top-view scroll, flat curves.", 0, 0,
            [new ScrollLayer("bg1", flat, 0x100, 0x100), new ScrollLayer("bg2", flat, 0x100, 0x80)],
            64, Ramps,
            [.. lines.Select(l => Bgr(2, 2, 8 + l / 16))], [.. new int[224]],
            15, 2, 0, 0, 0, "bg2", 0, 0, true, false, lava);
    }

    static SideScrollFile SideScroll(int n)
        => new($"Made up: stage {n}'s side-view scroll.",
            [new SideScrollLayer("bg1", 0x100, 0x100), new SideScrollLayer("bg2", 0x100, 0x80)],
            // The stars: 19 lines from line 24 (the logic's star lines), stage 2's only.
            64, Ramps, 15, 2, 128, n == 2 ? 19 : 1, 24,
            [.. Enumerable.Range(0, 224).Select(l => Bgr(2, 4 + l / 16, 10 + l / 16))], "bg1", 24,
            FetchShift: n == 4 ? 1 : 2, Bg2StopDistance: 0,
            CameraStart: n == 4 ? 0x60 : null,
            WaterColours: n == 4 ? [.. Enumerable.Range(0, 16).Select(i => Bgr(2, 8 + i, 16 + i))] : null!,
            Phases: n == 6 ? new Stage6PhaseData(BaseStart, 0x100, 0x80, 0x700, 0x80, 0, 0x100, 0x800, 0x4000) : null!);

    static Bg3File Bg3(bool water)
    {
        // Stars on the side stages, a water band of 8 rows on the flooded one (rows 48-55 of 64).
        const int columns = 32;
        int rows = water ? 8 : 4, firstRow = water ? 48 : 2;
        List<int> Rows(int phase) => [.. Enumerable.Range(0, rows * columns).Select(i =>
            water ? Entry(8 + (i + phase) % 8, 1) : (i * 7 + phase) % 11 == 0 ? Entry(1 + i % 4, 2) : 0)];
        return new Bg3File(water ? "Made up: the water band and its waves." : "Made up: a few stars.",
            "bg3", 0, firstRow, columns, rows, Rows(0), water ? 64 : 32,
            water ? new Bg3Animation(firstRow, rows, 8, 0, [.. Enumerable.Range(0, 4).Select(Rows)], "Made up: four wave frames.") : null);
    }

    static void RootSprites(PackWriter w)
        => w.WriteJson("sprites.json", new SpritesFile(
            "Made up: ship frame n streams sheet tiles first..+7 and first+16..+23; weapon id uses 32 tiles; the enemy cycle 13 frames of 36 tiles.",
            [.. Enumerable.Range(0, 22).Select(f => new ShipFrameEntry(f, "obj", 32 * (f % 4) + 8 * (f / 4 % 2)))],
            [new SpriteUpload(64, 32, "obj", 128)],
            [.. Enumerable.Range(1, 11).Select(id => new WeaponGraphics(id, "obj"))],
            new EnemyCycle("obj", 13, 36, 192, 34, 240)));
}
