// Stand-in for the asset pack built from a player's ROM: every screen from made-up data. The logo
// (with logo.json), the intro (seven scenes, the last in mode 7), the title with its fly-in, set-up,
// weapon select (selection.json), continue (countdown.json), game over, the ending (four scenes),
// texts.json with every table the pictures read, the demos and the HUD.
using Synolor.Assets.Pack;
using static Synolor.Stubs.MadeUp;

namespace Synolor.Stubs;

public static class MadeUpScreens
{
    // Shared sheets: 1024 4 bpp background tiles, a 2 bpp font (also the HUD's), 256 sprite tiles
    // for either page, and 256 8 bpp tiles for the mode-7 scenes.
    static ChrSheetInfo _bg = null!, _font = null!, _obj = null!, _mode7 = null!;
    static readonly SortedDictionary<string, List<TextRunInfo>> Records = new(StringComparer.Ordinal);
    static readonly List<TextTableInfo> Tables = [];

    public static void Write(PackWriter w)
    {
        Records.Clear();
        Tables.Clear();
        _bg = Sheet(w, "menu-bg", 1024, 4);
        _font = Sheet(w, "font", 256, 2);
        _obj = Sheet(w, "menu-obj", 256, 4);
        _mode7 = Sheet(w, "mode7", 256, 8);
        Logo(w);
        Title(w);
        Setup(w);
        Weapon(w);
        Continue(w);
        Intro(w);
        Ending(w);
        Demos(w);
        Hud(w);
        Tables.Add(new TextTableInfo("demoPushStart", "$00:0000", [], "Made up: PUSH START on the HUD's row 2 during a demo.", [Chars("PUSH START")]));
        w.WriteJson("texts.json", new TextsFile("Made up: text runs (a character below 65536 is ORed with the caller's base) and the tables the menus choose from.", Records, Tables));
    }

    // --- pieces ---------------------------------------------------------------------------

    /// <summary>Font tiles: letters at their ASCII codes, digits from $60 (where the title's
    /// credit and the continue countdown draw them), space 0.</summary>
    static List<int> Chars(string text) => [.. text.Select(c => c switch
    {
        >= 'A' and <= 'Z' => (int)c,
        >= '0' and <= '9' => 0x60 + c - '0',
        '>' => 0x3E,
        _ => 0,
    })];

    static string Text(string key, int word, string text)
    {
        Records[key] = [new TextRunInfo(word, Chars(text))];
        return key;
    }

    static SortedDictionary<string, ChrSheetInfo> Chr(params (string Key, ChrSheetInfo Sheet)[] sheets)
    {
        var chr = new SortedDictionary<string, ChrSheetInfo>(StringComparer.Ordinal);
        foreach (var (key, sheet) in sheets) chr[key] = sheet;
        return chr;
    }

    /// <summary>A layer filled with a quiet checkerboard of two of the sheet's tiles in the dim
    /// palette row 7, or blank.</summary>
    static ScreenLayerInfo Layer(string name, string chr, int tileOffset, int mapWord, int columns, int rows,
        int tiles, int? tileSize = null, bool blank = false)
        => new(name, chr, tileOffset, mapWord, columns, rows,
            [.. Enumerable.Range(0, columns * rows).Select(i => blank ? 0
                : Entry(1 + (i % columns / 4 + i / columns / 4) % 2 * (tiles / 2), 7))],
            "Made up: a checkerboard.", tileSize);

    static void Screen(PackWriter w, string name, int tint, SortedDictionary<string, ChrSheetInfo> chr,
        List<ScreenLayerInfo> layers, int mainLayers, List<ScreenTextUse>? texts = null, List<ScreenEntryInfo>? entries = null)
        => w.WriteJson($"screens/{name}/screen.json", new ScreenFile(name, $"Made up: the {name} screen.",
            Palette(w, "screen-" + name, tint), chr, layers, mainLayers, texts ?? [], entries ?? []));

