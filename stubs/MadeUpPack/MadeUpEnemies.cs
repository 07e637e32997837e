// Stand-in for the asset pack built from a player's ROM: enemies.json from made-up data. The 64
// kinds, the deaths of types 16-226, the death sounds, the octant angles, and every named table the
// enemy logic reads (the ROM readers' EnemyDataTables list, in its sizes, plus the palette lists,
// the stage 3 boss's pictures and the stage 5 boss's poses). Values are invented within the ranges
// the notes and the readers expect: angles 0-255, small hit boxes, lists with their terminators,
// pointers into their own table at the table's own addresses.
using Synolor.Assets.Pack;
using static Synolor.Stubs.MadeUp;

namespace Synolor.Stubs;

public static class MadeUpEnemies
{
    /// <summary>
    /// The tables the enemy logic reads by name: name, 24-bit address (the base a table's own
    /// pointers are made from), entry count, and whether entries are words.
    /// </summary>
    public static readonly (string Name, int Address, int Count, bool Words)[] Listed =
    [
        ("frames88", 0x01EEDD, 8, true), ("ring4CFirst", 0x02F9D6, 1, false), ("ring4COrder", 0x01F9D7, 16, false),
        ("ring4CDelay", 0x01F9E7, 16, false), ("fort2CChunks", 0x01F0E5, 12, false), ("fort2CShots", 0x01F0F3, 4, false),
        ("pods65", 0x01F93C, 32, false), ("sweep84", 0x01F0F7, 4, false), ("ring60Step", 0x01F9F7, 4, true),
        ("timer8D", 0x01EEEB, 4, false), ("shot8D", 0x01EEEF, 3, true), ("drop4F", 0x01F935, 8, false),
        ("tiles8CFrames", 0x0592DA, 10, true), ("tiles8C", 0x0592EE, 1210, false), ("fire8C", 0x01F954, 4, false),
        ("shot8C", 0x01F958, 18, true), ("angles8C", 0x01F97C, 9, false), ("timer2B", 0x01F9CE, 1, false),
        ("debris8E", 0x01F986, 36, true), ("midBossSpread", 0x01EE67, 4, true), ("midBossOffsets", 0x01F0C1, 4, true),
        ("blendF0C9", 0x01F0C9, 5, true), ("blendF0C9Colours", 0x04D8B1, 16, true), ("blendF0D3", 0x01F0D3, 5, true),
        ("blendF0D3Colours", 0x04D8D1, 16, true), ("blendF0DD", 0x01F0DD, 5, true), ("blendF0DDColours", 0x04D8B1, 32, true),
        ("blend852E", 0x01852E, 5, true), ("blend852EColours", 0x04EAF7, 16, true), ("blend8542", 0x018542, 6, true),
        ("blend8542Colours", 0x04D9AD, 3, true), ("blend854E", 0x01854E, 6, true), ("blend854EColours", 0x04D98D, 3, true),
        ("blendF1C1", 0x01F1C1, 11, true), ("blendF1C1Colours", 0x04CCFF, 8, true), ("blendF1D7", 0x01F1D7, 5, true),
        ("blendF1D7Colours", 0x04CCFF, 8, true), ("blendF095", 0x01F095, 5, true), ("blendF095Colours", 0x04BCF9, 40, true),
        ("blendF09F", 0x01F09F, 5, true), ("blendF09FColours", 0x04BD49, 24, true), ("blendF0A9", 0x01F0A9, 5, true),
        ("blendF0A9Colours", 0x04C3E7, 16, true), ("blendF079", 0x01F079, 5, true), ("blendF079Colours", 0x04BCF9, 64, true),
        ("blendF083", 0x01F083, 5, true), ("blendF083Colours", 0x04C3E7, 16, true), ("finalBoss", 0x01F031, 30, false),
        ("finalBossPieces", 0x1BF2F8, 16, true), ("hullPieces", 0x1BF199, 383, false), ("finalBossPicture", 0x1BF318, 1038, false),
        ("boss5PoseIndex", 0x01F7FD, 32, false), ("frames40", 0x01DD05, 16, false), ("flame96", 0x01ED1D, 24, false),
        ("crackOffsets", 0x1BFC52, 64, true), ("tiles1D", 0x1DF9F5, 1495, false), ("stage2BossPicture", 0x1BF750, 386, false),
        ("glowF08D", 0x01F08D, 8, false), ("glowF08DColours", 0x04D907, 5, true), ("finalBossOpening", 0x1BF5ED, 4, true),
        ("finalBossParts", 0x01F05E, 27, false), ("finalBossArm", 0x01F04F, 16, false), ("chain87", 0x01EED6, 10, false),
        ("children83", 0x01EEF9, 5, true), ("frames17", 0x01EB63, 16, false), ("turns7B", 0x01EB73, 8, false),
        ("blocksA5", 0x01EF35, 47, true), ("beam81", 0x01EEF5, 2, true), ("frames0F", 0x01EF19, 8, true),
        ("arm85", 0x01EF03, 22, false), ("moves7C", 0x01EB7B, 20, true), ("colours2", 0x04CBED, 53, true),
        ("colours6lo", 0x04E325, 66, true), ("colours6hi", 0x04E78B, 50, true), ("blend8538", 0x018538, 5, true),
        ("hull95Lists", 0x01F1FF, 164, false), ("wave95Types", 0x01F2A3, 42, false), ("wave95Misc", 0x01F2CD, 28, false),
        ("delaysEFA5", 0x01EFA5, 8, false), ("beam22", 0x01EBA3, 100, false), ("machine24", 0x1EFDA8, 16, true),
        ("links2F", 0x01F7ED, 16, false), ("bossBAColours", 0x04F6C1, 16, true), ("bossBAPulse", 0x04E82B, 2, true),
        ("flash24", 0x04E7AF, 64, true), ("bossBAFade", 0x04F903, 16, true), ("bossBATilemap", 0x1EFDC8, 248, false),
        ("hatchD6", 0x01EC97, 16, false), ("hatchPictures", 0x1EFEC0, 304, false), ("lifts23", 0x01EC07, 64, false),
        ("paths33", 0x01EC67, 33, false), ("blend8538Colours", 0x04E49D, 2, true), ("flash71", 0x01F1A9, 8, true),
        ("wallTiles4", 0x01DD25, 16, true), ("sparkle71", 0x01F1B9, 4, true), ("cannon71", 0x04CD29, 1, true),
        ("tilesC5", 0x05A5DC, 1068, false), ("paramsC5", 0x1FFD83, 60, false), ("listsC5", 0x1FFDBF, 80, false),
        ("buildD8", 0x1FFCC9, 186, false), ("smallD8", 0x01EB28, 28, false), ("tilesD8", 0x059E7E, 208, false),
        ("aimEE68", 0x01EE68, 12, false), ("podEF93", 0x01EF93, 14, false), ("tilesD4", 0x059F4E, 1678, false),
        ("boss41", 0x01EE1B, 76, false), ("lists7E", 0x1AFB93, 1133, false), ("colours7E", 0x04CE43, 96, true),
        ("tiles58", 0x1BFC92, 620, false), ("places58", 0x01F90D, 20, true), ("perspective41", 0x1BF8D2, 256, true),
        ("ringD079", 0x04D079, 5, true), ("ringD0BB", 0x04D0BB, 4, true), ("ringCDD1", 0x04CDD1, 3, true),
        ("ringCDD7", 0x04CDD7, 3, true), ("partOrigins41", 0x1FFE0F, 32, false), ("deltaC5", 0x01EB44, 4, true),
        ("tiles92", 0x01FA24, 140, true), ("colours3", 0x04F9C7, 146, true), ("colours3b", 0x04BDBB, 136, true),
        ("pillarFA04", 0x01FA04, 32, false),
    ];

