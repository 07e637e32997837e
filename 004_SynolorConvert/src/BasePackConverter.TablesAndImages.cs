/*
 * Builds pack content from a SNES ROM: named tables of palette data and precomputed tilemap
 * writes, indexed tile sheets, stage layers as metatile sheets and Tiled maps, sprite frame
 * images, and the ending's screens and data file. EnemyTableEntries reads ROM tables and emulated
 * memory snapshots to record what game routines would write. WriteLayer draws each metatile
 * through DrawTile, and WriteFrame paints sprite pieces into one indexed image. WriteEnding runs
 * every ending scene's set-up in order on one shared memory and one 256-colour target, so each
 * scene starts from what the earlier scenes left behind.
 */
using Synolor.Assets;
using Synolor.Assets.Pack;
using Synolor.Assets.Png;
using Synolor.RomTools;

namespace Synolor.Convert;

public static partial class BasePackConverter
{
    /// <summary>
    /// Returns one entry per name. The stage-1 tables seed the dictionary, and ToDictionary throws
    /// on a duplicate name. Every later step assigns through the indexer, so a repeated key
    /// replaces the earlier entry instead of failing.
    /// </summary>
    static Dictionary<string, EnemyTableEntry> EnemyTableEntries(SnesRom rom, IReadOnlyList<ScriptRecord> records)
    {
        // The stage 1 enemy data tables, each by its name.
        Dictionary<string, EnemyTableEntry> result = EnemyDataTables.Stage1.ToDictionary(
            t => t.Name, t => new EnemyTableEntry(
                $"${t.Address >> 16:X2}:{t.Address & 0xFFFF:X4}", t.Use, EnemyDataTables.Read(rom, t).ToList()));
        // The gradual palette loads a stage's records call (script sub-command 5).
        foreach (int argument in records.Where(r => r.IsCommand && r.Command == 5)
            .Select(r => r.CommandArgument).Distinct().Order())
        {
            // Each distinct argument is resolved to its list once; Distinct and Order keep the
            // keys unique and in ascending order.
            int list = Palettes.RequestList(rom, argument);
            // The key holds the argument in two hex digits, so argument 5 gives "paletteList05".
            result[$"paletteList{argument:X2}"] = new EnemyTableEntry(
                $"$01:{list:X4}",
                $"script sub-command 5 argument ${argument:X2} ($02:BF4D, list $01:E9CE + 2 x argument, copied by $00:8A2A): items as (buffer byte offset, byte count, bytes)",
                Palettes.Encode(Palettes.ReadList(rom, list)));
        }
        // The stage 2 boss's hit flash.
        result["paletteListF1A0"] = new EnemyTableEntry("$01:F1A0",
            "stage 2 boss $71: the hit flash on odd values ($03:F082, copied by $00:8A2A): items as (buffer byte offset, byte count, bytes)",
            Palettes.Encode(Palettes.ReadList(rom, 0xF1A0)));
        // Stage 6's final boss: the third form's colours as the core's burst ends.
        result["paletteListEACE"] = new EnemyTableEntry("$01:EACE",
            "stage 6 final boss $BA: the third form's colours as the core's burst ends ($04:8559, copied by $00:8A2A): items as (buffer byte offset, byte count, bytes)",
            Palettes.Encode(Palettes.ReadList(rom, 0xEACE)));
        // Script sub-command $26 and type $87's init: one MVN of $21 bytes, recorded as an item
        // in the list format.
        result["paletteCopy87"] = new EnemyTableEntry("$04:EAF7",
            "script sub-command $26 ($02:C219) and type $87's init ($03:B721): MVN of $21 bytes to $7E:2360 (entries 176-191 and the low byte of 192), as one item",
            Palettes.Encode(
            [
                new Palettes.Item(0xEAF7, 0x2360, Enumerable.Range(0, 33).Select(i => rom.Byte(4, 0xEAF7 + i)).ToArray()),
            ]));
        // Three palette copies of the same kind in stage 5's scripts: MVN of $20 bytes from bank 4.
        foreach ((string key, int cmd, int source, int word) in new (string, int, int, int)[]
            { ("paletteCopy23", 0x23, 0xE68D, 0x2360), ("paletteCopy24", 0x24, 0xE6CD, 0x23A0), ("paletteCopy25", 0x25, 0xFEBB, 0x23C0) })
        {
            // The entry range is derived from the destination word: 0x2360 gives (0x2360 - 0x2200)
            // / 2 = 176, so entries 176-191 for the 32 copied bytes.
            result[key] = new EnemyTableEntry(
                $"$04:{source:X4}",
                $"stage 5 script sub-command ${cmd:X2}: MVN of $20 bytes to $7E:{word:X4} (entries {(word - 0x2200) / 2}-{(word - 0x2200) / 2 + 15}), as one item",
                Palettes.Encode(
                [
                    new Palettes.Item(source, word, Enumerable.Range(0, 32).Select(i => rom.Byte(4, source + i)).ToArray()),
                ]));
        }
        // Bytes 352..511 are 160 bytes, two per colour, so 80 colours starting at 352 / 2 = 176,
        // which gives entries 176-255. The six bytes at $C25F go to word 0x223A, which is (0x223A
        // - 0x2200) / 2 = 29, so colours 29-31.
        byte[] startPalette = Stage1Setup.Palette(rom, false);
        result["paletteStageStart"] = new EnemyTableEntry("$04:BA2B",
            "as the stage starts: entries 176-255 (request 0 and the stage list, before the script's list $15 at its first records; the pack's palette holds $15) and the HUD colours 29-31 ($04:C25F, inside item $04:C223; their writer is not known, enemy-findings.md section 12), as items",
            Palettes.Encode(
            [
                new Palettes.Item(0, 0x2360, startPalette[352..512]),
                new Palettes.Item(0xC25F, 0x223A, Enumerable.Range(0, 6).Select(i => rom.Byte(4, 0xC25F + i)).ToArray()),
            ]));
        // Reads a little-endian 16-bit value from two consecutive bytes.
        static int Entry(byte[] ram, int at) => ram[at] | ram[at + 1] << 8;
        // Appends (VRAM word, entry) pairs for one tilemap line. The first run reads `first`
        // entries from s onward. The second run reads `second` entries from s + 32 and continues
        // the VRAM words after the first run. With first = 4 and second = 3, seven pairs go to
        // word..word+6.
        static void Row(List<int> writes, byte[] ram, int s, int word, int first, int second)
        {
            for (int column = 0; column < first; column++)
            {
                writes.Add(word + column);
                writes.Add(Entry(ram, s + 2 * column));
            }
            for (int column = 0; column < second; column++)
            {
                writes.Add(word + first + column);
                writes.Add(Entry(ram, s + 32 + 2 * column));
            }
        }
        // The stage 3 memory snapshot, with tile load $4C decompressed over it at the low 16 bits
        // of its buffer address.
        byte[] wram3 = Stage3Setup.LoadMemory(rom).Wram7E;
        TileLoadEntry head = TileLoads.Read(rom, 0x4C);
        byte[] headTiles = Lz.Decompress(rom, head.Source >> 16, head.Source & 0xFFFF).Data;
        Array.Copy(headTiles, 0, wram3, head.Buffer & 0xFFFF, headTiles.Length);
        // Sets bit 13 of the little-endian value at each of the four addresses. This happens after
        // the copy above, so a decompressed block covering these addresses cannot undo it.
        foreach (int at in new[] { 0xC2E8, 0xC2F0, 0xC88E, 0xC896 })
            wram3[at + 1] |= 0x20;

        // What $04:B899 writes into BG1's tilemap for each of the stage 3 boss's picture lists.
        foreach (int at in new[] { 0xED9D, 0xED8F, 0xED81, 0xED73, 0xED65, 0xEDAB, 0xEDFB, 0xEDED, 0xEDDF, 0xEDD1, 0xEDC3, 0xEE09 })
        {
            // Each picture list has a 6-byte header: the tile source word, the first VRAM word, a
            // column count and a row count. Rows × columns picture bytes follow from offset 6.
            int tiles = rom.Word(1, at);
            int word = rom.Word(1, at + 2);
            int columns = rom.Byte(1, at + 4);
            int rows = rom.Byte(1, at + 5);
            // A column count with its top bit set is refused rather than read as a count.
            if ((columns & 0x80) != 0)
                throw new InvalidDataException($"list {at:X4}: the low-byte form is not expected");
            var writes = new List<int>();
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    // Each picture byte selects a 32-byte block in the stage 3 memory. The block
                    // is 4 lines of 8 bytes, which is 4 × 4 two-byte entries.
                    int source = tiles + 32 * rom.Byte(1, at + 6 + row * columns + column);
                    for (int y = 0; y < 4; y++)
                        for (int x = 0; x < 4; x++)
                        {
                            // Row steps 128 words, y steps 32, and column steps 4. For example,
                            // row 1, column 2, y 0, x 3 lands at word + 128 + 8 + 3 = word + 139.
                            writes.Add(word + 128 * row + 32 * y + 4 * column + x);
                            writes.Add(wram3[source + 8 * y + 2 * x] | wram3[source + 8 * y + 2 * x + 1] << 8);
                        }
                }
            // The list is flat, alternating VRAM word and entry value.
            result[$"picture{at:X4}"] = new EnemyTableEntry($"$01:{at:X4}",
                "stage 3 boss $41: what $04:B899 writes into BG1's tilemap for this list: VRAM word, entry pairs", writes);
        }