    static List<int[]> Pieces(int tile, int count) => [.. Enumerable.Range(0, count).Select(i => new[] { -8 + 16 * (i / 2), -8 + 16 * (i % 2), 0x3000 | (tile + 2 * i) & 0xFF })];

    // --- screens ---------------------------------------------------------------------------

    static void Logo(PackWriter w)
    {
        Screen(w, "logo", 0, Chr(("bg", _bg)),
            [Layer("bg1", "bg", 0, 0, 32, 32, 64, 16), Layer("bg2", "bg", 0, 0x1000, 32, 32, 64)], 3);
        w.WriteJson("screens/logo/logo.json", new LogoFile(
            "Made up: four frames of the beam's head (drawn from frameWord into bg1) and the three row loads.",
            12 * 32 + 4, [.. Enumerable.Range(0, 4).Select(f => Enumerable.Range(0, 8).Select(i => Entry(2 + (f + i) % 8 * 2, 2)).ToList())],
            [.. Enumerable.Range(1, 3).Select(n => new LogoRowLoad(n, $"made up {n}", 16 * n, Colours(16, n)))]));
    }

    static void Title(PackWriter w)
    {
        var start = Text("title-start", 0x5800 + 20 * 32 + 12, "START");
        var setup = Text("title-setup", 0x5800 + 22 * 32 + 12, "SET UP");
        // The menu with the cursor on each line: both lines, the cursor before one.
        for (int line = 0; line < 2; line++)
            Records[$"title-menu{line}"] = [new(0x5800 + 20 * 32 + 10, Chars(line == 0 ? "> START" : "  START")),
                new(0x5800 + 22 * 32 + 10, Chars(line == 1 ? "> SET UP" : "  SET UP"))];
        Tables.Add(new TextTableInfo("titleMenu", "$00:0001", ["title-menu0", "title-menu1"], "Made up: START / SET UP with the cursor on START, on SET UP."));
        Screen(w, "title", 1, Chr(("bg", _bg), ("font", _font), ("obj-page1", _obj)),
            [Layer("bg1", "bg", 0, 0, 32, 32, 256), Layer("bg2", "bg", 0, 0x0800, 32, 32, 128), Layer("bg3", "font", 0, 0x5800, 32, 32, 256, blank: true)],
            0x17, [new(start, 0x2000, "the menu"), new(setup, 0x2000, "the menu")]);
        w.WriteJson("screens/title/flyin.json", new TitleFlyInFile("Made up: sparkle colours and the gold sprite.",
            [.. Enumerable.Range(0, 32).Select(i => i * 7 % 16)], Pieces(0x20, 4)));
    }

    static void Setup(PackWriter w)
    {
        const int bg3 = 0x5800;
        string[] lines = ["BUTTON A", "BUTTON B", "BUTTON X", "BUTTON Y", "TRIGGER", "LEVEL", "SOUND", "BRIGHT", "EXIT", "DEFAULT"];
        var keys = lines.Select((line, i) => Text($"setup-line{i}", bg3 + (4 + 2 * i) * 32 + 3, line)).ToList();
        Tables.Add(new TextTableInfo("setupLines", "$00:0002", keys, "Made up: the set-up's lines 0-9."));
        (string Name, string[] Values)[] values =
        [
            ("triggerSpeed", ["SLOW", "LOW", "MID", "HIGH", "MAX"]),
            ("level", ["EASY", "NORMAL", "HARD", "EXPERT"]),
            ("sound", ["MONO", "STEREO"]),
            ("brightness", ["1", "2", "3", "4", "5"]),
        ];
        foreach (var ((name, options), line) in values.Select((v, i) => (v, 4 + i)))
            Tables.Add(new TextTableInfo("setup-" + name, "$00:0003",
                [.. options.Select((o, k) => Text($"setup-{name}{k}", bg3 + (4 + 2 * line) * 32 + 14, o.PadRight(6)))],
                $"Made up: the set-up's {name} values."));
        Tables.Add(new TextTableInfo("setupButtonPictures", "$00:0004", [], "Made up: three map entries per button value 0-5.",
            [.. Enumerable.Range(0, 6).Select(v => new List<int> { Entry(40 + v, 3), Entry(50 + v, 3), Entry(60 + v, 3) })]));
        Screen(w, "setup", 2, Chr(("bg", _bg), ("font", _font)),
            [Layer("bg1", "bg", 0, 0x0800, 32, 32, 128), Layer("bg3", "font", 0, bg3, 32, 32, 256, blank: true)], 0x05);
    }