    public const int FirstType = 16, Types = 211, KindCount = 64;

    public static void Write(PackWriter w)
    {
        var tables = new Dictionary<string, EnemyTableEntry>(StringComparer.Ordinal);
        foreach (var (name, address, count, words) in Listed)
        {
            var values = Values(name, address & 0xFFFF, count);
            if (values.Count != count)
                throw new InvalidOperationException($"{name}: {values.Count} made-up values, {count} expected");
            tables[name] = new EnemyTableEntry($"${address >> 16:X2}:{address & 0xFFFF:X4}",
                $"Made up: {(words ? "words" : "bytes")}, in the shape the logic reads.", values);
        }
        foreach (var (name, values) in Extras())
            tables[name] = new EnemyTableEntry("$00:0000", "Made up: palette items or (VRAM word, entry) pairs.", values);

        // Kinds the side-view types make come in from the right edge (placement 5); the rest come
        // down from the top at the argument's X (placement 1).
        int[] fromRight = [3, 4, 5, 6, 7, 8, 11, 14, 15, 16];
        var kinds = Enumerable.Range(0, KindCount).Select(k => new EnemyKindEntry(
            6 + k % 4 * 2, 6 + k % 3 * 2, 1 + k % 5, fromRight.Contains(k) ? 5 : 1)).ToList();
        int[] bosses = [0x3A, 0x71, 0x41, 0x7E, 0x5B, 0xBA];
        var deaths = Enumerable.Range(FirstType, Types).Select(t => bosses.Contains(t)
            ? new EnemyDeathEntry(0x5000, 2, 3)
            : new EnemyDeathEntry(0x0100 * (1 + t % 5), 1 + t % 10, 1 + t % 3)).ToList();
        w.WriteJson("enemies.json", new EnemiesFile(
            "Made up (a stand-in for the ROM's): kinds (half width, half height, hit points, placement), deaths from firstType "
            + "(score BCD, death sound index, explosion), death sounds, the octant angles (entry: base angle / 2, bit 7 counts back from base + 31), "
            + "and the named tables.",
            kinds, FirstType, deaths, [0, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29],
            // Angle 0 points up, 64 right, 128 down, 192 left. Index (quadrant * 2 + steep): down-right,
            // up-right, down-left, up-left; shallow octants start at the horizontal, steep ones at the vertical.
            [0x20, 0xB0, 0x90, 0x00, 0xD0, 0x40, 0x60, 0xF0, 0x20, 0xB0, 0x90, 0x00, 0xD0, 0x40, 0x60, 0xF0],
            tables));
    }