        // The stage 5 boss's set code ($05:C0AC): what it writes into BG1's tilemap for each row.
        {
            // Stage 5 memory supplies the first table's sources. The second table reads from a
            // separate 64 KB buffer built from the stage's script tile loads.
            byte[] ram5 = Stage5Setup.LoadMemory(rom).Wram7E;
            // The $7F buffers the stage's script tile loads decompress into.
            var ram7F = new byte[0x10000];
            // The script's tile loads are applied in record order, so where buffers overlap, a
            // later load overwrites an earlier one.
            foreach (ScriptRecord r in StageScript.Read(rom, 4)
                .Where(r => r.IsCommand && r.Command is 6 or 7 or 8).OrderBy(r => r.Position))
            {
                TileLoadEntry load = TileLoads.Read(rom, r.CommandArgument);
                // Loads with no source, or with a buffer outside bank $7F, are skipped.
                if (load.Source == 0 || load.Buffer >> 16 != 0x7F) continue;
                byte[] data = Lz.Decompress(rom, load.Source >> 16, load.Source & 0xFFFF).Data;
                // The copy is clipped at the end of the 64 KB buffer, so a block that would run
                // past $FFFF is cut short instead of making Array.Copy throw.
                Array.Copy(data, 0, ram7F, load.Buffer & 0xFFFF, Math.Min(data.Length, 0x10000 - (load.Buffer & 0xFFFF)));
            }
            // 14 table rows, 8 bytes apart at $01:F81D. The first three words of each row are
            // source addresses for three pieces.
            for (int row = 0; row < 14; row++)
            {
                var writes = new List<int>();
                for (int piece = 0; piece < 3; piece++)
                {
                    int part = rom.Word(1, 0xF81D + 8 * row + 2 * piece);
                    for (int line = 0; line < 4; line++)
                        Row(writes, ram5, part + 8 * line, 0x2C + 0x80 * piece + 0x20 * line, 4, piece == 2 && line >= 2 ? 3 : 4);
                }
                result[$"boss5PoseA{row}"] = new EnemyTableEntry("$01:F81D",
                    $"stage 5 boss $5B: what $05:C0AC writes into BG1's tilemap for table row {row}: VRAM word, entry pairs", writes);
            }
            for (int row = 0; row < 7; row++)
            {
                var writes = new List<int>();
                // 7 table rows, 8 bytes apart at $01:F88D, each with three source addresses read
                // from the $7F buffer.
                int two = rom.Word(1, 0xF88D + 8 * row), six = rom.Word(1, 0xF88D + 8 * row + 2), seven = rom.Word(1, 0xF88D + 8 * row + 4);
                // Two loose pairs come from two + 0x28 and two + 0x30 and go to words 0x173 and
                // 0x193. Then one full line from two + 24 goes to word 431 (0x1AF).
                for (int i = 0; i < 2; i++) { writes.Add(0x173 + i); writes.Add(Entry(ram7F, two + 8 + 0x20 + 2 * i)); }
                for (int i = 0; i < 2; i++) { writes.Add(0x193 + i); writes.Add(Entry(ram7F, two + 16 + 0x20 + 2 * i)); }
                Row(writes, ram7F, two + 24, 431, 4, 4);
                // Four lines from each of the other two sources go 32 words apart, starting at 463
                // (0x1CF) and 0x24F.
                for (int i = 0; i < 4; i++) Row(writes, ram7F, six + 8 * i, 463 + 32 * i, 4, 4);
                for (int i = 0; i < 4; i++) Row(writes, ram7F, seven + 8 * i, 0x24F + 32 * i, 4, 4);
                result[$"boss5PoseB{row}"] = new EnemyTableEntry("$01:F88D",
                    $"stage 5 boss $5B: what $05:C218 writes into BG1's tilemap for table row {row}: VRAM word, entry pairs", writes);
            }
        }