    static void Weapon(PackWriter w)
    {
        Screen(w, "weapon", 3, Chr(("bg", _bg), ("font", _font), ("obj-page1", _obj)),
            [Layer("bg1", "bg", 0, 0, 32, 64, 256), Layer("bg2", "bg", 0, 0x0800, 32, 64, 128), Layer("bg3", "font", 0, 0x5800, 32, 64, 256, blank: true)], 0x17);
        string[] names = ["", "VULCAN", "LASER", "HOMING", "SPREAD", "WIND", "RIPPLE", "MISSILE", "NAPALM", "BEAM", "RING", "BLADE"];
        // Ids 5 (needs the wind laser table on side stages) and 8 (its special throws) are not offered.
        // Stage 5's table, which Boss Rush offers on every stage, orders its third slot otherwise.
        List<List<int>> slots = [[1, 2], [3, 4], [6, 7, 9]], stage5 = [[1, 2], [3, 4], [6, 9, 7]];
        w.WriteJson("screens/weapon/selection.json", new WeaponSelectionFile(
            "Made up: the weapon select's tables.",
            [.. Enumerable.Range(0, 6).Select(s => s == 4 ? stage5 : slots)],
            [.. names.Select(n => Chars(n.PadRight(16)))],
            [.. Enumerable.Range(0, 12).Select(p => (15 + 4 * (p / 4)) * 32 + 4 + 6 * (p % 4))],
            [.. Enumerable.Range(0, 12).Select(id => 16 * (id % 8))],
            [0x04, 0x08, 0x0C, 0x10],
            [.. Enumerable.Range(0, 12).Select(id => new List<List<int>> { Enumerable.Range(0, 6).Select(i => Entry(100 + i, 2)).ToList(), Enumerable.Range(0, 6).Select(i => Entry(110 + i, 3)).ToList() })],
            [.. Enumerable.Range(0, 12).Select(id => id % 3)], 630,
            [.. Enumerable.Range(0, 3).Select(p => Enumerable.Range(0, 56).Select(i => Entry(120 + (i + p) % 16, 4)).ToList())],
            568, [[[0, Entry(140, 5)], [1, Entry(141, 5)]], [[0, Entry(142, 5)], [1, Entry(143, 5)]]],
            [.. Enumerable.Range(0, 12).Select(id => id % 2 == 0)],
            23063, Chars("STAGE "),
            [.. Enumerable.Range(0, 3).Select(s => new List<int> { 0, 0x2200 + 2 * (117 + 2 * s), Bgr(31, 31, 31), Bgr(31, 31, 31), 0 })],
            117, Colours(6, 2),
            Pieces(0x40, 4), Pieces(0x48, 2),
            [.. Enumerable.Range(0, 224).Select(y => y is >= 112 and < 200 ? new[] { 16, 240 } : null!)]));
    }

