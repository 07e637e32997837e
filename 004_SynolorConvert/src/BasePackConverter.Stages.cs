/*
 * Converts a ROM into an asset pack of JSON files and tile sheet images. It covers six stages in
 * turn, then the enemy, HUD and table files, the sprite definitions with their frame images, the
 * menus, intro, ending and sound. It returns the manifest the PackWriter builds. Each stage reads
 * its loaded memory and palette, fills a sheet table, draws its layers, reads its script's tile,
 * ground and work RAM loads, and writes a stage.json that names those files. Sheet tables are
 * keyed by name, and later stages copy entries from earlier ones, so stage 1's table must exist
 * before stages 2, 3 and 5, and stage 2's and 4's before stages 4, 5 and 6. The local function Put
 * shares one set of written file names across every stage, so a stream two stages use becomes one
 * image file.
 */
using Synolor.Assets.Pack;
using Synolor.RomTools;

namespace Synolor.Convert;

// Writes the base asset pack (palettes, stages, graphics) from the reference ROM.
public static partial class BasePackConverter
{
    /// <summary>
    /// Every output file goes into outDir through one writer. bootRom is only needed for the sound
    /// at the end; when it is null, BootRomFile.Load supplies it there.
    /// </summary>
    public static Manifest Convert(SnesRom rom, string outDir, byte[]? bootRom = null)
    {
        // The ROM is checked before the writer is created, so a wrong ROM leaves nothing behind in
        // outDir; the message carries the ROM's own hash.
        if (!rom.IsReference)
            throw new InvalidDataException($"This is not the reference ROM (SHA-1 {rom.Sha1}, expected 5ef7d869547a47cfb73402151330140a83ffed45).");

        // Every JSON file and sheet goes through w. Finish at the end turns what was written into
        // the manifest.
        var w = new PackWriter(outDir);
        // The stages' palettes (CGRAM bytes), sheet tables, sprite stream sheets and work RAM
        // images, shared by the helpers below.
        byte[] palette, palette2, palette3, palette4, palette5, palette6, ram7F;
        // chr, written, chr3, ram7F and tileLoads3 are captured by the local functions at the end
        // of the method. They are declared here and assigned before the first call that reads
        // them, which C# requires for captured locals.
        SortedDictionary<string, ChrSheetInfo> chr, chr3;
        // written holds every sheet file name Put has already emitted, compared ordinally and
        // across all stages. A stream such as obj-stream-0A8C6A, named again by stage 2, is
        // therefore recorded but not written twice.
        HashSet<string> written;
        // These are names of per-stage sprite sheets. spriteSheet4 and spriteSheet5 are read again
        // by stages 5 and 6, whose sprite pages list tiles the previous stages left in video
        // memory.
        string spriteSheet3, spriteSheet4, spriteSheet5;
        // These are stage 4's water surface map entries, read below as four frames of 64 entries,
        // two rows of 32 each.
        ushort[] surface4;
        // WriteTileLoads fills stage 3's load list first. CopyFromRam then removes and adds
        // entries in it, so its order is script load order with the work RAM copies appended.
        List<TileLoadInfo> tileLoads3;
        // Vram in the loaded memory is indexed by byte. VRAM word w sits at byte 2w, so word $2000
        // is byte 16384, the 4096 x 4 used below.
        LoadedMemory stage1 = Stage1Setup.LoadMemory(rom);
        // This is the stage 1 palette as CGRAM bytes. It is converted once into cgram and used
        // both for the palette file and for drawing every stage 1 layer and every sprite frame
        // image.
        palette = Stage1Setup.Palette(rom, true);
        // cgram holds the 256 colours as ARGB integers. It is the palette handed to WriteLayer for
        // stage 1 and to every WriteFrame call, including those drawn from stage 2's video memory.
        var cgram = Enumerable.Range(0, 256).Select(i => Argb(Palettes.Colour(palette, i))).ToArray();
        // Each colour is listed twice: as text, where & 0xFFFFFF drops the top byte so 0xFF1F3F7F
        // prints #1F3F7F, and as the raw colour value. The colours the game changes while playing
        // are listed too.
        w.WriteJson("palettes/stage1.json", new PaletteFile("stage1",
            Enumerable.Range(0, 256).Select(i => $"#{Argb(Palettes.Colour(palette, i)) & 0xFFFFFF:X6}").ToList(),
            Enumerable.Range(0, 256).Select(i => Palettes.Colour(palette, i)).ToList(),
            Stage1Setup.RunTimeColours.ToList(),
            "Request 0 (whole palette $04:BA2B), stage 1 list ($01:8DED), request $15 "
            + "(from the script's first command). runTimeColours change while playing: 8.14 pulsed "
            + "every frame by $00:BAF0-$BB19, 1.13-1.15 (HUD) by code not yet read."));

        // Ordinal sorted keys give stage.json a stable, culture-independent order of sheets, for
        // example enemy-cycle, hud, obj-fixed, obj-stream-..., weapon-01.
        chr = new SortedDictionary<string, ChrSheetInfo>(StringComparer.Ordinal);
        written = new HashSet<string>(StringComparer.Ordinal);
        // Start 4096 x 4 = 16384 bytes is VRAM word $2000. Length 4096 x 6 = 24576 bytes at 4 bits
        // per pixel (32 bytes a tile) gives 768 tiles.
        WriteChr("stage1-bg", stage1.Vram, 4096 * 4, 4096 * 6, 4,
            "VRAM word $2000 (BG1/BG2 tile 0): $0B:C41C, $0B:D264, $0B:E0B2 via $7F:8000, uploaded by the stage 1 loader");
        // Start 40960 bytes is word $5000. 4096 bytes at 2 bits per pixel (16 bytes a tile) give
        // the 256 BG3 tiles of the HUD font.
        WriteChr("hud", stage1.Vram, 4096 * 10, 4096, 2, "VRAM word $5000 (BG3 tile 0): $06:8000 ($00:B744)");
        // Start 57344 bytes is word $7000. 8192 bytes at 4 bits per pixel give 256 tiles, sprite
        // tiles 256-511.
        WriteChr("obj-fixed", stage1.Vram, 4096 * 14, 4096 * 2, 4, "VRAM word $7000 (sprite tiles 256-511): $0C:8000 ($00:DDB0)");

        // Each tuple names a compressed stream by bank and address, and the sheet name joins them
        // as two and four hex digits. (0x0A, 0x8C6A) becomes obj-stream-0A8C6A, the same name
        // stage 2 builds from the packed 0xA8C6A, so Put does not write it again there.
        foreach ((int bank, int data, string origin) in new[]
        {
            (0x0A, 0xECBB, "$7F:0000 ($00:DD3E)"),
            (0x0A, 0xE29D, "$7F:0000 ($00:DD1E, other case)"),
            (0x0A, 0x8FB0, "$7F:2000 ($00:DB87)"),
            (0x0A, 0x9FE8, "$7F:4000 ($00:DB96)"),
            (0x0A, 0x8C6A, "$7F:8000 ($00:DBA5): the explosions' tiles 226-255"),
        })
        {
            // Each stream is decompressed on its own from the ROM; only its Data bytes are kept.
            byte[] decompressed = Lz.Decompress(rom, bank, data).Data;
            // The length is cut to whole 4-bit tiles. A stream of 4100 bytes keeps 4096, which is
            // 128 tiles, and the 4 trailing bytes are left out of the image.
            WriteChr($"obj-stream-{bank:X2}{data:X4}", decompressed, 0, decompressed.Length - decompressed.Length % 32, 4,
                $"${bank:X2}:{data:X4} decompressed to {origin}: source of the streamed sprite tiles 0-255 (M3/M4)");
        }

        // The enemy animation frames come as one array and are written whole as one 4-bit sheet.
        // The stage sprite files describe its layout with the EnemyCycle record.
        byte[] enemies = Synolor.RomTools.EnemyGraphics.Stage1Cycle(rom);
        WriteChr("enemy-cycle", enemies, 0, enemies.Length, 4,
            "the 13 frames of the enemies' animated sprite tiles, 36 tiles each, from $7F:"
            + "(word $01:DCEB + 2 x frame) (stage 1: $0A:8FB0 at $7F:2000, $0A:9FE8 at $7F:4000); "
            + "$02:8085 copies tiles 0-33 of a frame to sprite tiles 192-225 and 34-35 to 240-241");

        // The ship explosion's source: decompressed to $7F:8000, whose first $C00 bytes are copied to $7F:6000.
        byte[] cec88 = Lz.Decompress(rom, 0x0C, 0xEC88).Data;
        // The same whole-tile cut applies here. The ship frame entries below point into this sheet
        // for frame offsets from 0x6000 on, at tile (offset - 0x6000) / 32.
        WriteChr("obj-stream-0CEC88", cec88, 0, cec88.Length - cec88.Length % 32, 4,
            "$0C:EC88 decompressed to $7F:8000 ($00:DD4D): first $C00 bytes copied to $7F:6000 (ship explosion frames), + $1000 and + $1200 uploaded to sprite tiles 128 and 144");

        // Weapon slots from the top-view weapon table at $01:8760.
        var weapons = new List<WeaponGraphics>();
        // Weapons 1 to 11 are read from the top-view table (false). Numbers with no tiles are
        // skipped, so weapons holds only weapons with graphics, and stages 3 and 5 copy exactly
        // those sheet keys from chr.
        for (int n = 1; n <= 11; n++)
        {
            byte[] tiles = SpritePage.WeaponTiles(rom, n, false);
            if (tiles.Length == 0) continue;
            // The entry address packs the bank in bits 16-23. 0x0B9ABC prints as $0B:9ABC in the
            // note.
            int entryAddress = SpritePage.WeaponBlock(rom, n, false);
            WriteChr($"weapon-{n:D2}", tiles, 0, tiles.Length, 4,
                $"weapon {n}: ${entryAddress >> 16:X2}:{entryAddress & 0xFFFF:X4} from the top-view table $01:8760, "
                + "32 tiles at sprite tile 32 x (slot + 1) ($00:DCB1)");
            // The entry refers to the sheet by its chr key. The stage sprite files list these
            // entries, and later stages copy chr[weapon.Sheet] through them.
            weapons.Add(new WeaponGraphics(n, $"weapon-{n:D2}"));
        }

        (StageLayer bg1, StageLayer bg2) = StageMaps.Stage1(stage1.Wram7E);
        // Each layer is drawn with stage 1's VRAM, tile 0 at byte 4096 x 4 (word $2000) and the
        // stage1-bg sheet. Top-view layers start from their last row, RowCount - 1, and move "up".
        var stages = new List<StageLayerInfo>
        {
            WriteLayer(w, "stage1", bg1, cgram, stage1.Vram, 4096 * 4, "stage1-bg", bg1.RowCount - 1, "up",
                "Rows in memory order. Read from the last row back (the stage starts at the bottom); "
                + "the boss was reached at map address $7E:8A90 (row 209) in the M1 capture; "
                + "rows 0-63 ($7E:7000-$77FF) are read just before the final boss (enemy-findings section 10)."),
            WriteLayer(w, "stage1", bg2, cgram, stage1.Vram, 4096 * 4, "stage1-bg", bg2.RowCount - 1, "up",
                "Read from the last row back; rows 23-26 ($7E:9770-$97AF) are a cloud filler repeated at the "
                + "start and later; rows 0-22 ($7E:9600-$976F) were never read as map in the captures (other data).")
        };

        // The stage index starts at 0, so 0 is stage 1 and 5 is stage 6. These records also feed
        // the ground loads, the tile loads and enemies.json.
        IReadOnlyList<ScriptRecord> records = StageScript.Read(rom, 0);
        // Each record becomes one entry. A command gives its command number and argument, an
        // object its type and argument. The address prints as $1C:xxxx and the raw bytes as
        // uppercase hex pairs from Convert.ToHexString.
        w.WriteJson("stages/stage1/script.json", new ScriptFile(
            $"Records from $1C:{StageScript.Start(rom, 0):X4} up to the next stage's list (stage 1 ends with two guard "
            + "records the stage never reaches; positions need not be in order: a passed position fires at once). "
            + "Fires when the stage position reaches `position`; skipped when the whole trigger word >= $7E:0378 ($7FFF in the captures).",
            records.Select(r => new ScriptEntry($"$1C:{r.Address:X4}", r.Position, r.LevelFlags,
                r.IsCommand ? "command" : "object", r.IsCommand ? r.Command : r.Type,
                r.IsCommand ? r.CommandArgument : r.Argument, System.Convert.ToHexString(r.Bytes))).ToList()));

        // Ground loads are gathered now and written with ground.json further down. The tile loads
        // use bgWord 4096 x 2 = $2000 and objWord 4096 x 5 = $5000. A load to $5000-$5FFF, or
        // below $2000, gets no sheet and no entry.
        List<GroundLoadInfo> groundLoads = WriteGroundLoads(records);
        var tileLoads1 = WriteTileLoads(records, chr, 4096 * 2, 4096 * 5, "stage1");

        // The scroll tables are read from the ROM for stage 1. The literals after the brightness,
        // and the trailing 0, 0, true, false, null, are fixed values this file passes for stage
        // 1's ScrollFile.
        StageScrollTables scroll = StageScrollData.Stage1(rom);
        // The brightness passed is 4 + BrightnessBase, which is the note's 2 x setting + base with
        // the setting at 2: with a base of 3, that is 7.
        w.WriteJson("stages/stage1/scroll.json", new ScrollFile(
            "From the ROM (docs/scroll-findings.md): curves from $1B:F8D2/$1B:FA92 minus the line ($00:ACD1); sky lines "
            + $"and value from $00:ACD1; start speed from the per-stage inits; trigger speeds $01:8E7B and distance ($00:FA41: BG2 travelled); "
            + "ramps $01:E929 (script sub-commands 24 BG1, 25 BG2); backdrop = CGRAM 0 per line from $1E:FAB7 (15-bit BGR); haze = the $2132 byte per line "
            + $"from $01:861A (bits 5-7 channels, 0-4 intensity). Brightness = 2 x setting $1E5E plus {scroll.BrightnessBase} with setting "
            + $"2 as in every capture (a menu setting: Hypothesis), faded in one level per {scroll.FadeStepsPerLevel} "
            + "steps. BG2 hidden and the BG1 ground scroll: IRQ routine $00:8F07 at lines 32/36, lines as matched in Spike A.",
            scroll.SkyLines, scroll.SkyScroll,
            [new("bg1", scroll.CurveBg1.ToList(), scroll.StartSpeed, scroll.Bg1SpeedAfterTrigger),
             new("bg2", scroll.CurveBg2.ToList(), scroll.StartSpeed, scroll.Bg2SpeedAfterTrigger)],
            scroll.TriggerDistance,
            scroll.Ramps.Select(r => new SpeedRampEntry(r.Target, r.Step)).ToList(),
            scroll.Backdrop.ToList(), scroll.Haze.ToList(),
            4 + scroll.BrightnessBase, scroll.FadeStepsPerLevel, 0x21, 0x24, 0x25, "bg2",
            0, 0, true, false, null));

        // The motion tables are written as plain lists, and the wind laser data as one hex string.
        // The enemies.json call after this also reads the scripts of stages 2 to 6, reusing stage
        // 1's records, so its table entries come from every stage.
        ObjectMotionTables tables = ObjectTables.Read(rom);
        w.WriteJson("tables.json", new ObjectTablesFile(
            "From the ROM (docs/ship-findings.md section 6): signed word tables read by angle (0-255 = a full turn) through data bank $01: "
            + $"$01:E129 ($02:BA55), $01:E329 ($02:BA87), $01:E529 ($02:BA77); perspective bytes $01:E729 by Y high byte.",
            tables.SineE129.ToList(), tables.SineE329.ToList(), tables.SineE529.ToList(), tables.Perspective.ToList(),
            System.Convert.ToHexString(WindLaser.Data(rom))));

        // Enemy kinds and their deaths, with the records of every stage's script.
        w.WriteJson("enemies.json", new EnemiesFile(
            "From the ROM (docs/enemy-findings.md section 2): kinds $01:EE8B (hitbox half width and height, hit "
            + "points before the difficulty scaling $02:B7AE, placement mode of $03:B613 through $01:EE75); deaths "
            + "$04:B3AE per type from firstType (score BCD, sound entry of deathSounds $04:B398, explosion byte: "
            + "bit 7 parting bullet, low bits the explosion $02:BCA9); angles $01:E121 (octant table of $02:BB12).",
            EnemyTables.ReadKinds(rom).Select(k => new EnemyKindEntry(k.HalfWidth, k.HalfHeight, k.HitPoints, k.Placement)).ToList(),
            EnemyTables.FirstType,
            EnemyTables.ReadDeaths(rom).Select(d => new EnemyDeathEntry(d.Score, d.Sound, d.Explosion)).ToList(),
            EnemyTables.ReadDeathSounds(rom).ToList(),
            EnemyTables.ReadAngles(rom).ToList(),
            EnemyTableEntries(rom, [.. records, .. StageScript.Read(rom, 1), .. StageScript.Read(rom, 2), .. StageScript.Read(rom, 3), .. StageScript.Read(rom, 4), .. StageScript.Read(rom, 5)])));

        // Row and Column split a HUD offset on a 32-wide BG3 map. Offset 70 gives row 2 (70 >> 5)
        // and column 6 (70 & 31). These are static local functions, so they capture nothing.
        static int Row(int offset) => offset >> 5;
        static int Column(int offset) => offset & 31;

        // The score, lives and weapon icons the game writes while playing, and the fixed text seen in the captures.
        w.WriteJson("hud.json", new HudFile(
            "From the ROM (RomTools Hud): score $02:B989/$B9B8, lives $00:BAAE, weapon icons $02:90AA with the table $01:DD31. "
            + "fixed: \"1P\", \"HI\" and the trailing zeros in the font's letters (digits value + 1, letters from $0B); "
            + "seen in the capture's video-memory dumps, their writer at the stage start is not read yet (Hypothesis).",
            "chr/hud.png", 4096 * 2,
            new[] { (1, 1, '1'), (1, 2, 'P'), (1, 9, '0'), (1, 11, 'H'), (1, 12, 'I'), (1, 19, '0') }
                .Select(f => new HudEntry(f.Item1, f.Item2, Hud.FontEntry(f.Item3))).ToList(),
            new HudNumber(Row(Hud.ScoreOffset), Column(Hud.ScoreOffset), 6, Hud.FontEntry('0')),
            new HudNumber(Row(Hud.HiScoreOffset), Column(Hud.HiScoreOffset), 6, Hud.FontEntry('0')),
            new HudLives(Row(Hud.LivesOffset), Column(Hud.LivesOffset), 4096 * 2 + 96, Hud.MaxLivesShown),
            new HudIcons(Row(Hud.IconsOffset), Column(Hud.IconsOffset), 3, Hud.ReadIcons(rom))));

        // Stage 1's ground table is one byte per BG1 tile number, widened to int for JSON,
        // together with the loads found in its script.
        w.WriteJson("stages/stage1/ground.json", new GroundFile(
            "Ground table $7E:FC00-$FFFF, one byte per BG1 tile number: 0 nothing, 1 stops shots, 2 stops "
            + "shots and erases the tile. Stage 1 ($00:DD90): all quarters from $06:96E8 (zeros), tiles "
            + "512-767 from $0D:948C. loads: script sub-command $0A ($02:C048, table $04:AD59) during the "
            + "stage, in effect from the next step.",
            ObjectTables.Stage1Ground(rom).Select(b => (int)b).ToList(),
            groundLoads));

        // This ties stage 1's files together by relative name: palette, script, the sheet table
        // chr, the two layers, scroll, ground and tile loads. Stage index 0 and the "top" view go
        // with them, and there is no sprites.json or bg3.json here.
        w.WriteJson("stages/stage1/stage.json", new StageFile(
            "stage1", "palettes/stage1.json", "script.json", chr, stages, "scroll.json", "ground.json", tileLoads1, 0, "top", null, null));

        // Stage 2: own palette, tiles and schedule ($00:DE86, list $01:8E3F entry 1 = $01:8DFE).
        LoadedMemory stage2 = Stage2Setup.LoadMemory(rom);
        // Stage 2 has its own palette and its own cgram2, used for its two layers; its sprite
        // frame images further down still use stage 1's cgram.
        palette2 = Stage2Setup.Palette(rom);
        // cgram2 holds the 256 stage 2 colours as ARGB integers. Only stage 2's WriteLayer calls
        // use it.
        var cgram2 = Enumerable.Range(0, 256).Select(i => Argb(Palettes.Colour(palette2, i))).ToArray();
        // Stage 2's palette file has the same shape as stage 1's: text colours, raw values and the
        // colours that change while playing.
        w.WriteJson("palettes/stage2.json", new PaletteFile("stage2",
            Enumerable.Range(0, 256).Select(i => $"#{Argb(Palettes.Colour(palette2, i)) & 0xFFFFFF:X6}").ToList(),
            Enumerable.Range(0, 256).Select(i => Palettes.Colour(palette2, i)).ToList(),
            Stage2Setup.RunTimeColours.ToList(),
            "Request 0 (whole palette $04:BA2B), stage 2 list ($01:8E3F entry 1 = $01:8DFE), "
            + "colours 28-31 from $01:86F4 (stage setup $00:DE86). runTimeColours change while playing "
            + "(seen in the capture; writers not read yet): 42-45, 62-63, 94, 104, 111, 142."));

        // Stage 2's sheet table starts empty. It gets its own tiles plus entries shared from stage
        // 1's table, and stages 4 and 6 copy from it later.
        var chr2 = new SortedDictionary<string, ChrSheetInfo>(StringComparer.Ordinal);
        // Stage 2's BG tiles start at byte 0 (word $0000). 8192 x 4 = 32768 bytes at 4 bits per
        // pixel give 1024 tiles.
        Put(chr2, "stage2-bg", "stage2-bg", stage2.Vram, 0, 8192 * 4, 4,
            "VRAM word $0000 (BG1/BG2 tile 0): $0D:B288, $0D:C4DF, $0D:DA0F, $0D:EDEC via $7F:8000, "
            + "uploaded by the stage 2 loader $00:F451");
        // This reuses stage 1's HUD sheet info as it is, with no new file.
        chr2["hud"] = chr["hud"];
        // 9 x 16 = 144 bytes at 2 bits per pixel give 9 tiles, the BG3 tiles 247-255 named in the
        // note.
        Put(chr2, "stage2-stars", "stage2-stars", Stage2Setup.StarTiles(rom), 0, 9 * 16, 2,
            "$0D:FACF to VRAM word $57B8 ($00:DE3C): BG3 tiles 247-255 (the stars), over the HUD font's");
        // The key stays obj-fixed so every stage's table names its fixed page alike. The file is
        // stage2-obj-fixed, so it does not collide with stage 1's file in written.
        byte[] fixedPage2 = Lz.Decompress(rom, 0x0E, 0x8000).Data;
        Put(chr2, "obj-fixed", "stage2-obj-fixed", fixedPage2, 0, 4096 * 2, 4, "VRAM word $7000 (sprite tiles 256-511): $0E:8000 ($00:DE18)");

        // The boss's mode-7 tiles.
        byte[] bossTiles = RingLz.Decompress(rom, 0x0D, 0x9EC8).Data;
        // 0x35C0 = 13760 bytes at 8 bits per pixel (64 bytes a tile) give 215 tiles.
        Put(chr2, "boss-mode7", "stage2-boss-mode7", bossTiles, 0, 0x35C0, 8,
            "the boss's mode-7 tiles (8 bits per pixel, the full palette index): $0D:9EC8 unpacked by the ring decompressor "
            + "$00:866C to $7F:C000, the first $35C0 bytes uploaded to the high bytes of VRAM words 0-$35BF by boss state 3 "
            + "($03:F92E); tilemap: table stage2BossPicture");

        // Bank and address are packed in one number: 0xAE29D >> 16 is 0x0A and & 0xFFFF is 0xE29D.
        // Formatted with X6 this gives obj-stream-0AE29D and obj-stream-0A8C6A, names stage 1
        // already wrote, so only 0AF65A yields a new file.
        foreach ((int data, string origin) in new[]
        {
            (0xAE29D, "$7F:0000 ($00:DD1E): the side-view ship's streamed tiles (step 4)"),
            (0xAF65A, "$7F:8000 ($00:DD2D): + $1000 and + $1200 uploaded to sprite tiles 128 and 144, the first $C00 bytes copied to $7F:6000"),
            (0xA8C6A, "$7F:8000 ($00:DBA5, all stages): the explosions' tiles 226-255"),
        })
        {
            // Each stream is decompressed from its unpacked bank and address.
            byte[] decompressed = Lz.Decompress(rom, data >> 16, data & 0xFFFF).Data;
            // The key and the file name are the same here. That lets stages 4 and 6 copy chr2
            // entries by these exact strings.
            string id = $"obj-stream-{data:X6}";
            // Whole 4-bit tiles are kept, as in stage 1's stream sheets.
            Put(chr2, id, id, decompressed, 0, decompressed.Length - decompressed.Length % 32, 4,
                $"${data >> 16:X2}:{data & 0xFFFF:X4} decompressed to {origin}");
        }

        // Stage 2 uses the same enemy animation sheet as stage 1.
        chr2["enemy-cycle"] = chr["enemy-cycle"];

        // These are the side-view weapons. Each keeps stage 1's key weapon-NN but points at the
        // file weapon-side-NN, so stage 2's table resolves the same keys to other images.
        var weapons2 = new List<WeaponGraphics>();
        for (int n = 1; n <= 11; n++)
        {
            // true selects the side-view weapon table. As on stage 1, numbers with no tiles are
            // left out.
            byte[] tiles = SpritePage.WeaponTiles(rom, n, true);
            if (tiles.Length == 0) continue;
            // The entry address packs bank and offset as on stage 1, for the note only.
            int entryAddress = SpritePage.WeaponBlock(rom, n, true);
            // The key is shared with the top-view weapon and the file is separate, so Put writes a
            // new image per side-view weapon.
            Put(chr2, $"weapon-{n:D2}", $"weapon-side-{n:D2}", tiles, 0, tiles.Length, 4,
                $"weapon {n}: ${entryAddress >> 16:X2}:{entryAddress & 0xFFFF:X4} from the side-view table "
                + "$01:873F, 32 tiles at sprite tile 32 x (slot + 1) ($00:DCB1)");
            // stages 4 and 6 copy chr2[weapon.Sheet] for each of these entries.
            weapons2.Add(new WeaponGraphics(n, $"weapon-{n:D2}"));
        }

        (StageLayer s2bg1, StageLayer s2bg2) = StageMaps.Stage2(stage2.Wram7E);
        // The side-view layers have tile 0 at byte 0 of stage 2's VRAM, start at column 0 and move
        // "right".
        var stages2 = new List<StageLayerInfo>
        {
            WriteLayer(w, "stage2", s2bg1, cgram2, stage2.Vram, 0, "stage2-bg", 0, "right",
                "Side view: 8 screen rows, columns from the stage start ($7E:8000, 31 pages of 8 x 8 metatiles; "
                + "metatiles $7E:B000). The scroll stops at position 8,064, past the map's 248 columns (7,936 px): "
                + "the boss arena is drawn in mode 7 (step 8)."),
            WriteLayer(w, "stage2", s2bg2, cgram2, stage2.Vram, 0, "stage2-bg", 0, "right",
                "Side view: 8 screen rows, columns from the stage start ($7E:8F80, 14 pages; metatiles $7E:C6E0). "
                + "Moves at half BG1's speed; what it shows past column 111 is open."),
        };

        // Index 1 is stage 2's script. Its records feed script.json, the tile loads and the ground
        // load check.
        IReadOnlyList<ScriptRecord> records2 = StageScript.Read(rom, 1);
        w.WriteJson("stages/stage2/script.json", new ScriptFile(
            $"Records from $1C:{StageScript.Start(rom, 1):X4} up to the next stage's list (the last real "
            + "record at position 8,064, then two guard records). Fires when the stage position reaches "
            + "`position` (not negated on side-view stages, $5C = 0); skipped when the whole trigger word >= $7E:0378.",
            records2.Select(r => new ScriptEntry($"$1C:{r.Address:X4}", r.Position, r.LevelFlags,
                r.IsCommand ? "command" : "object", r.IsCommand ? r.Command : r.Type,
                r.IsCommand ? r.CommandArgument : r.Argument, System.Convert.ToHexString(r.Bytes))).ToList()));

        // The stage 2 script's tile loads.
        List<TileLoadInfo> tileLoads2 = WriteTileLoads(records2, chr2, 0, 8192 * 2, "stage2", 8192 * 2);
        // The tile loads above use bgWord 0 and objWord = bgBase = 8192 x 2 = $4000: words below
        // $4000 are BG tiles, $4000-$5FFF are BG2 map words, and from $6000 on they are sprite
        // tiles. Because ground.json below is written with an empty load list, any sub-command 10
        // in this script stops the conversion instead of being dropped.
        if (records2.Any(r => r.IsCommand && r.Command is 10))
            throw new InvalidDataException("stage 2 has ground loads: not handled yet");

        // Stage 2's ground table comes from the state its setup leaves in memory; the load list is
        // empty, which the check just above enforces.
        w.WriteJson("stages/stage2/ground.json", new GroundFile(
            "Ground table $7E:FC00-$FFFF as stage 2's setup ($00:DDDC) leaves it: quarters from $0E:CE0D, "
            + "$0E:CE4D, $0E:CE55, $0E:CE9C (ROM read; not checked against a capture: Hypothesis). Meaning as stage 1's.",
            Stage2Setup.Ground(stage2).Select(b => (int)b).ToList(),
            []));

        // Stage 2's BG3: the starfield below the HUD.
        w.WriteJson("stages/stage2/bg3.json", new Bg3File(
            "The starfield: BG3 map rows 4-31 from $0E:C31C (uploaded to VRAM word $5880 by $00:DE60); the HUD is "
            + "rows 0-3 (hud.json). BG3 scrolls per line in the open-space sections (HDMA $7E:F600, step 3); in the "
            + "mode-2 sections BG3 is not shown.",
            "stage2-stars", 247, 4, 32, 28, Stage2Setup.StarMap(rom).Select(e => (int)e).ToList(), null, null));

        // Stage 2's sprite tiles 0-255: the side-view ship's streamed sheets and the stage uploads.
        w.WriteJson("stages/stage2/sprites.json", new SpritesFile(
            "Sprite tiles 0-255 on stage 2 (docs/stage2-findings.md section 8). "
            + $"shipFrames: the side-view ship, streamed as on stage 1 ($02:8001, the same table $01:DCBF) from "
            + $"$0A:E29D at $7F:0000 and the first $C00 bytes of $0A:F65A at $7F:6000 (explosion frames; Verified "
            + $"against the video-memory dumps, M5 step 4). stageUploads as on stage 1 but from $0A:F65A ($00:DD13). "
            + "weapons: the side-view table $01:873F. enemyCycle: the same 13 frames as stage 1 (Verified).",
            Synolor.RomTools.ShipGraphics.FrameOffsets(rom).Select((o, i) => o < 0x6000
                ? new ShipFrameEntry(i, $"obj-stream-{0x0AE29D:X6}", o / 32)
                : new ShipFrameEntry(i, $"obj-stream-{0x0AF65A:X6}", (o - 0x6000) / 32)).ToList(),
            new List<SpriteUpload>(SpritePage.Stage1Uploads.Select(u => new SpriteUpload(u.Item2, u.Item3, $"obj-stream-{0x0AF65A:X6}", u.Item1 / 32)))
                { new(226, 30, $"obj-stream-{0x0A8C6A:X6}", 0) },
            weapons2,
            new EnemyCycle("enemy-cycle", EnemyGraphics.FrameCount, 36, 192, 34, 240)));

        // The SideScrollFile takes per-layer start and trigger speeds, trigger distance, ramps,
        // brightness and the gradient. The other numbers are literals this file supplies for stage
        // 2.
        SideScrollTables scroll2 = StageScrollData.Stage2(rom);
        w.WriteJson("stages/stage2/scroll.json", new SideScrollFile(
            "From the ROM (docs/stage2-findings.md section 9): the start speed of every per-stage init, speeds after "
            + $"the trigger from entry 1 of $01:8E7B, the trigger $00:F9D9 (BG2's position $080E >= the distance), "
            + $"the ramp table $01:E929, brightness as stage 1's. Map x = (h-scroll + mapXOffset) mod 512 in the "
            + $"64-tile tilemap (Verified, dumps). Stars: $00:B02A/$00:B087, starLines per-line scrolls from line "
            + $"starsFirstLine on, repeated (speeds random at the setup: game logic). Gradient: $1E:FA78 (HDMA "
            + $"channel 7 -> $2132) as the fixed colour per line, added to BG2 ($2131 = 2) after sub-command $0C. "
            + "bandFirstLine: the mode-2 band's IRQ line ($00:9396).",
            [new("bg1", scroll2.StartSpeed, scroll2.Bg1SpeedAfterTrigger),
             new("bg2", scroll2.StartSpeed, scroll2.Bg2SpeedAfterTrigger)],
            scroll2.TriggerDistance,
            scroll2.Ramps.Select(r => new SpeedRampEntry(r.Target, r.Step)).ToList(),
            4 + scroll2.BrightnessBase, scroll2.FadeStepsPerLevel,
            128, 19, 24, scroll2.Gradient.ToList(), "bg2", 24, 2, 0, null, null, null));

        // This is stage 2's stage file with index 1 and the "side" view. It also names the
        // sprites.json and bg3.json written above in the same folder.
        w.WriteJson("stages/stage2/stage.json", new StageFile(
            "stage2", "palettes/stage2.json", "script.json", chr2, stages2, "scroll.json", "ground.json", tileLoads2,
            1, "side", "sprites.json", "bg3.json"));

        // Stage 3: own palette and schedule ($00:DEB0, list $01:8E3F entry 2 = $01:8E0F).
        LoadedMemory stage3 = Stage3Setup.LoadMemory(rom);
        // Stage 3 has its own palette and cgram3, which only its two layers use.
        palette3 = Stage3Setup.Palette(rom);
        // cgram3 holds the 256 stage 3 colours as ARGB integers.
        var cgram3 = Enumerable.Range(0, 256).Select(i => Argb(Palettes.Colour(palette3, i))).ToArray();
        // Stage 3's palette file has the same shape as the earlier stages'.
        w.WriteJson("palettes/stage3.json", new PaletteFile("stage3",
            Enumerable.Range(0, 256).Select(i => $"#{Argb(Palettes.Colour(palette3, i)) & 0xFFFFFF:X6}").ToList(),
            Enumerable.Range(0, 256).Select(i => Palettes.Colour(palette3, i)).ToList(),
            Stage3Setup.RunTimeColours.ToList(),
            "Request 0 (whole palette $04:BA2B), stage 3 list ($01:8E3F entry 2 = $01:8E0F), HUD colours "
            + "29-31 from $04:C25F as on stage 1 (writer not read). Verified: equal to the capture's palette as "
            + "play starts. runTimeColours change while playing (seen in the capture; writers not read yet)."));

        // chr3 is assigned here because CopyFromRam, called below, writes its work RAM sheets into
        // it.
        chr3 = new SortedDictionary<string, ChrSheetInfo>(StringComparer.Ordinal);
        // Tile 0 is at byte 16384 (word $2000). 24576 bytes at 4 bits per pixel give 768 tiles.
        Put(chr3, "stage3-bg", "stage3-bg", stage3.Vram, 4096 * 4, 4096 * 6, 4,
            "VRAM word $2000 (BG1/BG2 tile 0): $0F:BCD1 (tiles 0-154), $0F:C9AA (469-511), $0F:CD72 (512-623) via $7F:8000, "
            + "uploaded by the stage 3 loader $00:F4F6; 155-255 the fixed page's tail left at $7F:9360 by the setup; "
            + "256-468 and 624-767 blank here (older $7F contents in the original, replaced by the script's tile loads)");
        // Stage 3 shares stage 1's HUD sheet info.
        chr3["hud"] = chr["hud"];
        // Stage 3 has its own fixed sprite page under the common key obj-fixed.
        byte[] fixedPage3 = Lz.Decompress(rom, 0x0F, 0x9DE2).Data;
        // The file name stage3-obj-fixed keeps it apart from the other stages' fixed pages in
        // written.
        Put(chr3, "obj-fixed", "stage3-obj-fixed", fixedPage3, 0, 4096 * 2, 4, "VRAM word $7000 (sprite tiles 256-511): $0F:9DE2 ($00:DF30)");
        // This page is decompressed and kept whole for the stage 3 sprite uploads.
        byte[] spritePage3 = Lz.Decompress(rom, 0x0F, 0xB180).Data;
        // 0x0F0000 + 0xB180 = 0x0FB180 gives the name obj-stream-0FB180. The stage 3 sprite
        // uploads refer to it through spriteSheet3.
        spriteSheet3 = $"obj-stream-{0x0F0000 + 0xB180:X6}";
        // Whole 4-bit tiles are kept. The uploads address it at tile offset / 32, so + $200 is
        // sheet tile 16.
        Put(chr3, spriteSheet3, spriteSheet3, spritePage3, 0, spritePage3.Length - spritePage3.Length % 32, 4,
            "$0F:B180 decompressed to $7F:8000 ($00:DEF7): + 0 uploaded to sprite tiles 136-143, + $200 to tiles 152-191");
        // Stage 3 is top view and streams the ship from stage 1's sheets, so their infos are
        // copied by name.
        foreach (string sheet in new[] { "obj-stream-0AECBB", "obj-stream-0CEC88", "obj-stream-0A8C6A" })
            chr3[sheet] = chr[sheet];
        // Stage 3 uses the same enemy animation sheet as stage 1.
        chr3["enemy-cycle"] = chr["enemy-cycle"];
        // Stage 3 uses the top-view weapon sheets, copied from stage 1's table.
        foreach (WeaponGraphics weapon in weapons)
            chr3[weapon.Sheet] = chr[weapon.Sheet];

        (StageLayer s3bg1, StageLayer s3bg2) = StageMaps.Stage3(stage3.Wram7E);
        // Both layers draw with stage 3's VRAM, tile 0 at byte 16384 (word $2000), and start from
        // their last row.
        var stages3 = new List<StageLayerInfo>
        {
            WriteLayer(w, "stage3", s3bg1, cgram3, stage3.Vram, 4096 * 4, "stage3-bg", s3bg1.RowCount - 1, "up",
                "Rows in memory order ($7E:8000-$A2FF, metatiles $7E:B700). Read from the last row back (base $0828 = $22F0). "
                + "Past row 0 the fetch reads metatile 0 (stage index 2 fetches anyway, $00:FACA); the boss is drawn on "
                + "BG1 (step 12h). Drawn with the tiles as the stage starts: later rows use the script's tile loads."),
            WriteLayer(w, "stage3", s3bg2, cgram3, stage3.Vram, 4096 * 4, "stage3-bg", s3bg2.RowCount - 1, "up",
                "Rows in memory order ($7E:A300-$B6FF, the same metatiles as BG1). Read from the last row back "
                + "(base $082A = $36F0); the top-view fetch with 16 metatiles per row as BG1 (stage 1's BG2 has 8).")
        };

        // Index 2 is stage 3's script.
        IReadOnlyList<ScriptRecord> records3 = StageScript.Read(rom, 2);
        w.WriteJson("stages/stage3/script.json", new ScriptFile(
            $"Records from $1C:{StageScript.Start(rom, 2):X4} up to the next stage's list (the last real "
            + "record at position 10,192, then two guard records; positions need not be in order: a passed position fires at once). "
            + "Fires when the stage position reaches `position`; skipped when the whole trigger word >= $7E:0378.",
            records3.Select(r => new ScriptEntry($"$1C:{r.Address:X4}", r.Position, r.LevelFlags,
                r.IsCommand ? "command" : "object", r.IsCommand ? r.Command : r.Type,
                r.IsCommand ? r.CommandArgument : r.Argument, System.Convert.ToHexString(r.Bytes))).ToList()));

        // Stage 3's tile loads.
        tileLoads3 = WriteTileLoads(records3, chr3, 4096 * 2, 4096 * 5, "stage3");

        // The script's loads into work RAM ($7F), replayed so the copies from it read what the script left there.
        ram7F = new byte[0x10000];
        // The copy ids are 256 + n, above any byte-sized argument, so the first copy is id 256
        // with the sheet copy3-100 and cannot replace a script load.
        int copies3 = 0;
        // Sub-commands 6, 7 and 8 are taken in script order, with no sort by position. Every such
        // entry's load is applied to ram7F, including a sub-command 7 entry's own. Each 7 then
        // copies what ram7F holds at that point.
        foreach (ScriptRecord r in records3.Where(r => r.IsCommand && r.Command is 6 or 7 or 8))
        {
            // The argument selects an entry in the tile load table. Its Source, Buffer, VramWord
            // and Bytes drive both the replay and the copy.
            TileLoadEntry entry = TileLoads.Read(rom, r.CommandArgument);
            // Entries with no source, or with a buffer outside bank $7F, leave ram7F unchanged.
            ApplyTileLoad(entry);
            // Only sub-command 7 produces a copy sheet, numbered in the order the copies appear.
            if (r.Command == 7) CopyFromRam(entry, 256 + copies3++);
        }
        // Load $1A is applied after the loop, over what the script's loads left, and then copied
        // under id 0x1A.
        TileLoadEntry load1A = TileLoads.Read(rom, 0x1A);
        // The load writes into ram7F through the same rules as in the loop.
        ApplyTileLoad(load1A);
        // Because CopyFromRam removes any tileLoads3 entry with that argument, this work RAM copy
        // replaces the sheet-based load $1A WriteTileLoads produced, when the copy lands on BG
        // from $2000 or on sprite tiles.
        CopyFromRam(load1A, 0x1A);
        // Load $4D is copied without being applied again, so it reads ram7F as the loop and load
        // $1A left it, and it replaces any load $4D entry.
        CopyFromRam(TileLoads.Read(rom, 0x4D), 0x4D);

        // Stage 3's ground table comes from its setup's memory. Its loads are gathered from the
        // stage 3 records here rather than earlier.
        w.WriteJson("stages/stage3/ground.json", new GroundFile(
            "Ground table $7E:FC00-$FFFF as stage 3's setup leaves it ($00:DEB0: all quarters from $06:96E8, zeros). "
            + "loads: script sub-command $0A ($02:C048, table $04:AD59) during the stage, in effect from the next step. "
            + "Meaning as stage 1's.",
            Stage3Setup.Ground(stage3).Select(b => (int)b).ToList(),
            WriteGroundLoads(records3)));

        // Here offsets from 0x6000 on map to obj-stream-0CEC88 at (offset - 0x6000) / 32, so
        // 0x6040 is tile 2, and lower offsets map to obj-stream-0AECBB at offset / 32. The uploads
        // are stage 1's, then stage 3's own from spriteSheet3, then tiles 226-255.
        w.WriteJson("stages/stage3/sprites.json", new SpritesFile(
            "Sprite tiles 0-255 on stage 3 (docs/stage3-findings.md section 8). shipFrames, weapons and enemyCycle "
            + "as stage 1 (the same $00:DD33 and top-view weapon table; the cycle frames Verified in every dump). "
            + "stageUploads: stage 1's, then $0F:B180's tiles 136-143 and 152-191 ($00:DEF7; Verified).",
            Synolor.RomTools.ShipGraphics.FrameOffsets(rom).Select((o, i) => o >= 0x6000
                ? new ShipFrameEntry(i, "obj-stream-0CEC88", (o - 0x6000) / 32)
                : new ShipFrameEntry(i, "obj-stream-0AECBB", o / 32)).ToList(),
            [.. SpritePage.Stage1Uploads.Select(u => new SpriteUpload(u.Item2, u.Item3, "obj-stream-0CEC88", u.Item1 / 32)),
             .. Stage3Setup.SpriteUploads.Select(u => new SpriteUpload(u.Item2, u.Item3, spriteSheet3, u.Item1 / 32)),
             new(226, 30, "obj-stream-0A8C6A", 0)],
            weapons,
            new EnemyCycle("enemy-cycle", EnemyGraphics.FrameCount, 36, 192, 34, 240)));

        // This is stage 3's stage file with index 2, the "top" view and a sprites.json but no
        // bg3.json.
        w.WriteJson("stages/stage3/stage.json", new StageFile(
            "stage3", "palettes/stage3.json", "script.json", chr3, stages3, "scroll.json", "ground.json", tileLoads3, 2, "top",
            "sprites.json", null));

        // If Bg2StartSpeed is null, BG2 starts at the common start speed. TriggerOnBg1 picks which
        // layer's travel the trigger measures. HorizontalRange and HorizontalBase are passed where
        // stages 1 and 5 pass 0, 0.
        StageScrollTables scroll3 = StageScrollData.Stage3(rom);
        w.WriteJson("stages/stage3/scroll.json", new ScrollFile(
            "From the ROM (docs/stage3-findings.md section 9): the curves, sky lines and ramps are stage 1's "
            + $"(the builders $00:ACD1 and $02:C22B do not depend on the stage); BG2 starts at the speed $00:FA24 stores "
            + $"and the trigger measures BG1 (distance from its CMP); speeds after it from $01:8E7B entry 2; the sideways scroll "
            + $"stays within horizontalRange pixels and horizontalBase is added to the registers ($00:CAA2); "
            + $"backdrop = CGRAM 0 per line from $1E:FB04; haze from $01:8664 ($00:DC52). Brightness and fade as stage 1.",
            scroll3.SkyLines, scroll3.SkyScroll,
            [new("bg1", scroll3.CurveBg1.ToList(), scroll3.StartSpeed, scroll3.Bg1SpeedAfterTrigger),
             new("bg2", scroll3.CurveBg2.ToList(), scroll3.Bg2StartSpeed ?? scroll3.StartSpeed, scroll3.Bg2SpeedAfterTrigger)],
            scroll3.TriggerDistance,
            scroll3.Ramps.Select(r => new SpeedRampEntry(r.Target, r.Step)).ToList(),
            scroll3.Backdrop.ToList(), scroll3.Haze.ToList(),
            4 + scroll3.BrightnessBase, scroll3.FadeStepsPerLevel, 0x21, 0x24, 0x25, scroll3.TriggerOnBg1 ? "bg1" : "bg2",
            scroll3.HorizontalRange, scroll3.HorizontalBase, false, false, null));

        // Stage 4: own palette and schedule ($00:DF0B, list $01:8E3F entry 3 = $01:8E20).
        LoadedMemory stage4 = Stage4Setup.LoadMemory(rom);
        // Stage 4 has its own palette and cgram4 for its layers.
        palette4 = Stage4Setup.Palette(rom);
        // cgram4 holds the 256 stage 4 colours as ARGB integers.
        var cgram4 = Enumerable.Range(0, 256).Select(i => Argb(Palettes.Colour(palette4, i))).ToArray();
        // Stage 4's palette file has the same shape as the earlier stages'.
        w.WriteJson("palettes/stage4.json", new PaletteFile("stage4",
            Enumerable.Range(0, 256).Select(i => $"#{Argb(Palettes.Colour(palette4, i)) & 0xFFFFFF:X6}").ToList(),
            Enumerable.Range(0, 256).Select(i => Palettes.Colour(palette4, i)).ToList(),
            Stage4Setup.RunTimeColours.ToList(),
            "Request 0 (whole palette $04:BA2B), colours 28-31 from $04:BA65 (stage setup $00:E032), then the "
            + "stage 4 list ($01:8E3F entry 3 = $01:8E20, which rewrites 29-31). Verified: equal to the capture's "
            + "palette as play starts. runTimeColours change every step (81-86 and 113-118 cycle, 142 the ship's "
            + "pulse; writers not read yet)."));

        // Stage 4's sheet table; it takes the side-view sheets from chr2, and stages 5 and 6 later
        // copy its sprite sheet.
        var chr4 = new SortedDictionary<string, ChrSheetInfo>(StringComparer.Ordinal);
        // Tile 0 is at byte 8192 (word $1000). 25952 bytes at 4 bits per pixel give 811 tiles,
        // numbers 0-810 as the note says.
        Put(chr4, "stage4-bg", "stage4-bg", stage4.Vram, 4096 * 2, 25952, 4,
            "VRAM word $1000 (BG1/BG2 tile 0): $11:B8E1, $11:D6A1, $0F:DC57, $12:F3AC via $7F:8000, uploaded by the "
            + "stage 4 loader $00:F5AA; tiles 0-810 (811-895 hold older $7F contents in the original, 896-1023 are BG2's tilemap at word $4800)");
        // Stage 4 shares stage 1's HUD sheet info.
        chr4["hud"] = chr["hud"];
        // 144 bytes at 2 bits per pixel give the 9 tiles 247-255.
        Put(chr4, "stage4-water", "stage4-water", Stage4Setup.WaterTiles(rom), 0, 9 * 16, 2,
            "BG3 tiles 247-255 (the water): the HUD font block $06:8000's own tiles, uploaded again to VRAM word "
            + "$57B8 by the setup ($00:DFBA)");
        // Stage 4's fixed sprite page goes under the common key with its own file name.
        byte[] fixedPage4 = Lz.Decompress(rom, 0x12, 0xCF7B).Data;
        // The file name stage4-obj-fixed keeps it apart from the other stages' fixed pages in
        // written.
        Put(chr4, "obj-fixed", "stage4-obj-fixed", fixedPage4, 0, 4096 * 2, 4, "VRAM word $7000 (sprite tiles 256-511): $12:CF7B ($00:DFC9)");
        // This page feeds stage 4's sprite uploads and is reused by stages 5 and 6.
        byte[] spritePage4 = Lz.Decompress(rom, 0x12, 0xEF32).Data;
        // 0x120000 + 0xEF32 gives obj-stream-12EF32.
        spriteSheet4 = $"obj-stream-{0x120000 + 0xEF32:X6}";
        // Whole 4-bit tiles are kept. Sheet tile 16 is the + $200 the note mentions.
        Put(chr4, spriteSheet4, spriteSheet4, spritePage4, 0, spritePage4.Length - spritePage4.Length % 32, 4,
            "$12:EF32 decompressed to $7F:8000 ($00:DFED): + 0 uploaded to sprite tiles 136-143, + $200 to tiles 152-191");
        // Stage 4 is side view, so it takes stage 2's ship streams, explosion tiles and enemy
        // cycle by these names. The X6 strings match the ids stage 2 stored.
        foreach (string sheet in new[] { $"obj-stream-{0x0AE29D:X6}", $"obj-stream-{0x0AF65A:X6}", $"obj-stream-{0x0A8C6A:X6}", "enemy-cycle" })
            chr4[sheet] = chr2[sheet];
        // Stage 4 uses the side-view weapon sheets, copied from chr2.
        foreach (WeaponGraphics weapon in weapons2)
            chr4[weapon.Sheet] = chr2[weapon.Sheet];

        (StageLayer s4bg1, StageLayer s4bg2) = StageMaps.Stage4(stage4.Wram7E);
        // Both layers draw with stage 4's VRAM, tile 0 at byte 8192 (word $1000), from column 0
        // moving "right".
        var stages4 = new List<StageLayerInfo>
        {
            WriteLayer(w, "stage4", s4bg1, cgram4, stage4.Vram, 4096 * 2, "stage4-bg", 0, "right",
                "Side view: 16 screen rows (the 64-tile tilemap at word 0), columns from the stage start "
                + "($7E:8000, 31 pages of 8 columns x 16 rows, column fetch $00:F76D; metatiles $7E:B000). Rows "
                + "8-15 of columns 240-247 lie past the loaded block (zero here; the scroll stops at position "
                + "7,536, before them). Drawn with the tiles as the stage starts: later columns use the script's tile loads."),
            WriteLayer(w, "stage4", s4bg2, cgram4, stage4.Vram, 4096 * 2, "stage4-bg", 0, "right",
                "Side view: 16 screen rows (the 32x64 tilemap at word $4800), columns from $7E:9F00 (the same "
                + "metatiles as BG1). Columns 0-31 repeat every 4; rows 8-15 of columns 32-39 lie past the loaded block (zero here); whether the fetch reaches them: step 12n."),
        };

        // Index 3 is stage 4's script.
        IReadOnlyList<ScriptRecord> records4 = StageScript.Read(rom, 3);
        w.WriteJson("stages/stage4/script.json", new ScriptFile(
            $"Records from $1C:{StageScript.Start(rom, 3):X4} up to the next stage's list (the last real "
            + "record at position 7,536, then two guard records). Fires when the stage position reaches "
            + "`position` (not negated on side-view stages, $5C = 0); skipped when the whole trigger word >= $7E:0378.",
            records4.Select(r => new ScriptEntry($"$1C:{r.Address:X4}", r.Position, r.LevelFlags,
                r.IsCommand ? "command" : "object", r.IsCommand ? r.Command : r.Type,
                r.IsCommand ? r.CommandArgument : r.Argument, System.Convert.ToHexString(r.Bytes))).ToList()));

        // The script's tile loads; the copies from work RAM follow below.
        List<TileLoadInfo> tileLoads4 = WriteTileLoads(records4, chr4, 4096, 0x4800, "stage4", 0x4800);

        // Stage 4's script copies from work RAM ($7F): replay its loads there (sub-command 8) in position order and
        // write each copy (sub-command 7) as a sheet of its own.
        var ram = new byte[0x10000];
        // The copies are appended to tileLoads4, which WriteTileLoads filled with bgWord $1000 and
        // objWord = bgBase = $4800. The copy ids are 256 + n, like stage 3's, so they stay apart
        // from script arguments.
        int copy4 = 0;
        // Only sub-commands 7 and 8 are taken here, sorted by position. OrderBy is stable, so
        // equal positions keep script order, and a copy sees every load fired at an earlier
        // position even when the script lists it later.
        foreach (ScriptRecord r in records4.Where(r => r.IsCommand && r.Command is 7 or 8).OrderBy(r => r.Position))
        {
            // The entry comes from the tile load table for this argument.
            TileLoadEntry entry = TileLoads.Read(rom, r.CommandArgument);
            // Sub-command 8 updates the local work RAM image; sub-command 7 turns part of that
            // image into a sheet.
            if (r.Command == 8)
            {
                // A load with no source, or one whose buffer is outside bank $7F, leaves the image
                // as it is.
                if (entry.Source != 0 && entry.Buffer >> 16 == 0x7F)
                {
                    // The source address packs the bank in bits 16-23 and the offset in the low 16
                    // bits.
                    byte[] decompressed = Lz.Decompress(rom, entry.Source >> 16, entry.Source & 0xFFFF).Data;
                    // The copy stops at the end of the bank. A buffer at $7FF000 with 0x2000 bytes
                    // copies only 0x1000.
                    Array.Copy(decompressed, 0, ram, entry.Buffer & 0xFFFF,
                        Math.Min(decompressed.Length, 0x10000 - (entry.Buffer & 0xFFFF)));
                }
            }
            else
            {
                // Bytes / 32 gives whole 4-bit tiles; any remainder is not copied.
                int tiles = entry.Bytes / 32;
                // The first copy gets id 256, or 0x100.
                int copyId = 256 + copy4++;
                // 256 formats as copy4-100.
                string id = $"copy4-{copyId:X3}";
                // The sheet reads ram from the buffer's low 16 bits for tiles x 32 bytes, as the
                // replay left it at this position.
                Put(chr4, id, id, ram, entry.Buffer & 0xFFFF, tiles * 32, 4,
                    $"work RAM ${entry.Buffer:X6} (what the script's loads left there), copied to VRAM word "
                    + $"${entry.VramWord:X4} by entry $04:{0xA863 + 10 * entry.Argument:X4}");
                // Words below $4800 count as BG tiles from $1000, so $1800 is tile (0x800) / 16 =
                // 128. Others count as sprite tiles from $6000, so $6400 is tile 64.
                bool onBg1 = entry.VramWord < 0x4800;
                // The entry keeps the copy id, layer, first tile, tile count, sheet name and a
                // note with the argument and position.
                tileLoads4.Add(new TileLoadInfo(copyId, onBg1 ? "bg" : "obj",
                    onBg1 ? (entry.VramWord - 0x1000) / 16 : (entry.VramWord - 0x6000) / 16, tiles,
                    id, $"sub-command 7 argument ${entry.Argument:X2} at position {r.Position}: copied from work RAM", null));
            }
        }

        // Stage 4's ground table comes from its setup's memory, with the sub-command $0A loads
        // gathered from its records.
        w.WriteJson("stages/stage4/ground.json", new GroundFile(
            "Ground table $7E:FC00-$FFFF as stage 4's setup ($00:DF69) leaves it: quarters from $13:C64C, $13:C663, "
            + "$13:C69F, $13:C6E6 (ROM read; not checked against a capture: Hypothesis). loads: script sub-command $0A "
            + "($02:C048, table $04:AD59). Meaning as stage 1's.",
            Stage4Setup.Ground(stage4).Select(b => (int)b).ToList(),
            WriteGroundLoads(records4)));

        // The water: the animated surface rows, then the water body down to row 63.
        surface4 = Stage4Setup.WaterSurfaceFrameEntries(rom);
        // BG3 rows 40-63 are 24 rows of 32 entries, 768 in all. Frame 0's 64 surface entries come
        // first, then (64 - 40 - 2) x 32 = 704 copies of the water entry 0x3CF7.
        const int waterTopRow = 40;
        // The animation record lists four frames, each the next 64 surface entries (Skip(64 x f)),
        // drawn over the two rows from row 40.
        w.WriteJson("stages/stage4/bg3.json", new Bg3File(
            $"The water: BG3 map (32x64 at VRAM word $5800) rows {waterTopRow}-63 below the HUD (rows 0-2, hud.json; "
            + $"rows 3-{waterTopRow - 1} empty): the surface rows 40-41 (animation) and the water body (entry $3CF7, tile 247) "
            + $"to row 63. Its tiles 247-255 are the HUD font block's own. On the main screen alone, added onto the "
            + $"sub screen with the cave (colour maths $2131 = $27); the IRQ at line 24 sets its vertical scroll "
            + "(step 12n). Verified (dumps).",
            "stage4-water", 247, waterTopRow, 32, 64 - waterTopRow,
            // the two surface rows (frame 0) followed by the water body rows
            surface4.Take(64).Select(e => (int)e).Concat(Enumerable.Repeat(0x3CF7, (64 - waterTopRow - 2) * 32)).ToList(),
            64,
            new Bg3Animation(waterTopRow, 2, 4, 1,
                Enumerable.Range(0, 4).Select(f => surface4.Skip(64 * f).Take(64).Select(e => (int)e).ToList()).ToList(),
                "The stage routine $00:CC29 copies 128 bytes from $1E:FBA6 + 32 x (($C2 + 1) & $0C) to the map "
                + "buffer every step (Verified: rows 40-41 equal one frame in every play dump).")));

        // This mirrors stage 2's side-view sprite page, plus stage 4's own uploads from
        // spriteSheet4 and the explosion tiles 226-255.
        w.WriteJson("stages/stage4/sprites.json", new SpritesFile(
            "Sprite tiles 0-255 on stage 4 (docs/stage4-findings.md section 8). shipFrames and weapons as stage 2 "
            + "(the same $00:DD13 and side-view weapon table). stageUploads: stage 2's, then $12:EF32's tiles 136-143 "
            + "and 152-191 ($00:DFED; Verified). enemyCycle: the same 13 frames as stage 1 (Verified, every dump).",
            Synolor.RomTools.ShipGraphics.FrameOffsets(rom).Select((o, i) => o < 0x6000
                ? new ShipFrameEntry(i, $"obj-stream-{0x0AE29D:X6}", o / 32)
                : new ShipFrameEntry(i, $"obj-stream-{0x0AF65A:X6}", (o - 0x6000) / 32)).ToList(),
            [.. SpritePage.Stage1Uploads.Select(u => new SpriteUpload(u.Item2, u.Item3, $"obj-stream-{0x0AF65A:X6}", u.Item1 / 32)),
             .. Stage4Setup.SpriteUploads.Select(u => new SpriteUpload(u.Item2, u.Item3, spriteSheet4, u.Item1 / 32)),
             new(226, 30, $"obj-stream-{0x0A8C6A:X6}", 0)],
            weapons2,
            new EnemyCycle("enemy-cycle", EnemyGraphics.FrameCount, 36, 192, 34, 240)));

        // Stage 4's scroll adds Bg2StopDistance, CameraStart and the water colour runs to the
        // side-view fields. The literals 128, 1, 24, "bg2", 24, 1 are what this file passes for
        // it.
        Stage4ScrollTables scroll4 = StageScrollData.Stage4(rom);
        w.WriteJson("stages/stage4/scroll.json", new SideScrollFile(
            "From the ROM (docs/stage4-findings.md section 9): the start speed of every per-stage init, speeds after "
            + $"the trigger from entry 3 of $01:8E7B, the trigger $00:FA58 (BG2's position >= bg2StopDistance ends "
            + $"BG2's fetch, then BG1's >= triggerDistance), the ramp table $01:E929, brightness as stage 1's. "
            + $"fetchShift 1: one metatile per 2 pixels of position (16 rows per 32 px). cameraStart: $59 ($00:E812). "
            + $"waterColours: the colour cycle's two runs of 7 words ($04:C875, $04:C8B5). Stage 4 has no stars and "
            + $"no gradient: starLines 1 and the gradient of zeros are unused; the water and the ripple are game "
            + $"logic (Stage4Water).",
            [new("bg1", scroll4.Scroll.StartSpeed, scroll4.Scroll.Bg1SpeedAfterTrigger),
             new("bg2", scroll4.Scroll.StartSpeed, scroll4.Scroll.Bg2SpeedAfterTrigger)],
            scroll4.Scroll.TriggerDistance,
            scroll4.Scroll.Ramps.Select(r => new SpeedRampEntry(r.Target, r.Step)).ToList(),
            4 + scroll4.Scroll.BrightnessBase, scroll4.Scroll.FadeStepsPerLevel,
            128, 1, 24, scroll4.Scroll.Gradient.ToList(), "bg2", 24, 1,
            scroll4.Bg2StopDistance, scroll4.CameraStart, scroll4.Colours.ToList(), null));

        // This is stage 4's stage file with index 3, the "side" view, a sprites.json and a
        // bg3.json.
        w.WriteJson("stages/stage4/stage.json", new StageFile(
            "stage4", "palettes/stage4.json", "script.json", chr4, stages4, "scroll.json", "ground.json", tileLoads4, 3, "side",
            "sprites.json", "bg3.json"));

        // Stage 5: own palette and schedule (list $01:8E3F entry 4 = $01:8E29).
        LoadedMemory stage5 = Stage5Setup.LoadMemory(rom);
        // Stage 5 has its own palette and cgram5 for its layers.
        palette5 = Stage5Setup.Palette(rom);
        // cgram5 holds the 256 stage 5 colours as ARGB integers.
        var cgram5 = Enumerable.Range(0, 256).Select(i => Argb(Palettes.Colour(palette5, i))).ToArray();
        // Stage 5's palette file has the same shape as the earlier stages'.
        w.WriteJson("palettes/stage5.json", new PaletteFile("stage5",
            Enumerable.Range(0, 256).Select(i => $"#{Argb(Palettes.Colour(palette5, i)) & 0xFFFFFF:X6}").ToList(),
            Enumerable.Range(0, 256).Select(i => Palettes.Colour(palette5, i)).ToList(),
            Stage5Setup.RunTimeColours.ToList(),
            "Request 0 (whole palette $04:BA2B), stage 5 list ($01:8E3F entry 4 = $01:8E29), HUD colours "
            + "29-31 from $04:C25F as on stage 3. Verified: equal to the capture's palette as play starts "
            + "except colours 209-255 (stage 4's leftovers; the script's commands $24 and $25 and its lists "
            + "replace them). runTimeColours change while playing (41-45 and 75-78 cycle, 142 the ship's "
            + "pulse; writers not read yet)."));

        // Stage 5's sheet table; it takes stage 1's top-view sheets and stage 4's sprite page.
        var chr5 = new SortedDictionary<string, ChrSheetInfo>(StringComparer.Ordinal);
        // Tile 0 is at byte 8192 (word $1000). 25984 bytes at 4 bits per pixel give 812 tiles,
        // numbers 0-811.
        Put(chr5, "stage5-bg", "stage5-bg", stage5.Vram, 4096 * 2, 25984, 4,
            "VRAM word $1000 (BG1/BG2 tile 0): $14:9064, $14:A5F3, $14:DF73, $16:BE8D via $7F:8000, uploaded by the "
            + "stage 5 loader $00:F640; tiles 0-811 (812-1023 hold older $7F contents in the original; blank here, replaced by the script's tile loads)");
        // Stage 5 shares stage 1's HUD sheet info.
        chr5["hud"] = chr["hud"];
        // Stage 5's fixed sprite page goes under the common key with its own file name.
        byte[] fixedPage5 = Lz.Decompress(rom, 0x14, 0x8000).Data;
        // The file name stage5-obj-fixed keeps it apart from the other stages' fixed pages in
        // written.
        Put(chr5, "obj-fixed", "stage5-obj-fixed", fixedPage5, 0, 4096 * 2, 4, "VRAM word $7000 (sprite tiles 256-511): $14:8000 ($00:E05F)");
        // This page is uploaded to sprite tiles 160-191 on stage 5, and stage 6 reuses it.
        byte[] spritePage5 = Lz.Decompress(rom, 0x15, 0xC056).Data;
        // 0x150000 + 0xC056 gives obj-stream-15C056.
        spriteSheet5 = $"obj-stream-{0x150000 + 0xC056:X6}";
        // Whole 4-bit tiles are kept for the stage 5 sprite uploads.
        Put(chr5, spriteSheet5, spriteSheet5, spritePage5, 0, spritePage5.Length - spritePage5.Length % 32, 4,
            "$15:C056 decompressed to $7F:8000 ($00:E083), uploaded to sprite tiles 160-191 (VRAM word $6A00)");
        // Stage 5's sprite page lists stage 4's tiles 136-143 and 152-159 as left in video memory,
        // so the table needs stage 4's sheet.
        chr5[spriteSheet4] = chr4[spriteSheet4];
        // Stage 5 is top view, so it takes stage 1's ship streams, explosion tiles and enemy
        // cycle.
        foreach (string sheet in new[] { "obj-stream-0AECBB", "obj-stream-0CEC88", "obj-stream-0A8C6A", "enemy-cycle" })
            chr5[sheet] = chr[sheet];
        // Stage 5 uses the top-view weapon sheets from stage 1's table.
        foreach (WeaponGraphics weapon in weapons)
            chr5[weapon.Sheet] = chr[weapon.Sheet];

        (StageLayer s5bg1, StageLayer s5bg2) = StageMaps.Stage5(stage5.Wram7E);
        // Both layers draw with stage 5's VRAM, tile 0 at byte 8192 (word $1000), starting from
        // the last row.
        var stages5 = new List<StageLayerInfo>
        {
            WriteLayer(w, "stage5", s5bg1, cgram5, stage5.Vram, 4096 * 2, "stage5-bg", s5bg1.RowCount - 1, "up",
                "Rows in memory order ($7E:8000-$93FF, 320 rows of 8 metatiles, metatiles $7E:B000), the tilemap "
                + "32 x 64 at word 0. Read from the last row back (Hypothesis: the scroll routine is read in step 12x). "
                + "Drawn with the tiles as the stage starts: later rows use the script's tile loads."),
            WriteLayer(w, "stage5", s5bg2, cgram5, stage5.Vram, 4096 * 2, "stage5-bg", s5bg2.RowCount - 1, "up",
                "Rows in memory order ($7E:9400-$A7FF, the same metatiles as BG1), the tilemap 32 x 64 at word "
                + $"$0800: the lava. Read from the last row back (Hypothesis); the picture's wobble (HDMA channel 1 -> "
                + $"BG2's horizontal scroll) is step 12x.")
        };

        // Index 4 is stage 5's script.
        IReadOnlyList<ScriptRecord> records5 = StageScript.Read(rom, 4);
        w.WriteJson("stages/stage5/script.json", new ScriptFile(
            $"Records from $1C:{StageScript.Start(rom, 4):X4} up to the next stage's list (the last real "
            + "record at position 10,176, then two guard records; positions need not be in order: a passed position fires at once). "
            + "Fires when the stage position reaches `position`; skipped when the whole trigger word >= $7E:0378.",
            records5.Select(r => new ScriptEntry($"$1C:{r.Address:X4}", r.Position, r.LevelFlags,
                r.IsCommand ? "command" : "object", r.IsCommand ? r.Command : r.Type,
                r.IsCommand ? r.CommandArgument : r.Argument, System.Convert.ToHexString(r.Bytes))).ToList()));

        // Stage 5's tile loads, then its copies from work RAM (ids "copy5").
        List<TileLoadInfo> tileLoads5 = WriteTileLoads(records5, chr5, 4096, 4096 * 5, "stage5");
        // This runs after WriteTileLoads, so the copy entries follow the sheet loads in
        // tileLoads5. A BG copy counts from word 4096 = $1000, and one below that word gets a
        // sheet but no entry.
        AddWorkRamCopies(records5, chr5, tileLoads5, 4096, "copy5");

        // Stage 5's ground table comes from its setup's memory, with whatever sub-command $0A
        // loads its records hold.
        w.WriteJson("stages/stage5/ground.json", new GroundFile(
            "Ground table $7E:FC00-$FFFF as stage 5's setup leaves it ($00:DEB0: all quarters from "
            + "$06:96E8, zeros). loads: script sub-command $0A ($02:C048, table $04:AD59) during the "
            + "stage, in effect from the next step. Stage 5's script has none. Meaning as stage 1's.",
            Stage5Setup.Ground(stage5).Select(b => (int)b).ToList(),
            WriteGroundLoads(records5)));

        // Stage 5's sprite page is stage 1's, plus stage 4's two leftover runs from spriteSheet4
        // (sheet tiles 0 and 16 for tiles 136 and 152), stage 5's own uploads and tiles 226-255.
        w.WriteJson("stages/stage5/sprites.json", new SpritesFile(
            "Sprite tiles 0-255 on stage 5 (docs/stage5-findings.md section 8). shipFrames, weapons and "
            + "enemyCycle as stage 1 (the same $00:DD33 and top-view weapon table). stageUploads: stage 1's, "
            + "then stage 4's tiles 136-143 and 152-159 (left in video memory: Verified in the dumps), then "
            + "$15:C056's tiles 160-191 ($00:E083; Verified).",
            Synolor.RomTools.ShipGraphics.FrameOffsets(rom).Select((o, i) => o >= 0x6000
                ? new ShipFrameEntry(i, "obj-stream-0CEC88", (o - 0x6000) / 32)
                : new ShipFrameEntry(i, "obj-stream-0AECBB", o / 32)).ToList(),
            [
                .. SpritePage.Stage1Uploads.Select(u => new SpriteUpload(u.Item2, u.Item3, "obj-stream-0CEC88", u.Item1 / 32)),
                // what stage 4 left in video memory
                new(136, 8, spriteSheet4, 0), new(152, 8, spriteSheet4, 16),
                .. Stage5Setup.SpriteUploads.Select(u => new SpriteUpload(u.Item2, u.Item3, spriteSheet5, u.Item1 / 32)),
                new(226, 30, "obj-stream-0A8C6A", 0),
            ],
            weapons,
            new EnemyCycle("enemy-cycle", EnemyGraphics.FrameCount, 36, 192, 34, 240)));

        // Stage 5's scroll uses the same table shape as stages 1 and 3; the lava colour runs are
        // read apart.
        StageScrollTables scroll5 = StageScrollData.Stage5(rom);
        (int[] lavaPulse, int[] lavaForward, int[] lavaReverse) = StageScrollData.Stage5Colours(rom);
        // Both layers are given CurveBg1, and CurveBg2 is not passed. The last argument adds the
        // lava record: its three colour runs with the literal values this file supplies.
        w.WriteJson("stages/stage5/scroll.json", new ScrollFile(
            "From the ROM (docs/stage5-findings.md section 9): stage 1's scroll routine, trigger ($00:FA41: BG2 travelled) and curves "
            + "($00:ACD1, $02:C22B; BG2 reads BG1's table: HDMA channels 6 and 7 both use $7E:F000), speeds after the trigger "
            + "from $01:8E7B entry 4, backdrop = CGRAM 0 per line from $1E:FB59, haze from $01:86A6 ($00:DC52). Brightness and fade as stage 1.",
            scroll5.SkyLines, scroll5.SkyScroll,
            [new("bg1", scroll5.CurveBg1.ToList(), scroll5.StartSpeed, scroll5.Bg1SpeedAfterTrigger),
             new("bg2", scroll5.CurveBg1.ToList(), scroll5.StartSpeed, scroll5.Bg2SpeedAfterTrigger)],
            scroll5.TriggerDistance,
            scroll5.Ramps.Select(r => new SpeedRampEntry(r.Target, r.Step)).ToList(),
            scroll5.Backdrop.ToList(), scroll5.Haze.ToList(),
            4 + scroll5.BrightnessBase, scroll5.FadeStepsPerLevel, 0x21, 0x20, 0x25, "bg2",
            0, 0, false, true,
            new LavaFile(lavaPulse.ToList(), lavaForward.ToList(), lavaReverse.ToList(), 48, 8160, 63, 0x27)));

        // This is stage 5's stage file with index 4, the "top" view and a sprites.json.
        w.WriteJson("stages/stage5/stage.json", new StageFile(
            "stage5", "palettes/stage5.json", "script.json", chr5, stages5, "scroll.json", "ground.json", tileLoads5, 4, "top", "sprites.json", null));

        // Stage 6: own palette and schedule (list $01:8E3F entry 5). Its BG tiles stage in three blocks.
        LoadedMemory stage6 = Stage6Setup.LoadMemory(rom);
        // Stage 6 has its own palette and cgram6, used by all four of its layers.
        palette6 = Stage6Setup.Palette(rom);
        // cgram6 holds the 256 stage 6 colours as ARGB integers.
        var cgram6 = Enumerable.Range(0, 256).Select(i => Argb(Palettes.Colour(palette6, i))).ToArray();
        // Stage 6's palette file has the same shape as the earlier stages'.
        w.WriteJson("palettes/stage6.json", new PaletteFile("stage6",
            Enumerable.Range(0, 256).Select(i => $"#{Argb(Palettes.Colour(palette6, i)) & 0xFFFFFF:X6}").ToList(),
            Enumerable.Range(0, 256).Select(i => Palettes.Colour(palette6, i)).ToList(),
            Stage6Setup.RunTimeColours.ToList(),
            "Request 0 (whole palette $04:BA2B), then the stage 6 list ($01:8E3F entry 5). Verified: equal to the "
            + "capture's palette at 100,019 except the runTimeColours, which the game rewrites while playing "
            + "(writers not read yet; 142 is the ship's pulse)."));

        // Stage 6's sheet table holds its space and base tiles plus sheets from stages 1, 2, 4 and
        // 5.
        var chr6 = new SortedDictionary<string, ChrSheetInfo>(StringComparer.Ordinal);
        // Tile 0 is at byte 16384 (word $2000). 20320 bytes at 4 bits per pixel give 635 tiles,
        // numbers 0-634.
        Put(chr6, "stage6-bg", "stage6-bg", stage6.Vram, 4096 * 4, 20320, 4,
            "VRAM word $2000 (BG1/BG2 tile 0): $18:92DB, $18:A903, $18:C04C via $7F:8000, uploaded by the stage 6 "
            + "loader $00:F6C7; tiles 0-634 (635-767 of the 768 uploaded hold older $7F contents in the original; "
            + "blank here, replaced by the script's tile loads)");
        // Stage 6 shares stage 1's HUD sheet info for the HUD rows.
        chr6["hud"] = chr["hud"];
        // the space part's BG3 tiles 0-255 ($00:E0CF -> VRAM $5000): the HUD font block with its tiles 224-255 replaced
        byte[] space6Bg3Tiles = Lz.Decompress(rom, 0x06, 0x8000).Data.ToArray();
        // These are the replacement tiles laid over the end of the font block.
        byte[] bg3Tiles6 = Stage6Setup.Bg3Tiles(rom);
        // 0xE00 = 3584 bytes = 224 x 16, the first byte of 2-bit tile 224. Array.Copy throws if
        // the font block is shorter than 0xE00 plus the replacement's length.
        Array.Copy(bg3Tiles6, 0, space6Bg3Tiles, 0xE00, bg3Tiles6.Length);
        // 4096 bytes at 2 bits per pixel give 256 tiles, BG3 tiles 0-255 for the space part.
        Put(chr6, "stage6-bg3", "stage6-bg3", space6Bg3Tiles, 0, 4096, 2,
            "BG3 tiles 0-255 (VRAM word $5000): the HUD font block $06:8000 with tiles 224-255 replaced by $19:F635 "
            + "(setup $00:E121). Verified (dumps).");
        // Stage 6's fixed sprite page goes under the common key with its own file name.
        byte[] fixedPage6 = Lz.Decompress(rom, 0x18, 0xCDDE).Data;
        // The file name stage6-obj-fixed keeps it apart from the other stages' fixed pages in
        // written.
        Put(chr6, "obj-fixed", "stage6-obj-fixed", fixedPage6, 0, 4096 * 2, 4, "VRAM word $7000 (sprite tiles 256-511): $18:CDDE ($00:E0FD)");
        // Stage 6 is side view, so it takes stage 2's ship streams, explosion tiles and enemy
        // cycle.
        foreach (string sheet in new[] { $"obj-stream-{0x0AE29D:X6}", $"obj-stream-{0x0AF65A:X6}", $"obj-stream-{0x0A8C6A:X6}", "enemy-cycle" })
            chr6[sheet] = chr2[sheet];
        // Stage 6 uses the side-view weapon sheets from chr2.
        foreach (WeaponGraphics weapon in weapons2)
            chr6[weapon.Sheet] = chr2[weapon.Sheet];
        // Stage 6's sprite page lists what stage 5 left in video memory, which includes stage 4's
        // tiles, so both sheets must be in its table.
        chr6[spriteSheet4] = chr4[spriteSheet4];
        // This is stage 5's sprite page for tiles 160-191.
        chr6[spriteSheet5] = chr5[spriteSheet5];

        (StageLayer s6bg1, StageLayer s6bg2) = StageMaps.Stage6(stage6.Wram7E);
        // The space part's two layers draw with stage 6's first memory image, tile 0 at byte 16384
        // (word $2000).
        var stages6 = new List<StageLayerInfo>
        {
            WriteLayer(w, "stage6", s6bg1, cgram6, stage6.Vram, 4096 * 4, "stage6-bg", 0, "right",
                "Side view, the space part: 16 screen rows (the 64 x 64 tilemap at word 0), columns from the stage "
                + "start ($7E:8000, 12 pages of 8 columns x 16 rows, column fetch $00:F893; metatiles $7E:B000). "
                + "Verified against the tilemaps of the dumps at 100,018 and 100,200; the base part's 32 x 64 maps are "
                + "step 12ah's."),
            WriteLayer(w, "stage6", s6bg2, cgram6, stage6.Vram, 4096 * 4, "stage6-bg", 0, "right",
                "Side view, the space part: 16 screen rows (the 64 x 64 tilemap at word $1000), columns from "
                + "$7E:8F80 (the second copy of BG1's block, $160 bytes of it zeroed by the loader), the same metatiles. "
                + "A few entries of columns 10-13 differ in the dumps (Hypothesis: animated)."),
        };

        // The base part: its own tiles and maps, from the script's loads.
        LoadedMemory stage6Base = Stage6Setup.LoadBaseMemory(rom);
        // This second memory image holds the base part's VRAM. Tile 0 is at byte 8192 (word
        // $1000), and 32768 bytes give 1024 tiles under a separate file name.
        Put(chr6, "stage6-base-bg", "stage6-base-bg", stage6Base.Vram, 4096 * 2, 4096 * 8, 4,
            "VRAM word $1000 (BG1/BG2 tile 0) in the base part: the script's tile loads $34, $35, $36, $37 at "
            + "positions 3,520-3,712 ($17:8000, $17:9BB6, $18:8000, $17:D6E9); later loads replace parts (stage.json "
            + "tileLoads). Verified: equal to the dumps 106,200-112,200.");
        (StageLayer s6bgBase1, StageLayer s6bgBase2) = StageMaps.Stage6Base(stage6Base.Wram7E);
        // The base layers are appended after the two space layers, so stages6 holds four layers.
        // These two draw with the base image's VRAM and the stage6-base-bg sheet.
        stages6.Add(WriteLayer(w, "stage6", s6bgBase1, cgram6, stage6Base.Vram, 4096 * 2, "stage6-base-bg", 0, "right",
            "Side view, the base part: 8 screen rows (the 64 x 32 tilemap at word 0), stage 2's format (pages of "
            + "8 columns x 8 rows, $00:C3E5); column 0 = stage column 120 (position 3,840), 27 pages from $7E:8780 "
            + "(script load $39), metatiles $7E:B000 (loads $33, $5E, $64). Verified against the dumps 106,200-112,200."));
        // The base part's BG2 draws with the same VRAM, tile base and sheet as its BG1.
        stages6.Add(WriteLayer(w, "stage6", s6bgBase2, cgram6, stage6Base.Vram, 4096 * 2, "stage6-base-bg", 0, "right",
            "Side view, the base part: 8 screen rows (the 64 x 32 tilemap at word $0800); column 0 = stage column 120, "
            + "3 pages from $7E:9500 (script load $41; $082C = $0D80), the same metatiles. Verified against the dumps 109,800 and 112,200."));

        // Index 5 is stage 6's script.
        IReadOnlyList<ScriptRecord> records6 = StageScript.Read(rom, 5);
        w.WriteJson("stages/stage6/script.json", new ScriptFile(
            $"Records from $1C:{StageScript.Start(rom, 5):X4} up to the guard record at position 16,383 (the last real "
            + "record at position 10,656; positions need not be in order: a passed position fires at once). "
            + "Fires when the stage position reaches `position` (not negated on side-view stages, $5C = 0); skipped when the whole trigger word >= $7E:0378.",
            records6.Select(r => new ScriptEntry($"$1C:{r.Address:X4}", r.Position, r.LevelFlags,
                r.IsCommand ? "command" : "object", r.IsCommand ? r.Command : r.Type,
                r.IsCommand ? r.CommandArgument : r.Argument, System.Convert.ToHexString(r.Bytes))).ToList()));

        // The script's tile loads (load $4B handled apart), then its copies from work RAM (ids "copy6").
        List<TileLoadInfo> tileLoads6 = WriteTileLoads(records6, chr6, 4096, 4096 * 5, "stage6", null, [75]);
        // This runs after the sheet loads, so copy entries follow them in tileLoads6. BG copies
        // count from word $1000.
        AddWorkRamCopies(records6, chr6, tileLoads6, 4096, "copy6");

        // Stage 6's ground table comes from its setup's memory, with the sub-command $0A loads
        // from its records.
        w.WriteJson("stages/stage6/ground.json", new GroundFile(
            "Ground table $7E:FC00-$FFFF as stage 6's setup ($00:E0C1) leaves it: quarters from $18:F8DB, "
            + "$18:F90C, $19:F617 and $06:96E8 (ROM read; not checked against a capture: Hypothesis). loads: "
            + "script sub-command $0A ($02:C048, table $04:AD59). Meaning as stage 1's.",
            Stage6Setup.Ground(stage6).Select(b => (int)b).ToList(),
            WriteGroundLoads(records6)));
        // Stage 6's BG3 file names stage6-bg3 with first tile 0, top row 4 and a map 32 wide and
        // 32 tall. The 64 passed after the map matches the 64 stage 4 passes for its 64-row map;
        // no animation is given.
        w.WriteJson("stages/stage6/bg3.json", new Bg3File(
            "BG3 (32 x 64 map at VRAM word $5800, tiles at word $5000): rows 0-2 the HUD (hud.json), rows 4-35 "
            + "the stage's own map ($19:F6B0, setup $00:E145), the stars (Hypothesis: seen as the starfield). "
            + "Verified: the loaded map and tiles equal the dumps at 100,018, 100,200 and 105,000.",
            "stage6-bg3", 0, 4, 32, 32, Stage6Setup.Bg3Map(rom).Select(e => (int)e).ToList(), 64, null));

        // Stage 6's sprite page is stage 2's uploads, then stage 4's two runs and stage 5's
        // uploads as they were left in video memory, then tiles 226-255.
        w.WriteJson("stages/stage6/sprites.json", new SpritesFile(
            "Sprite tiles 0-255 on stage 6 (docs/stage6-findings.md section 8). shipFrames and weapons as stage 2 "
            + "(the same $00:DD13 and side-view weapon table). stageUploads: stage 2's (sparks) and the explosion "
            + "tiles; then what stage 5 left in video memory: stage 4's tiles 136-143 and 152-159 and $15:C056's "
            + "160-191 (Verified: the dumps at 100,018-103,800 hold stage 5's 97,200 tiles 136-191; M5 step 12an); "
            + "stage 6's setup uploads no other sprite tiles, the script's loads and copies (sub-command 7) "
            + "replace them from position 3,168.",
            Synolor.RomTools.ShipGraphics.FrameOffsets(rom).Select((o, i) => o < 0x6000
                ? new ShipFrameEntry(i, $"obj-stream-{0x0AE29D:X6}", o / 32)
                : new ShipFrameEntry(i, $"obj-stream-{0x0AF65A:X6}", (o - 0x6000) / 32)).ToList(),
            [
                .. SpritePage.Stage1Uploads.Select(u => new SpriteUpload(u.Item2, u.Item3, $"obj-stream-{0x0AF65A:X6}", u.Item1 / 32)),
                new(136, 8, spriteSheet4, 0), new(152, 8, spriteSheet4, 16),
                .. Stage5Setup.SpriteUploads.Select(u => new SpriteUpload(u.Item2, u.Item3, spriteSheet5, u.Item1 / 32)),
                new(226, 30, $"obj-stream-{0x0A8C6A:X6}", 0),
            ],
            weapons2,
            new EnemyCycle("enemy-cycle", EnemyGraphics.FrameCount, 36, 192, 34, 240)));

        // Stage 6's scroll uses the side-view file plus a phase record for the base part with its
        // speeds, trigger, BG2 stop position and creep.
        Stage6ScrollTables scroll6 = StageScrollData.Stage6(rom);
        w.WriteJson("stages/stage6/scroll.json", new SideScrollFile(
            "From the ROM (docs/stage6-findings.md section 9): stage 2's trigger $00:F9D9 (BG2's position >= "
            + "triggerDistance, then the speeds of $01:8E7B entry 5) and fly-in, and the operands of the two-part routine "
            + "$00:EAE2 (phases: the base part from position 3,840, its triggers and the commands $1E/$1F). "
            + "Brightness as stage 1's. Stage 6's stars are BG3's map (bg3.json); gradient, band and camera are not read yet "
            + "(step 12ah2 notes): starLines 1 and the gradient of zeros are unused.",
            [new("bg1", scroll6.Scroll.StartSpeed, scroll6.Scroll.Bg1SpeedAfterTrigger),
             new("bg2", scroll6.Scroll.StartSpeed, scroll6.Scroll.Bg2SpeedAfterTrigger)],
            scroll6.Scroll.TriggerDistance,
            scroll6.Scroll.Ramps.Select(r => new SpeedRampEntry(r.Target, r.Step)).ToList(),
            4 + scroll6.Scroll.BrightnessBase, scroll6.Scroll.FadeStepsPerLevel, 0x80, 1, 24,
            scroll6.Scroll.Gradient.ToList(), "bg2", 24, 1, 0, null, null,
            new Stage6PhaseData(scroll6.BaseStart, scroll6.BaseBg1Speed, scroll6.BaseBg2Speed,
                scroll6.BaseTrigger, scroll6.BaseBg2SpeedAfter, scroll6.MainOffSpeed, scroll6.MainOnSpeed,
                scroll6.Bg2StopPosition, scroll6.Bg2Creep)));

        // This is stage 6's stage file with index 5, the "side" view, a sprites.json and a
        // bg3.json.
        w.WriteJson("stages/stage6/stage.json", new StageFile(
            "stage6", "palettes/stage6.json", "script.json", chr6, stages6, "scroll.json", "ground.json", tileLoads6, 5, "side",
            "sprites.json", "bg3.json"));

        // The sprite definitions of every stage, the player's own ones and the bare pieces, each with a frame image.
        var objectDefinitions = new List<SpriteDefinitionEntry>();
        // The enemy cycle frame a definition is drawn with (6 unless listed).
        var cycleFrames = new Dictionary<int, int> { [0x8785] = 6 };
        // Ten definitions override the default cycle frame: two each get 21, 20, 19 and 18, and
        // the four at $8965-$896D get 21. Any id missing from cycleFrames is drawn at frame 6.
        foreach ((int cycleFrame, int objectId) in new[] { (21, 0x896D), (21, 0x8969), (21, 0x8965), (21, 0x8961), (20, 0x895D), (20, 0x8959), (19, 0x8955), (19, 0x8951), (18, 0x894D), (18, 0x8949) })
            cycleFrames[objectId] = cycleFrame;

        // The player's definitions (piece size, note and weapon), with the side-view ones over them.
        Dictionary<int, (int, int, string, int)> playerDefinitions = Stage1Setup.PlayerObjectDefinitions
            .GroupBy(d => d.Item1)
            .ToDictionary(g => g.Key, g => g.First());
        // ToDictionary throws on a repeated side-view id, whereas the GroupBy above keeps only the
        // first of a repeated player id.
        Dictionary<int, (int, int, string, int)> sideViewDefinitions = Stage2Setup.SideViewDefinitions.ToDictionary(d => d.Item1);
        // Side-view entries replace any top-view entry with the same id, which later marks that
        // definition as side view.
        foreach ((int id, (int, int, string, int) definition) in sideViewDefinitions)
            playerDefinitions[id] = definition;

        // The id lists are merged, duplicates dropped and the ids sorted in ascending order. Each
        // definition is read and drawn once, and frames.json lists them in address order.
        foreach (int id in Stage1Setup.SpriteDefinitionsSeen
            .Concat(Stage1Setup.EnemyDefinitions)
            .Concat(Stage1Setup.EnemySmallDefinitions)
            .Concat(Stage2Setup.EnemyDefinitions)
            .Concat(Stage3Setup.EnemyDefinitions)
            .Concat(Stage4Setup.EnemyDefinitions)
            .Concat(Stage5Setup.EnemyDefinitions)
            .Concat(Stage6Setup.EnemyDefinitions)
            .Concat(playerDefinitions.Keys)
            .Distinct()
            .Order())
        {
            // Each id is read as a definition from bank $01. Its pieces, flag and fixed-page test
            // drive the image and entry below.
            SpriteDefinition definition = Metasprites.Read(rom, id);
            // Each piece keeps its offset, tile, palette, priority and flips for the JSON.
            List<PieceEntry> pieces = definition.Pieces
                .Select(p => new PieceEntry(p.Dx, p.Dy, p.Tile, p.Palette, p.Priority, p.FlipX, p.FlipY)).ToList();
            int pieceSize;
            string? note;
            int weapon;
            // An id with no player entry is an enemy or seen sprite. It uses 8-pixel pieces only
            // when it is in stage 1's small list, otherwise 16, and has no weapon and no note.
            if (!playerDefinitions.TryGetValue(id, out var info))
            {
                pieceSize = Stage1Setup.EnemySmallDefinitions.Contains(id) ? 8 : 16;
                weapon = 0;
                note = null;
            }
            else
            {
                // A player entry gives the piece size, the note and the weapon number.
                pieceSize = info.Item2;
                note = info.Item3;
                weapon = info.Item4;
            }
            // The loadout is a weapon list, and the weapon's index in it is its slot.
            int[] loadout = Stage1Setup.LoadoutFor(weapon);
            // The offset is 32 x (slot + 1). If the loadout is {2, 3, 7} and the weapon is 7,
            // IndexOf gives 2 and the offset is 96. Weapon 0 gives 0.
            int tileOffset = weapon == 0 ? 0 : 32 * (Array.IndexOf(loadout, weapon) + 1);
            // This marks the definition as side view for the image choice below.
            bool sideView = sideViewDefinitions.ContainsKey(id);

            // A null frame means the entry has no image in frames.json.
            FrameImage? frame;
            // Stage 4 enemy definitions get no image unless side view. Stage 6, 5 or 3 definitions
            // get none unless they are side view or also in an enemy or seen list of an earlier
            // stage checked here. Side-view and stage 2 definitions draw from stage 2's VRAM and
            // page at cycle frame 6. 16-pixel definitions that use only the fixed page draw from
            // stage 1's VRAM with no page. The rest draw from a stage 1 page built for their cycle
            // frame.
            if (Stage4Setup.EnemyDefinitions.Contains(id) && !sideView)
                frame = null;
            else if (Stage6Setup.EnemyDefinitions.Contains(id) && !sideView && !Stage2Setup.EnemyDefinitions.Contains(id)
                && !Stage5Setup.EnemyDefinitions.Contains(id) && !Stage3Setup.EnemyDefinitions.Contains(id)
                && !Stage1Setup.SpriteDefinitionsSeen.Contains(id) && !Stage1Setup.EnemyDefinitions.Contains(id))
                frame = null;
            else if (Stage5Setup.EnemyDefinitions.Contains(id) && !sideView && !Stage2Setup.EnemyDefinitions.Contains(id)
                && !Stage3Setup.EnemyDefinitions.Contains(id) && !Stage1Setup.SpriteDefinitionsSeen.Contains(id)
                && !Stage1Setup.EnemyDefinitions.Contains(id))
                frame = null;
            else if (Stage3Setup.EnemyDefinitions.Contains(id) && !sideView && !Stage2Setup.EnemyDefinitions.Contains(id)
                && !Stage1Setup.SpriteDefinitionsSeen.Contains(id) && !Stage1Setup.EnemyDefinitions.Contains(id))
                frame = null;
            else if (sideView || Stage2Setup.EnemyDefinitions.Contains(id))
                frame = WriteFrame(w, definition, stage2.Vram, SpritePage.Stage2(rom, loadout, 6, 0), cgram, pieceSize, tileOffset);
            else if (definition.UsesOnlyFixedPage && pieceSize == 16)
                frame = WriteFrame(w, definition, stage1.Vram, null, cgram, 16, 0);
            else
            {
                // The enemy-cycle frame comes from the cycleFrames table, falling back to 6 for any
                // definition not listed there.
                byte[] page = SpritePage.Stage1(rom, loadout, cycleFrames.GetValueOrDefault(id, 6), 0);
                // The frame is drawn with stage 1's VRAM and palette, the page just built, the
                // piece size and the weapon's tile offset.
                frame = WriteFrame(w, definition, stage1.Vram, page, cgram, pieceSize, tileOffset);
            }
            // The entry key is the definition address in bank $01, the same form the bare-piece
            // check below compares against.
            objectDefinitions.Add(new SpriteDefinitionEntry($"$01:{id:X4}", definition.Flag, pieces, frame, pieceSize, note));
        }

        // The bare pieces the enemy routines read without a header.
        foreach (int address in Stage1Setup.EnemyPieces
            .Concat(Stage2Setup.EnemyPieces)
            .Concat(Stage3Setup.EnemyPieces)
            .Concat(Stage4Setup.EnemyPieces))
        {
            // A bare piece is read at an address with no header.
            SpriteDefinition piece = Metasprites.ReadBarePiece(rom, address);
            // Addresses are the keys of frames.json. An address that is both a definition and a
            // bare piece would give two entries, so the conversion stops instead.
            if (objectDefinitions.Any(e => e.Address == $"$01:{address:X4}"))
                throw new InvalidOperationException($"piece $01:{address:X4} is also a definition");
            // The pieces are converted the same way as the definitions' pieces.
            List<PieceEntry> pieces = piece.Pieces
                .Select(p => new PieceEntry(p.Dx, p.Dy, p.Tile, p.Palette, p.Priority, p.FlipX, p.FlipY)).ToList();
            // Pieces from stage 2's or stage 4's lists count as side view. They are drawn from
            // stage 2's memory, and the rest from stage 1's.
            bool sideView = Stage2Setup.EnemyPieces.Contains(address) || Stage4Setup.EnemyPieces.Contains(address);
            // Both cases use the capture's loadout, cycle frame 6, 8-pixel pieces and no tile
            // offset.
            FrameImage frame = sideView
                ? WriteFrame(w, piece, stage2.Vram, SpritePage.Stage2(rom, Stage1Setup.CaptureLoadout, 6, 0), cgram, 8, 0)
                : WriteFrame(w, piece, stage1.Vram, SpritePage.Stage1(rom, Stage1Setup.CaptureLoadout, 6, 0), cgram, 8, 0);
            // The note names which enemy routine reads the piece, by whether it is side view.
            objectDefinitions.Add(new SpriteDefinitionEntry($"$01:{address:X4}", piece.Flag, pieces, frame, 8,
                sideView ? "bare piece read directly by $02:B276 (no header; stage 2)" : "bare piece read directly by $02:B569 (no header)"));
        }

        // The wind laser's beam pieces, one 4-byte piece each in bank $13.
        foreach ((int offset, int size) in WindLaser.Pieces(rom))
        {
            // Each beam is one four-byte piece in bank $13. The first two bytes are signed
            // offsets, so 0xF8 is -8, and the next two go to the piece as they are. The address is
            // 0x130000 | offset.
            var beam = new SpriteDefinition(0x130000 | offset, offset, -1, new[]
            {
                new SpritePiece((sbyte)rom.Byte(0x13, offset), (sbyte)rom.Byte(0x13, offset + 1), rom.Byte(0x13, offset + 2), rom.Byte(0x13, offset + 3))
            });
            // The single piece is converted like the others.
            List<PieceEntry> pieces = beam.Pieces
                .Select(p => new PieceEntry(p.Dx, p.Dy, p.Tile, p.Palette, p.Priority, p.FlipX, p.FlipY)).ToList();
            FrameImage frame = WriteFrame(w, beam, stage2.Vram, SpritePage.Stage2(rom, Stage1Setup.LoadoutFor(5), 6, 0), cgram, size, 32);
            // Beam entries are keyed by their bank $13 address, so they cannot clash with the bank
            // $01 keys above.
            objectDefinitions.Add(new SpriteDefinitionEntry($"$13:{offset:X4}", beam.Flag, pieces, frame, size,
                "wind laser beam piece read directly by $02:B232 (8x8) or $02:B08B (16x16) from its path ($02:A692)"));
        }

        // All entries go out as one frames.json in the order built: definitions by address, then
        // bare pieces, then beams.
        w.WriteJson("frames.json", new FramesFile(
            $"Sprite definitions drawn in stage 1 (headless captures objs-20261011, ship-20261012) and stage 2 (its capture, M5 step 9d). Piece "
            + "top left at object point + (dx, dy); 16x16 pieces, or 8x8 where pieceSize is 8 (the small-sprite routines). "
            + "Tiles 0-255 are page 0 (sprites.json; enemy frames drawn with the animated tiles at cycle frame 0), 256-511 the fixed page "
            + "(chr obj-fixed). Frame images: ship definitions at a typical frame, weapon definitions with the capture's loadout (2, 3, 7) and "
            + "their weapon's tile offset; for viewing only.", objectDefinitions));

        // Stage 1's sprite tiles 0-255: the ship's streamed frames, the stage uploads, the weapons and the enemy cycle.
        int[] shipFrameOffsets = Synolor.RomTools.ShipGraphics.FrameOffsets(rom);
        // Offsets below 0x6000 index obj-stream-0AECBB at offset / 32. Higher ones index
        // obj-stream-0CEC88 from its start, so 0x6400 is tile 32.
        var shipFrames = shipFrameOffsets
            .Select((o, i) => o < 0x6000
                    ? new ShipFrameEntry(i, "obj-stream-0AECBB", o / 32)
                    : new ShipFrameEntry(i, "obj-stream-0CEC88", (o - 0x6000) / 32))
            .ToList();
        // Stage 1's uploads come from obj-stream-0CEC88 at sheet tile byte offset / 32.
        var stageUploads = new List<SpriteUpload>(SpritePage.Stage1Uploads.Select(u => new SpriteUpload(u.Item2, u.Item3, "obj-stream-0CEC88", u.Item1 / 32)))
        {
            // This upload gives tiles 226-255, 30 tiles, from tile 0 of the explosion stream.
            new(226, 30, "obj-stream-0A8C6A", 0),
        };
        // Stage 1's sprite page is written at the pack root, not under stages/stage1, with the
        // top-view weapons and the enemy cycle.
        w.WriteJson("sprites.json", new SpritesFile(
            "Sprite tiles 0-255 (VRAM $C000-$DFFF) in stage 1 (docs/ship-findings.md section 7). "
            + "shipFrames: the per-frame interrupt ($02:8001) streams frame number $60 on even steps: tiles 0-7 from sheet tiles "
            + "firstTile.., 16-23 from firstTile+16..; frame 1 (each spawn) fills 8-15 and 24-31 the same way; frame 0 streams nothing. "
            + "stageUploads: loaded once ($00:DD61-$DD8B; the explosions' tiles 226-255 by $00:DBA5). weapons: 32 tiles at page tile 32 x "
            + "(slot + 1) for the slot chosen on the weapon screen ($00:DCB1); that tile is also the weapon's tile offset added by the "
            + "routines that draw its shots. enemyCycle: the enemies' animated tiles 192-225 and 240-241 by the cycle $62 "
            + "(on odd steps, $02:8085).",
            shipFrames, stageUploads, weapons,
            new EnemyCycle("enemy-cycle", EnemyGraphics.FrameCount, 36, 192, 34, 240)));

        // The menu screens, the intro, the ending and the sound.
        WriteMenuScreens(rom, w);
        // The intro is written after the menu screens.
        WriteIntro(rom, w);
        // The ending is written after the intro.
        WriteEnding(rom, w);
        // The boot ROM file is loaded here only when the caller passed none.
        WriteSound(rom, w, bootRom ?? BootRomFile.Load());

        // The manifest records the generator and the ROM hash alongside the files written.
        return w.Finish(Generator, rom.Sha1);

        // A sheet of stage 1's table, under its own name.
        void WriteChr(string name, byte[] data, int start, int length, int bpp, string note)
            => Put(chr, name, name, data, start, length, bpp, note);

        // Sets chrs[key] to the sheet chr/{file}.png: length bytes from start, 8 x bpp bytes per
        // tile. A file already written (the same stream on another stage) is not written again.
        void Put(SortedDictionary<string, ChrSheetInfo> chrs, string key, string file, byte[] data, int start, int length,
            int bpp, string note)
        {
            // Tiles = length / (8 x bpp). 24576 bytes at 4 bits give 768; 4096 at 2 bits give 256.
            // A remainder is dropped.
            int tiles = length / (8 * bpp);
            // written.Add is true only for a new file name, and only then does Sheet produce the
            // image. A repeat builds the same path and counts with the caller's note.
            chrs[key] = written.Add(file) ? Sheet(w, file, data, start, tiles, bpp, note)
                : new ChrSheetInfo($"chr/{file}.png", bpp, tiles, note);
        }

        // The script's ground loads (sub-command $0A, table $04:AD59), each argument once: the
        // bytes it puts into the ground table from its first tile.
        List<GroundLoadInfo> WriteGroundLoads(IReadOnlyList<ScriptRecord> records)
        {
            // Loads are returned in argument order, not script order.
            var loads = new List<GroundLoadInfo>();
            // Distinct, then Order, lists each argument once and sorted, even when the script
            // fires it several times.
            foreach (int argument in records.Where(r => r.IsCommand && r.Command == GroundLoads.Command)
                .Select(r => r.CommandArgument).Distinct().Order())
            {
                // The entry comes from the ground load table for this argument.
                GroundLoadEntry entry = GroundLoads.Read(rom, argument);
                // Only loads into the ground table $7E:FC00-$FFFF are kept (the game skips
                // arguments it has no load for).
                if (GroundLoads.FirstTile(entry) is not int first)
                    continue;
                // The entry's table address is $04:AD59 + 6 x argument, so argument 3 is $04:AD6B.
                loads.Add(new GroundLoadInfo(argument, first, GroundLoads.Data(rom, entry, first).Select(b => (int)b).ToList(),
                    $"${entry.Source >> 16:X2}:{entry.Source & 0xFFFF:X4} (entry $04:{0xAD59 + 6 * argument:X4})"));
            }
            // The list is empty when the script has no ground loads.
            return loads;
        }

        // The script's tile loads (sub-command 8, table $04:A863), each argument once and none of
        // skip. A load below objWord lands on the BG tiles counted from bgWord, one from $6000 on
        // the sprite tiles; with bgBase, one from bgBase up to $6000 is BG2 map words from bgBase.
        // Each tile load is written as a sheet of its own.
        List<TileLoadInfo> WriteTileLoads(IReadOnlyList<ScriptRecord> records, SortedDictionary<string, ChrSheetInfo> chrs,
            int bgWord, int objWord, string stage, int? bgBase = null, int[]? skip = null)
        {
            // Each load appears once, in argument order.
            var loads = new List<TileLoadInfo>();
            // skip?.Contains(a) != true keeps every argument when skip is null, since null !=
            // true.
            foreach (int argument in records.Where(r => r.IsCommand && r.Command == TileLoads.Command)
                .Select(r => r.CommandArgument).Distinct().Order().Where(a => skip?.Contains(a) != true))
            {
                // The entry comes from the tile load table for this argument.
                TileLoadEntry entry = TileLoads.Read(rom, argument);
                // The load's data comes from its entry.
                byte[] data = TileLoads.Data(rom, entry);
                // The entry's table address is $04:A863 + 10 x argument, so $34 is $04:AA6B.
                string source = $"script sub-command 8 argument ${argument:X2}: ${entry.Source >> 16:X2}:{entry.Source & 0xFFFF:X4} "
                    + $"to VRAM word ${entry.VramWord:X4} (entry $04:{0xA863 + 10 * argument:X4})";
                // With stage 1's $2000 and $5000, $6400 is sprite tile (0x400) / 16 = 64 and $3000
                // is BG tile (0x1000) / 16 = 256. $5400 is neither; it becomes BG2 map words only
                // when bgBase is at or below it, counted from bgBase with one word per two bytes.
                // Otherwise, like a word below bgWord, it is dropped.
                if (entry.VramWord >= 0x6000 || entry.VramWord < objWord && entry.VramWord >= bgWord)
                {
                    // Words from $6000 up are sprite tiles; the rest that reach here are BG tiles.
                    bool isBg = entry.VramWord < 0x6000;
                    // Argument $34 on stage 1 gives stage1-load-34.
                    string name = $"{stage}-load-{argument:X2}";
                    // Whole 4-bit tiles of the load go into their own sheet.
                    Put(chrs, name, name, data, 0, data.Length - data.Length % 32, 4, source);
                    // A tile is 16 VRAM words, which is why word offsets are divided by 16. The
                    // count is data bytes / 32.
                    loads.Add(new TileLoadInfo(argument, isBg ? TileLoadInfo.Bg : TileLoadInfo.Obj,
                        (entry.VramWord - (isBg ? bgWord : 0x6000)) / 16, data.Length / 32, name, source));
                }
                else if (bgBase is int map && entry.VramWord >= map)
                    loads.Add(new TileLoadInfo(argument, TileLoadInfo.Bg2Map, entry.VramWord - map, data.Length / 2, "", source,
                        Enumerable.Range(0, data.Length / 2).Select(i => Word(data, i)).ToList()));
            }
            // The list can be empty when no load falls in a kept range.
            return loads;
        }

        // Decompresses a load into stage 3's work RAM image, cut at the end of the bank; loads
        // with no source or outside bank $7F leave it as it is.
        void ApplyTileLoad(TileLoadEntry entry)
        {
            // A load with no source, or outside bank $7F, leaves ram7F unchanged.
            if (entry.Source == 0 || entry.Buffer >> 16 != 0x7F)
                return;
            // The source address packs the bank in bits 16-23 and the offset in the low 16 bits.
            byte[] data = Lz.Decompress(rom, entry.Source >> 16, entry.Source & 0xFFFF).Data;
            // The copy stops at the end of the bank. Buffer $7FF000 with 0x2000 bytes copies
            // 0x1000.
            Array.Copy(data, 0, ram7F, entry.Buffer & 0xFFFF, Math.Min(data.Length, 0x10000 - (entry.Buffer & 0xFFFF)));
        }

        // A sub-command 7 copy from stage 3's work RAM as the sheet copy3-{id} and, on BG from
        // word $2000 or on the sprite tiles, as tile load id (replacing one of that number).
        void CopyFromRam(TileLoadEntry entry, int id)
        {
            // Bytes / 32 gives whole 4-bit tiles.
            int tiles = entry.Bytes / 32;
            // Id 0x1A gives copy3-01A; copy ids from 256 give copy3-100 and up.
            string name = $"copy3-{id:X3}";
            // The note ties the copy to its table entry at $04:A863 + 10 x argument.
            string source = $"work RAM ${entry.Buffer:X6} (what the script's loads left there), copied to VRAM word "
                + $"${entry.VramWord:X4} by entry $04:{0xA863 + 10 * entry.Argument:X4}";
            // The sheet is always written, taken from ram7F as it stands at this call.
            Put(chr3, name, name, ram7F, entry.Buffer & 0xFFFF, tiles * 32, 4, source);
            // Words below $5000 count as BG, and the rest as sprite tiles from $6000.
            bool isBg = entry.VramWord < 0x5000;
            // A BG copy below word $2000 gets a sheet but no tile load entry, and it leaves
            // tileLoads3 as it is.
            if (isBg && entry.VramWord < 0x2000)
                return;
            // Any earlier load with this id is removed, which is how a copy replaces the
            // sheet-based load of the same argument.
            tileLoads3.RemoveAll(l => l.Argument == id);
            // $2800 is BG tile (0x800) / 16 = 128 from $2000, and $6200 is sprite tile 32.
            tileLoads3.Add(new TileLoadInfo(id, isBg ? TileLoadInfo.Bg : TileLoadInfo.Obj,
                (entry.VramWord - (isBg ? 0x2000 : 0x6000)) / 16, tiles, name, source));
        }

        // Replays the script's work RAM loads in script order and records each
        // sub-command 7 copy as a sheet and, where it lands in OBJ or past the BG base, a tile load.
        void AddWorkRamCopies(IReadOnlyList<ScriptRecord> records, SortedDictionary<string, ChrSheetInfo> chrs,
            List<TileLoadInfo> loads, int bgWord, string prefix)
        {
            // Each call gets a fresh 64 KiB image, so stage 5's and stage 6's replays do not see
            // each other's loads.
            var workRam = new byte[65536];
            // The sheet counter gives ids 256 and up per stage.
            var sheet = 0;
            // Sub-commands 6, 7 and 8 are sorted by position. The stable OrderBy keeps script
            // order for equal positions.
            foreach (var record in records.Where(r => r.IsCommand && r.Command is 6 or 7 or 8).OrderBy(r => r.Position))
            {
                // The entry comes from the tile load table for this argument.
                var entry = TileLoads.Read(rom, record.CommandArgument);
                // Only loads with a source and a buffer in bank $7F change the image, for each of
                // sub-commands 6, 7 and 8.
                if (entry.Source != 0 && entry.Buffer >> 16 == 0x7F)
                {
                    // The source address packs the bank in bits 16-23 and the offset in the low 16
                    // bits.
                    var data = Lz.Decompress(rom, entry.Source >> 16, entry.Source & 0xFFFF).Data;
                    // The copy stops at the end of the bank, as in ApplyTileLoad.
                    Array.Copy(data, 0, workRam, entry.Buffer & 0xFFFF, Math.Min(data.Length, 65536 - (entry.Buffer & 0xFFFF)));
                }
                // Only sub-command 7 produces a sheet; 6 and 8 only update the image.
                if (record.Command != 7)
                    continue;
                // Bytes / 32 gives whole 4-bit tiles.
                var tiles = entry.Bytes / 32;
                // The first copy is 256, which the prefix formats as copy5-100 or copy6-100.
                var index = 256 + sheet++;
                // The name joins the given prefix and the id in three hex digits.
                var name = $"{prefix}-{index:X3}";
                // The sheet reads the image at the buffer's low 16 bits, as the loads up to this
                // position left it.
                Put(chrs, name, name, workRam, entry.Buffer & 0xFFFF, tiles * 32, 4,
                    $"work RAM ${entry.Buffer:X6} (what the script's loads left there), copied to VRAM word ${entry.VramWord:X4} by entry $04:{0xA863 + 10 * entry.Argument:X4}");
                // Words below $5000 count as BG and the rest as sprite tiles.
                var isBg = entry.VramWord < 0x5000;
                // A BG copy below bgWord gets a sheet only. With bgWord $1000, word $1400 is BG
                // tile (0x400) / 16 = 64, and $6400 is sprite tile 64.
                if (!isBg || entry.VramWord >= bgWord)
                    loads.Add(new TileLoadInfo(index, isBg ? "bg" : "obj",
                        isBg ? (entry.VramWord - bgWord) / 16 : (entry.VramWord - 0x6000) / 16, tiles, name,
                        $"sub-command 7 argument ${entry.Argument:X2} at position {record.Position}: copied from work RAM", null));
            }
        }
    }
}