        // The result combines the stage-1 tables, palette lists and copies, and the tilemap write
        // lists.
        return result;
    }

    /// <summary>
    /// Lays tiles out 16 per row in 8×8 cells. Rows are rounded up, so 17 tiles give 2 rows and an
    /// image 128 by 16. bpp 4 decodes 4bpp, 8 decodes Mode 7, and any other value decodes 2bpp.
    /// </summary>
    static PngImage TileSheet(byte[] data, int start, int count, int bpp)
    {
        int rows = (count + 15) / 16;
        const int width = 16 * 8;
        int height = rows * 8;
        var pixels = new byte[width * height];
        for (int n = 0; n < count; n++)
        {
            byte[] tile = bpp == 4 ? Tiles.Decode4bpp(data, start + n * Tiles.Bytes4bpp)
                : bpp == 8 ? Tiles.DecodeMode7(data, start + n * Tiles.BytesMode7)
                : Tiles.Decode2bpp(data, start + n * Tiles.Bytes2bpp);
            // Pixel i of tile n goes to cell column n % 16 and cell row n / 16, at offset (i / 8,
            // i % 8) inside the cell.
            for (int i = 0; i < 64; i++)
                pixels[(n / 16 * 8 + i / 8) * width + n % 16 * 8 + i % 8] = tile[i];
        }
        // 8bpp sheets get the 256-entry grey palette; the other depths get the smaller one.
        return PngImage.CreateIndexed(width, height, pixels, bpp == 8 ? GreyPreview256 : GreyPreview);
    }

    /// <summary>
    /// Writes three files for a layer: a JSON of only the metatiles the map uses, a PNG sheet of
    /// metatiles 0 through the highest used one, and a Tiled map. It needs at least one cell, since
    /// Max on an empty list throws.
    /// </summary>
    static StageLayerInfo WriteLayer(PackWriter w, string stage, StageLayer layer, int[] argb, byte[] vram, int bgByte, string chrKey, int firstRowRead, string direction, string note)
    {
        var used = layer.Rows.SelectMany(r => r).Select(c => c.Metatile).Distinct().Order().ToList();
        w.WriteJson($"stages/{stage}/{layer.Name}-metatiles.json",
            new MetatileFile(layer.TableStart, used.Select(n => new MetatileEntry(n, layer.RawMetatile(n).Select(e => (int)e.Value).ToArray())).ToList()));

        // Grid sprite sheet: 16 metatiles wide, one 32-pixel metatile per cell.
        int perRow = 16;
        // The number of sheet rows rounds up: a highest metatile of 40 gives 41 metatiles and 3
        // rows of 16.
        int grid = (used.Max() + 1 + perRow - 1) / perRow;
        var pixels = new int[perRow * 32 * grid * 32];
        // Every index up to the highest used one is drawn, including unused ones, so sheet
        // position n is always metatile n.
        for (int n = 0; n <= used.Max(); n++)
        {
            TileEntry[] raw = layer.RawMetatile(n);
            // A metatile is 4 × 4 tiles, so tile k sits at column k % 4 and row k / 4, each 8
            // pixels.
            for (int k = 0; k < 16; k++)
                DrawTile(pixels, perRow * 32, n % perRow * 32 + k % 4 * 8, n / perRow * 32 + k / 4 * 8,
                    raw[k], vram, bgByte, argb);
        }
        w.WritePng($"stages/{stage}/{layer.Name}-metatiles.png", PngImage.CreateArgb(perRow * 32, grid * 32, pixels));

        // Tiled map: metatile n as n + 1, with carried mirror flags.
        var data = new List<long>();
        foreach (MapCell[] row in layer.Rows)
        {
            // Tiled reserves 0 for an empty cell, so metatile n is written as n + 1. Bit 31 is
            // Tiled's horizontal flip and bit 30 its vertical flip, which is why the values are
            // long. Metatile 5 mirrored in X becomes 6 + 0x80000000.
            foreach (MapCell cell in row)
                data.Add(cell.Metatile + 1 + (cell.MirrorX ? 0x80000000L : 0) + (cell.FlipY ? 0x40000000L : 0));
        }

        // The single tileset starts at 1, which matches the n + 1 numbering. Its tile count and
        // image size match the sheet drawn above.
        TiledMap map = new(
            "map", "1.10", "orthogonal", "right-down",
            layer.WidthInMetatiles, layer.RowCount, 32, 32, false, 2, 1,
            [new TiledLayer(1, layer.Name, "tilelayer", layer.WidthInMetatiles, layer.RowCount, 0, 0, 1, true, data)],
            [new TiledTileset(1, $"{layer.Name}-metatiles", $"{layer.Name}-metatiles.png", perRow * 32, grid * 32, 32, 32, used.Max() + 1, perRow, 0, 0)]);
        w.WriteJson($"stages/{stage}/{layer.Name}.tmj", map);

        return new StageLayerInfo(layer.Name, $"{layer.Name}.tmj", $"{layer.Name}-metatiles.json", chrKey,
            layer.WidthInMetatiles, layer.RowCount, firstRowRead, note, direction);
    }

    /// <summary>
    /// Decodes the 4bpp tile at bgByte + tile × 32, wrapped to 64 KB. Flips are done by reading the
    /// mirrored source pixel. Colour 0 stays transparent (0); any other value v takes argb[palette
    /// × 16 + v].
    /// </summary>
    static void DrawTile(int[] image, int stride, int x0, int y0, TileEntry e, byte[] vram, int bgByte, int[] argb)
    {
        byte[] bits = Tiles.Decode4bpp(vram, (bgByte + e.Tile * 32) & 0xFFFF);
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                int source = (e.FlipY ? 7 - y : y) * 8 + (e.FlipX ? 7 - x : x);
                int v = bits[source];
                image[(y0 + y) * stride + x0 + x] = v == 0 ? 0 : argb[e.Palette * 16 + v];
            }
        }
    }

    /// <summary>
    /// The image is the bounding box of all pieces, each size pixels square, and the returned
    /// offsets (-x0, -y0) place the frame's origin inside it.
    /// </summary>
    static FrameImage WriteFrame(PackWriter w, SpriteDefinition d, byte[] vram, byte[]? page0, int[] argb, int size, int tileOffset)
    {
        int x0 = d.Pieces.Min(p => p.Dx);
        int y0 = d.Pieces.Min(p => p.Dy);
        int width = d.Pieces.Max(p => p.Dx + size) - x0;
        int height = d.Pieces.Max(p => p.Dy + size) - y0;
        var pixels = new byte[width * height];
        foreach (SpritePiece piece in d.Pieces.Reverse()) // higher OAM entries on top
        {
            // Tile numbers are kept to 9 bits after the offset is added.
            int tile = (piece.Tile + tileOffset) & 0x1FF;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int tx = piece.FlipX ? size - 1 - x : x;
                    int ty = piece.FlipY ? size - 1 - y : y;
                    // Sprite tiles form a 16-wide grid of 8×8 tiles. The column wraps inside the
                    // 16-tile row, and each 8 pixels down adds 16. Tile 0x1E with tx 17 gives (0xE
                    // + 2) & 0xF = 0, so 0x10; ty 8 adds 16.
                    int t = (tile & 0x1F0) + ((tile & 0x0F) + tx / 8 & 0x0F) + ty / 8 * 16;
                    byte[] source = t < 256 ? (page0 ?? vram) : vram;
                    // Tiles below 256 come from page0 at t × 32 when it is given, or else from
                    // VRAM at $C000. Tiles 256 and up always come from VRAM at $E000.
                    int at = t < 256 ? (page0 == null ? 0xC000 + (t & 0xFF) * 32 : (t & 0xFF) * 32) : 0xE000 + (t & 0xFF) * 32;
                    byte[] bits = Tiles.Decode4bpp(source, at);
                    int v = bits[ty % 8 * 8 + tx % 8];
                    // Colour 0 is skipped, so the pixel keeps whatever a piece drawn before it
                    // left, or 0.
                    if (v == 0) continue;
                    // Indexes the upper half of the 256 colours: palette 2, value 5 becomes 128 +
                    // 32 + 5 = 165.
                    pixels[(piece.Dy - y0 + y) * width + piece.Dx - x0 + x] = (byte)(128 + piece.Palette * 16 + v);
                }
            }
        }

        // Works on a copy, so the caller's colours stay unchanged while index 0 is made fully
        // transparent for the background.
        int[] palette = (int[])argb.Clone();
        palette[0] = 0;
        string image = $"frames/{d.Address:X4}.png";
        w.WritePng(image, PngImage.CreateIndexed(width, height, pixels, palette));
        return new FrameImage(image, width, height, -x0, -y0);
    }

    /// <summary>
    /// Writes one palette file and one screen per scene, then ending.json with the scene list and
    /// ROM tables. The shared memory and palette target carry over from scene to scene.
    /// </summary>
    static void WriteEnding(SnesRom rom, PackWriter w)
    {
        // An ending without scenes cannot play; the game then runs its stand-in wait instead.
        if (EndingScreens.Scenes.Count == 0) { w.Skip("screens/ending/ending.json", "the ending's scene table is not read yet"); return; }
        var memory = new LoadedMemory();
        var target = new int[256];
        var scenes = new List<IntroSceneInfo>();
        List<List<int[]>>? shipPatches = null;
        var pilotText = new List<int[]>();
        // Pilot text entries are two words each, 4 bytes apart in bank 19, read until a zero first
        // word.
        for (int i = 0x8C00; rom.Word(19, i) != 0; i += 4) pilotText.Add(new[] { rom.Word(19, i), rom.Word(19, i + 2) });
        // The highest text tile needed is the low 10 bits of an entry's second word plus 18. A
        // second word of 0x0412 gives 0x12 + 18 = 36. This assumes the list is not empty.
        int lastListEnd = pilotText.Max(e => (e[1] & 0x3FF) + 18);
        foreach (IntroScreens.Scene scene in EndingScreens.Scenes)
        {
            EndingScreens.SetUp(rom, scene, memory);
            // The ship patches are taken right after the ship set-up, while memory still holds
            // that scene.
            if (scene.Name == "ship") shipPatches = EndingScreens.ShipPatches(memory);
            // ToList applies every item through PaletteLoad before the target is serialized below.
            var loads = Palettes.ReadList(rom, scene.PaletteProgram)
                .Select(item => PaletteLoad(target, item)).ToList();
            // The fades' target ($7E:2000) after each scene's set-up.
            string sid = "ending-" + scene.Name;
            w.WriteJson($"palettes/screen-{sid}.json", new PaletteFile($"screen-{sid}",
                target.Select(Bgr555.ToHex).ToList(), target.ToList(), [],
                $"The fades' target ($7E:2000) once the ending's {scene.Name} set-up ran its palette program $01:{scene.PaletteProgram:X4} (the earlier " +
                "scenes' colours stay where it loads none; colours the ending's first set-up does not load start black here). What the screen shows is set and faded by the logic (Core EndingScreen)."));
            bool mode7 = EndingScreens.IsMode7(scene);
            WriteIntroScreen(w, scene, sid, memory, mode7,
                $"The ending's {scene.Name} scene as its set-up (${scene.Start:X6}) leaves video memory (RomTools EndingScreens); its logic (Core " +
                "EndingScreen) sets the palette, matrix and scrolls and draws the sprites and the texts; ending.json has its PPU words.",
                scene.Name == "earth" ? EndingScreens.EarthMaps[1..] : null,
                scene.Name == "pilot" ? lastListEnd : 0);
            // For text tile t, checks the 32 bytes from byte (0x6000 + 16t) × 2, across tiles 0 to
            // lastListEnd - 1.
            if (scene.Name == "pilot") CheckKnown(memory, Enumerable.Range(0, lastListEnd).SelectMany(t => Enumerable.Range((0x6000 + 16 * t) * 2, 32)), sid, "text tile");
            // A Mode 7 scene is recorded as mode 7; any other scene as mode 1.
            scenes.Add(new IntroSceneInfo(scene.Name, sid, loads, mode7 ? 7 : 1, scene.Main, scene.Sub, scene.MathControl, scene.Math,
                $"Set-up ${scene.Start:X6}-${scene.End:X6}."));
        }
        // Ordinal sorting keeps the keys in the same order on every run.
        var clears = new SortedDictionary<string, List<int[]>>(StringComparer.Ordinal);
        foreach (int address in new[] { 0xF207, 0xF20B, 0xF20F, 0xF387 })
            clears[$"$04:{address:X4}"] = WeaponSelect.Definition(rom, 0x40000 | address);
        var small = new SortedDictionary<string, List<int[]>>(StringComparer.Ordinal);
        // The small frames the logic draws from first on (DrawSmall): count definitions 4 bytes
        // apart in bank $04, keyed "$04:AAAA" as the game parses them.
        void Small(int first, int count)
        {
            // Each definition is 4 bytes after the previous one, so Small(0xF33F, 4) covers $F33F,
            // $F343, $F347 and $F34B.
            for (int k = 0; k < count; k++)
                small[$"$04:{first + 4 * k:X4}"] = WeaponSelect.Definition(rom, 0x40000 | first + 4 * k);
        }
        // Text bytes from a long address.
        List<int> Bytes(int address, int count)
            => Enumerable.Range(0, count).Select(i => (int)rom.Byte(address >> 16, (address & 0xFFFF) + i)).ToList();
        // 36 small definitions across four runs.
        Small(0xF33F, 4); Small(0xF34F, 8); Small(0xF473, 8); Small(0xF49B, 16);
        // Long addresses here are split into bank and offset, so 0x1F319 reads bank 1 at $F319.
        // The 16-entry list reads the first 16 pilot entries whether or not the zero terminator
        // comes sooner.
        w.WriteJson("screens/ending/ending.json", new EndingFile(
            "The ending (mode $0C, $04:9589; docs/flow-findings.md section 10). See PackModel EndingFile for the fields.",
            scenes, IntroScreens.Words(rom, 0x4E227, 80),
            pilotText,
            Enumerable.Range(0, 16).Select(i => new List<int> { rom.Word(19, 0x8C00 + 4 * i), rom.Word(19, 0x8C00 + 4 * i + 2) }).ToList(),
            Bytes(0x1F319, 79),
            Bytes(0x1F368, 22),
            IntroScreens.Words(rom, 0x4E953, 32),
            IntroScreens.Words(rom, 0x4E973, 16),
            IntroScreens.Words(rom, 0x4CAD3, 33),
            IntroScreens.Words(rom, 0x4C9D5, 32),
            IntroScreens.Words(rom, 0x1388E4, 4),
            IntroScreens.Words(rom, 0x1388EC, 4),
            IntroScreens.Words(rom, 0x1388F4, 0x100),
            clears,
            small,
            shipPatches));
    }
}