    static void Continue(PackWriter w)
    {
        var continueText = Text("continue-texts", 0x0400 + 6 * 32 + 8, "CONTINUE");
        var over = Text("gameover-texts", 0x0400 + 12 * 32 + 11, "GAME OVER");
        foreach (var (name, text) in new[] { ("continue", continueText), ("gameover", over) })
            Screen(w, name, 4, Chr(("bg", _bg), ("obj-page0", _obj)),
                [Layer("bg1", "bg", 0, 0, 32, 32, 256), Layer("bg2", "bg", 256, 0x0400, 32, 32, 256, blank: true)],
                0x13, [new(text, 0x3400, "the text")]);
        w.WriteJson("screens/continue/countdown.json", new ContinueCountdownFile(
            "Made up: the ring's 16 colour rows, six sparks [x, y, set, variant] and their frames.",
            [.. Enumerable.Range(0, 16).Select(r => Colours(16, r).Select((c, i) => i == 0 ? 0 : Bgr(r * 2, 31 - r, 16 + i)).ToList())],
            [.. Enumerable.Range(0, 6).Select(i => new[] { 64 + 24 * i, 80 + 10 * (i % 3), i % 2, i % 4 })],
            [.. Enumerable.Range(0, 30).Select(f => Pieces(0x10 + f % 15 * 2, 1))]));
    }

    static void Intro(PackWriter w)
    {
        var scenes = new List<IntroSceneInfo>();
        for (int i = 0; i < 7; i++)
        {
            string screen = "intro" + i;
            bool mode7 = i == 6;
            var bg1 = mode7
                ? new ScreenLayerInfo("bg1", "bg", 0, 0, 128, 128, [.. Enumerable.Range(0, 16384).Select(c => (c % 128 / 4 + c / 128 / 4) % 255 + 1)], "Made up: the mode-7 plane, bare tile numbers.")
                : Layer("bg1", "bg", 0, 0, 32, 32, 256);
            Screen(w, screen, 5 + i, Chr(("bg", mode7 ? _mode7 : _bg), ("obj-page0", _obj), ("obj-page1", _obj)),
                [bg1, Layer("bg2", "bg", 0, 0x4000, 32, 32, mode7 ? 256 : 128)], 0x13);
            scenes.Add(new IntroSceneInfo(screen, screen, [new IntroPaletteLoad("target", 0, Colours(256, i))],
                mode7 ? 7 : 1, 0x13, 0, 0, 0, $"Made up: intro scene {i}."));
        }
        var frames = new SortedDictionary<string, List<int[]>>(StringComparer.Ordinal);
        foreach (int a in Enumerable.Range(0, 38).Select(k => 60215 + 4 * k).Concat([60567, 60571, 60575]).Concat(Enumerable.Range(0, 19).Select(k => 60939 + 4 * k)))
            frames[$"$04:{a:X4}"] = Pieces(a % 64 * 2, 2);
        w.WriteJson("screens/intro/intro.json", new IntroFile("Made up: the intro's scenes and tables.", scenes,
            Colours(256, 3), [.. Enumerable.Range(0, 6).Select(r => Colours(16, r))],
            Colours(16, 2), Colours(16, 0), Colours(16, 5), Colours(16, 4),
            [.. Enumerable.Range(0, 16).Select(r => Colours(16, r))],
            [[60, 1], [120, 2], [180, 3], [240, 17], [int.MaxValue, 0]], frames));
    }