    // --- helpers ----------------------------------------------------------------------------

    static List<int> Le(IEnumerable<int> words) => [.. words.SelectMany(v => new[] { v & 0xFF, v >> 8 & 0xFF })];
    static List<int> N(int count, Func<int, int> value) => [.. Enumerable.Range(0, count).Select(value)];
    static List<int> Pad(List<int> values, int count, int filler = 0) => [.. values.Concat(Enumerable.Repeat(filler, count - values.Count))];
    static int Signed(int value) => (short)value;

    /// <summary>
    /// A blend list: source base, destination ($2200 + 2 x entry), the target colour repeated
    /// over <paramref name="colours"/> entries, 0; padded to <paramref name="size"/> words.
    /// </summary>
    static List<int> Blend(int source, int entry, int colours, int size, int target = 0x7FFF)
        => Pad(size - 3 >= colours
            ? [source, 0x2200 + 2 * entry, .. Enumerable.Repeat(target, colours), 0]
            : [source, 0x2200 + 2 * entry, 0x8000 | colours, target, 0], size);

    /// <summary>
    /// A tile picture as the $02:F83F reader takes it: rows of entry words, $00FE and a byte (the next
    /// row's start from this one's: 32) between rows, $00FF at the end.
    /// </summary>
    static List<int> Picture(int rows, int columns, int tile, int palette)
    {
        var bytes = new List<int>();
        for (int row = 0; row < rows; row++)
        {
            if (row > 0) bytes.AddRange([0xFE, 0x00, 32]);
            bytes.AddRange(Le(N(columns, c => Entry(tile + row * columns + c, palette))));
        }
        bytes.AddRange([0xFF, 0x00]);
        return bytes;
    }

    /// <summary>
    /// A tilemap list as $03:EB3F draws it: per row a count byte then that many bytes of entry
    /// words, 0 at the end.
    /// </summary>
    static List<int> PieceList(int rows, int columns, int tile, int palette)
    {
        var bytes = new List<int>();
        for (int row = 0; row < rows; row++)
        {
            bytes.Add(2 * columns);
            bytes.AddRange(Le(N(columns, c => Entry(tile + c + row, palette))));
        }
        bytes.Add(0);
        return bytes;
    }

    /// <summary>
    /// A table region at <paramref name="start"/>: pieces put at their addresses, the rest the filler.
    /// Put returns the address it used.
    /// </summary>
    sealed class Region(int start, int size, int filler = 0)
    {
        readonly int _start = start;
        readonly int[] _bytes = Enumerable.Repeat(filler, size).ToArray();
        int _next = start;
        public int At(int address, IEnumerable<int> bytes)
        {
            int i = address - _start;
            foreach (int b in bytes) _bytes[i++] = b;
            _next = Math.Max(_next, _start + i);
            return address;
        }
        public int Add(IEnumerable<int> bytes) => At(_next, bytes);
        public void Word(int address, int value) => At(address, [value & 0xFF, value >> 8 & 0xFF]);
        public List<int> Values => [.. _bytes];
    }

    // --- the tables ----------------------------------------------------------------------

    static List<int> Values(string name, int at, int count) => name switch
    {
        // Stage 1 types.
        "frames88" => [0, 4, 8, 12, 16, 12, 8, 4],
        "ring4CFirst" => [0],
        "ring4COrder" => [8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15, 0],
        "ring4CDelay" => N(16, i => 8 + 4 * i),
        "fort2CChunks" => [0x08, 0xF8, 0xF8, 0xF8, 0x08, 0x08, 0xF8, 0x08, 0x00, 0x0C, 0x00, 0xF4],
        "fort2CShots" => [0x0C, 0x04, 0xF4, 0x04],
        "pods65" => [.. Le([0xF000, 0xF000, 0xF000, 0x1000, 0x1000, 0xF000, 0x1000, 0x1000]),
            0x60, 0x04, 0xA0, 0xFC, 0x20, 0x04, 0xE0, 0xFC, 0x40, 0x08, 0xC0, 0xF8, 0x80, 0x02, 0x00, 0xFE],
        "sweep84" => [24, 32, 40, 48],
        "ring60Step" => [32, 24, 16, 16],
        "timer8D" => [90, 70, 50, 40],
        "shot8D" => [0, 0x08F8, 0x0808],
        "drop4F" => [4, 3, 3, 2, 2, 1, 0, 0],
        "tiles8CFrames" or "tiles8C" => Tiles8C(name),
        "fire8C" => [63, 31, 15, 15],
        "shot8C" => [.. Enumerable.Range(0, 9).SelectMany(p => new[] { Signed((p - 4) * 0x0200), 0x0800 })],
        "angles8C" => [0xB8, 0xA8, 0x98, 0x88, 0x80, 0x78, 0x68, 0x58, 0x48],
        "timer2B" => [16],
        "debris8E" => [.. Enumerable.Range(0, 9).SelectMany(p => new[] { Signed((p - 4) * 0x0200), Signed(-0x0400), Signed((p - 4) * 0x40), Signed(-0x0100) })],
        "midBossSpread" => [0x0803, 0x0805, 0x0607, 0x0609],
        "midBossOffsets" => [0, 0x08F0, 0x0810, Signed(0xF800)],
        "chain87" => [0x06, 0x06, 0x00, 0xF0, 0x00, 0xE0, 0x00, 0xD0, 0x00, 0xC0],
        // Blend lists (source base, destination, colours, 0) and the colours they read.
        "blendF0C9" => Blend(at, 48, 16, count),
        "blendF0D3" => Blend(at, 64, 16, count),
        "blendF0DD" => Blend(at, 48, 32, count),
        "blend852E" => Blend(at, 224, 16, count),
        "blend8542" => Blend(at, 77, 3, count),
        "blend854E" => Blend(at, 61, 3, count),
        "blendF1C1" => Blend(at, 81, 8, count),
        "blendF1D7" => Blend(at, 81, 8, count, 0x1400),
        "blendF095" => Blend(at, 48, 40, count),
        "blendF09F" => Blend(at, 88, 24, count),
        "blendF0A9" => Blend(at, 224, 16, count),
        "blendF079" => Blend(at, 48, 64, count, 0),
        "blendF083" => Blend(at, 224, 16, count, 0),
        "blend8538" => Blend(at, 235, 2, count),
        _ when name.EndsWith("Colours") || name.StartsWith("colours") || name.StartsWith("ring") && name.Length == 8
            || name is "flash24" or "flash71" or "bossBAPulse" or "bossBAFade" or "sparkle71" or "cannon71" => Colours(count, at),
        // Stage 1's final boss $3A.
        "glowF08D" => [0xD907, 0, 91, 92, 93, 94, 95, 0],
        "finalBoss" => [0x80, 0x40, 0x00, 0xC0, .. Le([0x1000, 0xF000, 0xE000, 0xF000, 0x1000]), 0x20,
            0x08, 0xF8, 0xF0, 0x08, 0x10, 0x00, 0xF8, 0xF0, 0x08, 0x10, 0xF0, 0x00, 0x10, 0xF8, 0x00],
        "finalBossPieces" or "finalBossOpening" or "finalBossPicture" => FinalBossPicture(name),
        "finalBossParts" => [0x00, 0x10, 0x00, 0xF0, 0x00, 0x10, 0x00, 0xF0, 0x00, .. Le([0x9257, 0x925B, 0x925F, 0x9263]),
            64, 48, 32, 24, .. Le([0x0800, 0xF800, 0x0800])],
        "finalBossArm" => [0x10, 0xF0, 0x20, 0xE0, 0x08, 0xF8, 0x10, 0xF0, .. Le([0x0100, 0xFF00, 0x0080, 0xFF80])],
        // Stage 2 types.
        "children83" => [0x0606, 0x10F0, 0x1010, Signed(0xF0F0), Signed(0xF010)],
        "frames17" => N(16, i => i % 8 * 4),
        "turns7B" => [0x40, 2, 0xC0, 0xFE, 0x80, 4, 0x00, 0xFC],
        "blocksA5" => BlocksA5(at),
        "beam81" => [0x0408, 0x1000],
        "frames0F" => [0xC107, 0xC10B, 0xC10F, 0xC113, 0xC107, 0xC10B, 0xC10F, 0xC113],
        "arm85" => [0x04, 0x04, .. Le([0x10F0, 0x1010, 0xF0F0, 0xF010]), .. Le([0x9313, 0x9317, 0x931B, 0x931F]), 0x40, 0x80, 0xC0, 0x00],
        "moves7C" => [0xEB7F, 0xEB91, Signed(0xFF00), 0, 64, Signed(0xFF00), 0x0100, 32, Signed(0xFE00), 0, 0x7FFF,
            Signed(0xFF00), 0, 48, Signed(0xFF00), Signed(0xFF00), 32, Signed(0xFE00), 0, 0x7FFF],
        "stage2BossPicture" => Stage2BossPicture(at, count),
        // Stage 3.
        "tilesC5" or "paramsC5" or "listsC5" or "deltaC5" => C5(name, at, count),
        "buildD8" => BuildD8(at, count),
        "smallD8" => [0, 4, 8, 12, .. Le([0x0100, Signed(-0x0200) & 0xFFFF, 0xFF00, 0xFE00, 0x0080, 0xFF00, 0xFF80, 0xFF00]), 3, 3, 3, 3, 2, 2, 4, 4],
        "tilesD8" => TilesD8(at, count),
        "aimEE68" => [0, 0, 0, 0, 0, 0, 0, 0x80, 0, 0xA0, 0, 0],
        "podEF93" => [.. Le([0xF008, 0x0008, 0x08F8]), 0, 4, 8, 12, 0, 0, 0, 0],
        "tilesD4" => TilesD4(at, count),
        "pillarFA04" => Le(N(16, i => i % 2 == 0 ? 0x8000 | 0x9313 + 4 * (i % 4) : 0x1257 + 4 * (i % 4))),
        "tiles92" => N(count, i => Entry(160 + i % 16, 3 + i / 16 % 3)),
        "boss41" => Boss41(),
        "perspective41" => N(256, y => 0x40 + y * 3 / 4),
        // Part n starts on its circle at its angle $80 + $20n (boss41); the circle (centre X 64,
        // flat Y $60) is the one the parts' steps run, and angle $80 is the first entry, where
        // every lap restarts.
        "partOrigins41" => Le(Enumerable.Range(0, 8).SelectMany(n => new[] {
            (int)Math.Round(64 - 23 * Math.Cos((128 + 32 * n) * Math.PI / 128)) << 8,
            (int)Math.Round(0x60 - 33 * Math.Sin((128 + 32 * n) * Math.PI / 128)) << 8 })),
        // Stage 4.
        "wallTiles4" => N(16, i => Entry(200 + i, 2)),
        "lists7E" => Lists7E(at, count),
        "tiles58" or "places58" => Tiles58(name, at, count),
        // Stage 5.
        "boss5PoseIndex" => N(32, i => i / 5 % 7),
        "frames40" => [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 10, 11, 10, 11],
        "flame96" => N(24, i => i % 8),
        "crackOffsets" => [.. Enumerable.Range(0, 32).SelectMany(k => new[] { 32 * (k % 4), k % 2 == 0 ? Signed(0xE000) : 0 })],
        "tiles1D" => Tiles1D(at, count),
        // Stage 6.
        "hullPieces" => HullPieces(at, count),
        "hull95Lists" => Hull95Lists(at, count),
        "wave95Types" => [.. Enumerable.Range(0, 7).SelectMany(t => (List<int>)[.. Le([0x9257 + 4 * t, 0x0808]), 2 + t, 0])],
        "wave95Misc" => [63, 31, 15, 15, .. N(16, i => i % 4 * 4), .. Le([0x9313, 0x9323]), 60, 45, 30, 20],
        "delaysEFA5" => [90, 70, 50, 40, 2, 3, 4, 4],
        "beam22" => [.. Enumerable.Range(0, 4).SelectMany(v => Le([0x40 + 16 * v, 1, 0xC0 - 16 * v, 0])),
            .. N(64, i => i % 16 / 2), 0, 2, 4, 6],
        "machine24" => N(16, i => Entry(220 + i, 5)),
        "links2F" => N(16, i => i % 4),
        // The core's two 3 x 6 patches and the third form's 4 x 10 (entry words), the wreck rows (tile bytes).
        "bossBATilemap" => [.. Le(N(18, i => Entry(180 + i, 6))), .. Le(N(18, i => Entry(200 + i, 6))), .. Le(N(40, i => Entry(210 + i % 20, 7))), .. N(96, i => 240 + i % 16)],
        "hatchD6" => [0, 1, 2, 3, 3, 2, 1, 0, 30, 20, 20, 60, 30, 20, 20, 60],
        "hatchPictures" => HatchPictures(at, count),
        "lifts23" => [.. Enumerable.Range(0, 16).SelectMany(e => (List<int>)[0x40 + e % 4 * 8, .. Le([0x0080 + e / 4 * 0x20]), 0xA0 - e % 4 * 8])],
        "paths33" => Paths33(at, count),
        _ => throw new InvalidOperationException("no made-up values for " + name),
    };