    static void Ending(PackWriter w)
    {
        var scenes = new List<IntroSceneInfo>();
        for (int i = 0; i < 4; i++)
        {
            string screen = "ending" + i;
            bool mode7 = i == 0;
            var layers = new List<ScreenLayerInfo>
            {
                mode7 ? new ScreenLayerInfo("bg1", "bg", 0, 0, 128, 128, [.. Enumerable.Range(0, 16384).Select(c => (c % 128 / 8 * 3 + c / 128 / 8) % 255 + 1)], "Made up: the mode-7 plane, bare tile numbers.")
                      : Layer("bg1", "bg", 0, 0x0800, 32, 32, 256),
                Layer("bg2", "bg", 0, 0x4000, 32, 32, mode7 ? 256 : 128),
            };
            // The earth scene swaps in four more BG1 maps.
            if (i == 3)
                foreach (int map in new[] { 0x0C00, 0x1000, 0x1400, 0x1800 })
                    layers.Add(Layer($"bg1-{map:X4}", "bg", 0, map, 32, 32, 64 + map / 0x100));
            Screen(w, screen, 12 + i, Chr(("bg", mode7 ? _mode7 : _bg), ("obj-page0", _obj), ("obj-page1", _obj)), layers, 0x13);
            scenes.Add(new IntroSceneInfo(screen, screen, [new IntroPaletteLoad("target", 0, Colours(256, i + 1))],
                mode7 ? 7 : 1, 0x13, 0, 0, 0, $"Made up: ending scene {i}."));
        }
        var frames = new SortedDictionary<string, List<int[]>>(StringComparer.Ordinal);
        foreach (int a in new[] { 0xF207, 0xF20B, 0xF20F, 0xF387 }) frames[$"$04:{a:X4}"] = Pieces(a % 32 * 2, 4);
        var small = new SortedDictionary<string, List<int[]>>(StringComparer.Ordinal);
        foreach (int a in Enumerable.Range(0, 4).Select(k => 0xF33F + 4 * k).Concat(Enumerable.Range(0, 8).Select(k => 0xF34F + 4 * k))
                     .Concat(Enumerable.Range(0, 8).Select(k => 0xF473 + 4 * k)).Concat(Enumerable.Range(0, 16).Select(k => 0xF49B + 4 * k)))
            small[$"$04:{a:X4}"] = Pieces(a % 64 * 2, 1);
        w.WriteJson("screens/ending/ending.json", new EndingFile("Made up: the ending's scenes and tables.", scenes,
            Colours(80, 2), [.. Enumerable.Range(0, 10).Select(i => new[] { 0x0800 + 20 * 32 + 10 + i, Chars("PILOT HOME")[i] | 0x2000 })],
            [.. Enumerable.Range(0, 16).Select(p => Chars($"STAFF PAGE {p,2}".PadRight(32)))],
            Chars("CONGRATULATIONS YOU HAVE CLEARED THE HARD LEVEL AND SAVED THE PLANET THANKS".PadRight(80)),
            Chars("CONGRATULATIONS YOU HAVE CLEARED THE GAME TRY THE HARD LEVEL".PadRight(80)),
            Colours(32, 1), Colours(16, 3), Colours(32, 5), Colours(32, 2),
            [0, 128, 256, 384], [0, 1, 2, 3], [.. Enumerable.Range(0, 256).Select(i => (int)Math.Round(256 * Math.Cos(i * Math.PI / 128)))],
            frames, small,
            [.. Enumerable.Range(0, 4).Select(p => new List<int[]> { new[] { 64 * 128 + 60 + p, 200 + p }, new[] { 64 * 128 + 61 + p, 201 + p } })]));
    }

    static void Demos(PackWriter w)
        => w.WriteJson("screens/demo/demos.json", new DemosFile("Made up: six short demos, one a stage: fly about and fire.",
            [.. Enumerable.Range(0, 6).Select(s => new DemoInfo(s, "made up", 0, 1, 0x1234 + s, 0, [2, 3, 7, 0, 0],
                [[0x8000, 60], [0x8000 | 0x0100, 40], [0x8000 | 0x0800, 40], [0x8000 | 0x0200, 40], [0x8000 | 0x0400, 40], [0, 0]]))]));

    static void Hud(PackWriter w)
        => w.WriteJson("hud.json", new HudFile("Made up: the status bar in the font (digits from $60, blank 0).",
            _font.File, 0,
            [new HudEntry(1, 1, Chars("P")[0] | 0x0400), new HudEntry(1, 12, Chars("H")[0] | 0x0400)],
            new HudNumber(1, 3, 7, 0x60 | 0x0400), new HudNumber(1, 14, 7, 0x60 | 0x0400),
            new HudLives(2, 1, Chars("A")[0] | 0x0800, 5),
            new HudIcons(1, 22, 3, [.. Enumerable.Range(0, 12).Select(id => Enumerable.Range(0, 4)
                .Select(state => id == 0 ? new List<int>() : Enumerable.Range(0, 6).Select(i => (60 + id * 4 + i % 3) | state % 4 << 10).ToList()).ToList())])));
}