    static List<int> Tiles8C(string name)
    {
        // Ten pictures of 3 x 4 entries from $92EE; the frame table names each.
        var region = new Region(0x92EE, 1210, 0);
        var frames = N(10, p => region.Add(Picture(3, 4, 16 * (p % 8), 2 + p % 3)));
        return name == "tiles8CFrames" ? frames : region.Values;
    }

    static List<int> FinalBossPicture(string name)
    {
        // Zero everywhere is an empty list, so any address reads a finished list.
        var region = new Region(0xF318, 1038, 0);
        var pieces = N(16, i => region.Add(PieceList(1 + i % 2, 3, 32 + 8 * i, 3)));
        var opening = N(4, i => region.Add(PieceList(3, 4, 48 + 6 * i, 4)));
        region.At(0xF5C6, PieceList(3, 3, 64, 3));
        return name switch { "finalBossPieces" => pieces, "finalBossOpening" => opening, _ => region.Values };
    }

    static List<int> BlocksA5(int at)
    {
        // Nine entries of four words (vy, hit box, the children's list, the band), then the lists
        // at word 36: (offset X, Y bytes swapped) words, 0 ends.
        int list1 = at + 2 * 36, list2 = at + 2 * 40, list3 = at + 2 * 43;
        var values = new List<int>();
        for (int e = 0; e < 9; e++)
            values.AddRange([e % 3 == 0 ? 0 : 0x0080, 0x0808, (e % 3) switch { 0 => list1, 1 => list2, _ => list3 }, e]);
        values.AddRange([0x1000, 0x1010, 0x0010, 0]);
        values.AddRange([0x0810, 0x0818, 0]);
        values.AddRange([0x1008, 0x2008, 0x3008, 0]);
        return values;
    }

    static List<int> Stage2BossPicture(int at, int count)
    {
        // Mode-7 pieces: a count byte, that many tile numbers, 255 a row down, 0 the end; zero
        // filler reads as an empty piece. Each named start gets a small piece that fits before the next.
        var region = new Region(at, count, 0);
        (int Address, int Rows, int Columns)[] named =
            [(0xF750, 2, 2), (0xF759, 2, 2), (0xF762, 4, 8), (0xF82F, 4, 8), (0xF878, 2, 4), (0xF88D, 2, 4),
             (0xF8A2, 1, 3), (0xF8A9, 1, 3), (0xF8B0, 2, 4), (0xF8C1, 2, 4)];
        foreach (var (address, rows, columns) in named)
        {
            var bytes = new List<int>();
            for (int row = 0; row < rows; row++) bytes.AddRange([columns, .. N(columns, c => 1 + (address + row * columns + c) % 255)]);
            bytes.Add(0);
            region.At(address, bytes);
        }
        return region.Values;
    }

    static List<int> C5(string name, int at, int count)
    {
        switch (name)
        {
            case "tilesC5":
            {
                // 16 picture addresses (4 sets of 4), then the pictures.
                var region = new Region(at, count, 0);
                region.At(at, new int[32]);
                for (int i = 0; i < 16; i++)
                    region.Word(at + 2 * i, region.Add(Picture(2, 2, 16 * (i % 4) + 4 * (i / 4), 3)));
                return region.Values;
            }
            case "paramsC5":
            {
                // 12 pointers by the argument's high byte, then 3-byte entries: flags (low nibble
                // 0-3: the set), the row step, the rounds.
                var region = new Region(at, count, 0);
                for (int i = 0; i < 12; i++)
                    region.Word(at + 2 * i, at + 24 + 3 * i);
                for (int i = 0; i < 12; i++)
                    region.At(at + 24 + 3 * i, [(i % 4) | (i % 2 == 0 ? 2 : 0), 2 + i % 3, 3 + i % 4]);
                return region.Values;
            }
            case "listsC5":
            {
                // 4 pointers by the set, then tile lists (a count, that many entry words).
                var region = new Region(at, count, 0);
                region.At(at, new int[8]);
                for (int i = 0; i < 4; i++)
                    region.Word(at + 2 * i, region.Add([4, .. Le(N(4, c => Entry(80 + 4 * i + c, 3)))]));
                return region.Values;
            }
            default:
                return [32, 64, Signed(-32), Signed(-64)];
        }
    }

    static List<int> BuildD8(int at, int count)
    {
        // 9 script pointers; the clear lists' pointers at +116 (3), +130 (4) and +154 (4); the
        // scripts (first pattern 0-2, then step, count, the step's nibble, the partner, 255) and
        // the clear lists (length, row step, ..., 255).
        var region = new Region(at, count, 255);
        var clear = N(4, i => region.At(at + 18 + 8 * i, [2 + i, 32, 2 + i, 255]));
        for (int i = 0; i < 9; i++)
            region.Word(at + 2 * i, region.At(at + 50 + 7 * i, [i % 3, 1 + i % 2, 2, i % 4, 254, 255, 255]));
        for (int i = 0; i < 3; i++) region.Word(at + 116 + 2 * i, clear[i]);
        for (int i = 0; i < 4; i++) region.Word(at + 130 + 2 * i, clear[i]);
        for (int i = 0; i < 4; i++) region.Word(at + 154 + 2 * i, clear[3 - i]);
        return region.Values;
    }

    static List<int> TilesD8(int at, int count)
    {
        // Two tables of four picture addresses, at $9E7E and $9EC6, then the pictures.
        var region = new Region(at, count, 0);
        region.At(at, new int[8]);
        region.At(0x9EC6, new int[8]);
        for (int i = 0; i < 4; i++) region.Word(at + 2 * i, region.Add(Picture(2, 3, 96 + 6 * i, 4)));
        for (int i = 0; i < 4; i++) region.Word(0x9EC6 + 2 * i, region.Add(Picture(1, 4, 120 + 4 * i, 4)));
        return region.Values;
    }

    static List<int> TilesD4(int at, int count)
    {
        // 32 picture addresses (by 2 x picture + 32 x the record's bit 0), the destroyed ones at
        // $9F8E and $9FFF, then the pictures.
        var region = new Region(at, count, 0);
        region.At(at, new int[64]);
        region.At(0x9F8E, Picture(2, 4, 140, 5));
        region.At(0x9FFF, Picture(2, 4, 148, 5));
        for (int i = 0; i < 32; i++) region.Word(at + 2 * i, region.Add(Picture(2, 4, 156 + 2 * (i % 8), 2 + i % 4)));
        return region.Values;
    }

    static List<int> Boss41()
    {
        // $EE1B part angles (8), $EE23 load entries (1 word), $EE25 blast offsets (6 x (X, Y) words),
        // $EE3D pod angles (4), $EE41 column places (4 x X, Y bytes), $EE49 emitter places (6 x
        // (X, Y) words), $EE61 shot angles (28).
        List<int> values = [0x80, 0xA0, 0xC0, 0xE0, 0x00, 0x20, 0x40, 0x60, .. Le([0x0004])];
        values.AddRange(Le(Enumerable.Range(0, 6).SelectMany(i => new[] { 0x0800 * (i - 3) & 0xFFFF, 0x0400 * (i % 3) })));
        values.AddRange([0x40, 0x80, 0xC0, 0x00]);
        values.AddRange([0xE8, 0x10, 0xF8, 0x18, 0x08, 0x18, 0x18, 0x10]);
        values.AddRange(Le(Enumerable.Range(0, 6).SelectMany(i => new[] { 0x1000 * (i - 3) & 0xFFFF, 0x2000 })));
        values.AddRange(N(6, i => 0x60 + 16 * i & 0xFF));
        return values;
    }

    static List<int> Lists7E(int at, int count)
    {
        // 18 addresses of tile lists, then the lists: a word with bit 15 starts a run at that
        // (BG1) address, entry words follow, 0 ends. Every picture is 4 rows of 6 at rows 20-23,
        // columns 35-40 of the 64 x 64 map (bit 10: the right 32 columns): where the stopped
        // script's scroll and the camera's start show it, above the water.
        var region = new Region(at, count, 0);
        region.At(at, new int[36]);
        for (int i = 0; i < 18; i++)
            region.Word(at + 2 * i, region.Add(Le([.. Enumerable.Range(0, 4).SelectMany(row =>
                (List<int>)[0x8000 | 0x0400 + 32 * (20 + row) + 3, .. N(6, c => Entry(60 + i + 6 * row + c, 3))]), 0])));
        return region.Values;
    }

    static List<int> Tiles58(string name, int at, int count)
    {
        if (name == "places58")
            // (the screen height for its tiles, which set of lists) by the argument's high byte.
            return [.. Enumerable.Range(0, 10).SelectMany(i => new[] { 0x40 + 0x10 * i, i % 3 })];
        // Three tables of five list addresses ($FC92, $FDB8, $FDC2), then tile lists (entry
        // words, $00FE and a byte: the next row's start; $00FF the end).
        var region = new Region(at, count, 0);
        int[] sets = [0xFC92, 0xFDB8, 0xFDC2];
        foreach (int table in sets) region.At(table, new int[10]);
        foreach (var (table, set) in sets.Select((t, s) => (t, s)))
            for (int i = 0; i < 5; i++)
                region.Word(table + 2 * i, region.Add(Picture(2, 3, 100 + 6 * i, 2 + set)));
        return region.Values;
    }

    static List<int> Tiles1D(int at, int count)
    {
        // Streams (tile entries, $00FE + a byte: the next row's start from this one's, $00FF the end)
        // and the pointer tables at $FDC4 (16), $FDE4 (8) and $FF38 (2).
        var region = new Region(at, count, 0);
        foreach (var (table, n) in new[] { (0xFDC4, 16), (0xFDE4, 8), (0xFF38, 2) }) region.At(table, new int[2 * n]);
        int next = at;
        int Stream(int i) { int a = region.At(next, Picture(2, 4, 40 + 4 * (i % 8), 2 + i % 5)); next += 26; return a; }
        for (int i = 0; i < 16; i++) region.Word(0xFDC4 + 2 * i, Stream(i));
        for (int i = 0; i < 8; i++) region.Word(0xFDE4 + 2 * i, Stream(16 + i));
        for (int i = 0; i < 2; i++) region.Word(0xFF38 + 2 * i, Stream(24 + i));
        return region.Values;
    }

    static List<int> HullPieces(int at, int count)
    {
        // Hatch piece pointers at $F199-$F1A1 (5 words), the part piece pointers at $F1F9 (16
        // words by +0E & $3C, halved), the pieces (the finalBossPicture list format) elsewhere.
        var region = new Region(at, count, 0);
        region.At(0xF199, new int[10]);
        region.At(0xF1F9, new int[32]);
        for (int i = 0; i < 16; i++) region.Word(0xF1F9 + 2 * i, region.Add(PieceList(1 + i % 2, 2, 90 + 2 * i, 5)));
        for (int i = 0; i < 5; i++) region.Word(0xF199 + 2 * i, region.Add(PieceList(2, 2, 70 + 4 * i, 5)));
        return region.Values;
    }

    static List<int> Hull95Lists(int at, int count)
    {
        // Two spawn lists ($F1FF and $F251): 4-byte entries (X distance to reach, vy byte, type
        // $CA-$D0, +0E bits), a word 0 ends each.
        var region = new Region(at, count, 0);
        foreach (int list in new[] { at, 0xF251 })
            region.At(list, [.. Enumerable.Range(0, 6).SelectMany(i => new[] { 0x20 + 0x10 * i, 0x40 + i * 8, 0xCA + i % 7, i % 4 }), 0, 0]);
        return region.Values;
    }

    static List<int> HatchPictures(int at, int count)
    {
        // $FEC0 $D7's and $FF58 $D6's pointer words (4 by the argument's high byte x the picture
        // index), the death pictures $FF03/$FF47 ($D7) and $FF89/$FFD3 ($D6), and the pictures.
        // Two shared pictures, closed and open, between the first table and the first death picture.
        var region = new Region(at, count, 0);
        int[] deaths = [0xFF03, 0xFF47, 0xFF89, 0xFFD3];
        foreach (int d in deaths) region.At(d, Picture(2, 2, 230, 6));
        int closed = region.At(0xFEE0, Picture(2, 3, 240, 6)), open = region.At(0xFEF1, Picture(2, 3, 246, 6));
        foreach (var (table, first) in new[] { (0xFEC0, 0), (0xFF58, 2) })
            for (int i = 0; i < 16; i++)
                region.Word(table + 2 * i, i % 4 == 3 ? deaths[first + i / 8] : i % 2 == 0 ? closed : open);
        return region.Values;
    }

    static List<int> Paths33(int at, int count)
    {
        // Three path pointers (words by the argument's low byte), then the paths: a heading, a
        // turn and a count, then turn/count pairs, 0 ends.
        var region = new Region(at, count, 0);
        for (int i = 0; i < 3; i++)
            region.Word(at + 2 * i, region.At(at + 6 + 9 * i, [0x40 + 0x40 * i, 2, 16, 0xFE, 24, 2, 32, 0, 0]));
        return region.Values;
    }

    /// <summary>The tables named by the logic beside the listed ones.</summary>
    static IEnumerable<(string Name, List<int> Values)> Extras()
    {
        // Palette items: (byte offset, byte count, bytes).
        static List<int> Items(int entry, List<int> colours) => [2 * entry, 2 * colours.Count, .. Le(colours)];
        yield return ("paletteList15", Items(176, Colours(16, 1)));
        yield return ("paletteListF1A0", Items(81, Colours(8, 3)));
        yield return ("paletteListEACE", Items(240, Colours(16, 4)));
        yield return ("paletteCopy87", [2 * 176, 33, .. Le(Colours(16, 5)), 0x10]);
        foreach (var (copy, entry) in new[] { ("paletteCopy23", 176), ("paletteCopy24", 208), ("paletteCopy25", 224) })
            yield return (copy, Items(entry, Colours(16, entry)));
        yield return ("paletteStageStart", [.. Items(176, Colours(80, 2)), .. Items(29, [Bgr(31, 31, 31), Bgr(31, 24, 0), Bgr(8, 8, 31)])]);
        // The stage 3 boss's BG1 pictures: (VRAM word, entry) pairs.
        int[] lists = [0xED9D, 0xED8F, 0xED81, 0xED73, 0xED65, 0xEDAB, 0xEDFB, 0xEDED, 0xEDDF, 0xEDD1, 0xEDC3, 0xEE09];
        foreach (var (list, i) in lists.Select((l, i) => (l, i)))
            yield return ($"picture{list:X4}", [.. Enumerable.Range(0, 16).SelectMany(c => new[] { 0x0100 + 32 * (i % 6 + c / 4) + 12 + c % 4, Entry(160 + 4 * i + c % 4, 3) })]);
        // The stage 5 boss's poses: (VRAM word, entry) pairs.
        for (int row = 0; row < 14; row++)
            yield return ($"boss5PoseA{row}", [.. Enumerable.Range(0, 24).SelectMany(c => new[] { 0x2C + 0x20 * (c / 8) + c % 8, Entry(100 + row + c % 8, 4) })]);
        for (int row = 0; row < 7; row++)
            yield return ($"boss5PoseB{row}", [.. Enumerable.Range(0, 16).SelectMany(c => new[] { 0x1CF + 0x20 * (c / 4) + c % 4, Entry(120 + row + c % 4, 4) })]);
    }
}
