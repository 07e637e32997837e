/*
 * Turns data read from the ROM into pack files: palettes, tile sheets, screen maps and tables for
 * the menu screens, then texts.json, and, separately, the sound pieces, their sets and the boot
 * ROM. WriteMenuScreens loads each screen's video memory, writes its palette and sheets, and then
 * writes its screen.json. WriteScreen and AddTable add record keys to the shared textKeys set.
 * texts.json is built from that set at the end, so every screen and table must be written before
 * it. WriteSound writes each sound source once, keyed by its ROM address, and the sets refer to
 * those pieces by name. Key, FromKey and FormatAddress convert between 24-bit addresses and the
 * "$BB:AAAA" form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Synolor.Assets.Pack;
using Synolor.RomTools;

namespace Synolor.Convert;

/// <summary>The base pack's data: files written from the ROM and from the boot ROM.</summary>
public static partial class BasePackConverter
{
    /// <summary>The menu screens: the title, the set-up screen, the weapon select, the continue screen and the logo, with the demos, the text tables and the text records.</summary>
    private static void WriteMenuScreens(SnesRom rom, PackWriter w)
    {
        // All the screens share the font (VRAM word $5000, the same font as the HUD's) and the text keys.
        var font = new ChrSheetInfo("chr/hud.png", 2, 256, "VRAM word $5000 (BG3 tile 0): $06:8000 ($00:E1F5), the same font as the HUD's");
        // The record keys of every text the screens and tables use. It is a set, so a record
        // shared by several screens is emitted once. Ordinal sorting gives texts.json the same
        // order on every run. It must be complete before the loop that builds texts.json.
        var textKeys = new SortedSet<string>(StringComparer.Ordinal);

        // Title: the tiles ($06:96F0, $06:AA49, $06:B8FF, $06:E092 via $7F:8000) at word $1000, the maps of BG1 and BG2, and the sprite tiles 256-511 at word $7000.
        LoadedMemory title = MenuScreens.TitleMemory(rom);
        // Palette rows are 16 colours each, so row r covers colours 16r to 16r+15. Rows 2 and 9
        // therefore come out as ranges 32-47 and 144-159.
        WritePalette("title", MenuScreens.TitlePalette(rom), Enumerable.Concat(Enumerable.Range(32, 16), Enumerable.Range(144, 16)), "The whole palette $04:C409 ($00:B69A). runTimeColours: rows 2 and 9, blanked during the logo's fly-in and set again at its end ($00:B866; the fly-in's sparkles write row 2, $00:B7C3). Verified: equal to the dump at 1,650 (the menu shown).");
        // Each WriteChrSheet call in the initializer writes its PNG before screen.json is written.
        // The empty tileOffsets gives every layer offset 0 through GetValueOrDefault. layerNotes
        // needs a key for every layer the screen has, because WriteScreen indexes it directly and
        // a missing name throws.
        WriteScreen(MenuScreens.Title, title, new(StringComparer.Ordinal)
        {
            ["bg"] = WriteChrSheet("title-bg", title, 4096, 1024, "VRAM word $1000 (BG1/BG2 tile 0): $06:96F0, $06:AA49, $06:B8FF, $06:E092 via $7F:8000 ($00:B6C4-$B70F); tiles 480-511 are stale work RAM in the original (unused, blank)"),
            ["font"] = font,
            ["obj-page1"] = WriteChrSheet("title-obj", title, 0x7000, 256, "VRAM word $7000 (sprite tiles 256-511): $06:D666 ($00:B715), then the rest of $06:96F0 in $7F:8000"),
        }, new(),
            new()
            {
                ["bg1"] = "The logo: $0B:F958 ($00:B75D) at word 0. The fly-in moves it (step 5).",
                ["bg2"] = "The space background: $06:EFC6 ($00:B781) at word $0800.",
                ["bg3"] = "Empty until the texts: the menu, the copyright lines, CREDIT.",
            },
            "The title (mode 1) as its fly-in ends: the loads of $00:B6B3-$B7A3 and the font, the texts of fly-in state 4 ($00:B866). Not here: the credit digit ($1E60 + 1, word $5B5D) and the sprites of the fly-in. Verified: every map entry equals the dump at 1,650 (captures/flow-20261116/dumps/title) but that digit.");

        // Set-up: the frames and labels ($0B:F7E5), the space background ($06:EFC6), the font and the tiles ($06:96F0, $06:AA49, $06:B8FF), at the settings of power-on.
        LoadedMemory setup = MenuScreens.SetupMemory(rom);
        // SetupPaletteList is $8429, the list $01:8429 that the note names.
        WritePalette("setup", MenuScreens.ListPalette(rom,  MenuScreens.SetupPaletteList), [], "The list $01:8429 ($00:D6E5). Verified: equal to the dump at 1,600.");
        WriteScreen(MenuScreens.SetupScreen(rom, 0, MenuScreens.PowerOnButtons, MenuScreens.PowerOnValues), setup, new(StringComparer.Ordinal)
        {
            ["bg"] = WriteChrSheet("setup-bg", setup, 4096, 768, "VRAM word $1000: $06:96F0, $06:AA49, $06:B8FF ($00:D6FD-$D739; tiles 768-1023 keep the title's, unused)"),
            ["font"] = font,
        }, new(),
            new()
            {
                ["bg1"] = "The space background: $06:EFC6 ($00:D73F) at word $0800.",
                ["bg3"] = "The frames and labels: $0B:F7E5 ($00:D763) at word $5800.",
            },
            "The set-up screen (mode $0A) as its set-up draws it, with the settings at power-on (buttons 1, 0, 4, 5; trigger speed 2, level 1, sound 1, brightness 2; the cursor on line 0): which records and pictures a setting draws is texts.json's tables. No sprites (video memory is cleared). Verified: every map entry equals the dump at 1,600 (captures/flow-20261116/dumps/setup).");

        // Weapon select: the title's palette, then the list $01:EC88, and the tiles ($06:96F0, $06:AA49, $06:B8FF, $06:CAE0) like the title's.
        LoadedMemory weapon = MenuScreens.WeaponMemory(rom);
        // The run-time colours come from a list kept in MenuScreens rather than from a range,
        // because they are single entries (119 and 120, per the note) and not whole rows.
        WritePalette("weapon", MenuScreens.WeaponPalette(rom), MenuScreens.WeaponRunTimeColours, "The title's palette, then the list $01:EC88 ($02:F2A0): a new game comes from the title, and the list leaves colours 208-255 as they were (after a stage clear they are the stage's: Hypothesis, M6 step 4). runTimeColours: 119 and 120 differ in the dump (the selection; Hypothesis). Verified: the other 254 colours equal the dump at 1,500.");
        // The weapon select repeats the title's layout: a 1024-tile background sheet from word
        // $1000 plus the second sprite page from word $7000.
        WriteScreen(MenuScreens.Weapon, weapon, new(StringComparer.Ordinal)
        {
            ["bg"] = WriteChrSheet("weapon-bg", weapon, 4096, 1024, "VRAM word $1000: $06:96F0, $06:AA49, $06:B8FF, $06:CAE0 ($02:F2B8-$F303; tiles 480-511 and from 907 are stale work RAM in the original, unused, blank)"),
            ["font"] = font,
            ["obj-page1"] = WriteChrSheet("weapon-obj", weapon, 0x7000, 256, "VRAM word $7000 (sprite tiles 256-511): $06:D48E ($02:F309), then the rest of $06:96F0 in $7F:8000"),
        }, new(),
            new()
            {
                ["bg1"] = "WEAPON SELECT, the ship's outline and the slots' panel: $06:F430 ($02:F351) at word 0 (rows 0-31; rows 32-63 empty). The selection rewrites rows 15-26 (step 4).",
                ["bg2"] = "The space background: $06:EFC6 ($02:F32D) at word $0800 (rows 0-31).",
                ["bg3"] = "Empty: the selection writes the weapon's name and the stage number (step 4).",
            },
            "The weapon select (modes 3/4) as $02:F2A0 loads it. Not here: what the selection draws (the panel's highlights, the weapon's name, the stage number, the sprites) and $06:F731, which $05:9831 decompresses to $7F:8000 as data for the selection. Verified: the loaded maps and every tile the maps use equal the dump at 1,500 (captures/flow-20261116/dumps/start) outside those parts.");

        // The weapon select's tables (RomTools WeaponSelect): options, names, places, pictures, highs, previews, labels, STAGE, the glow lists and colours, and the sprite definitions.
        w.WriteJson("screens/weapon/selection.json", new WeaponSelectionFile(
            "The weapon select's tables (bank $05, $05:97CE-$9C88; RomTools WeaponSelect, docs/flow-findings.md section 7): options $05:9CD5, names $05:9D36, places $05:9DF6, pictures $05:9E0E, highs $05:9E32-$9E41, small pictures $01:DD31, preview types $05:9E26 and previews $06:F731 (to $7F:8000, $05:9831; 7 rows of 8 from word $0276), labels $1B:F726 ($03:EB3F at word $0238; ground: the mask $0F80 shifted by the id, $05:99A3), STAGE $05:9CD0 (word $5A17, base $2000), glow by $05:99CD ($99DD, $99D3, $99E7; $03:E228) over the colours $04:C30F (entries 117-122, copied each step), sprite definitions $05:9E42 (frame) and $05:9E4A (ring).",
            WeaponSelect.Options(rom),
            WeaponSelect.Names(rom),
            WeaponSelect.Places(rom),
            WeaponSelect.Pictures(rom),
            WeaponSelect.Highs(rom),
            WeaponSelect.SmallPictures(rom),
            WeaponSelect.Previews(rom),
            630,
            WeaponSelect.PreviewPictures(rom),
            568,
            WeaponSelect.Labels(rom),
            Enumerable.Range(0, WeaponSelect.Weapons).Select(WeaponSelect.Ground).ToList(),
            23063,
            WeaponSelect.StageCharacters(rom),
            WeaponSelect.GlowLists(rom).Select(GlowList).ToList(),
            117,
            WeaponSelect.Colours(rom),
            WeaponSelect.Definition(rom, WeaponSelect.FrameDefinition),
            WeaponSelect.Definition(rom, WeaponSelect.RingDefinition),
            WeaponSelect.Window(rom)));

        // The continue screen: the tiles ($07:AAE1, $08:B830) at word $2000, the ring's map ($09:E4F3), the texts' layer at word $0400, the sprite tiles 0-255 at word $6000 ($13:DD8C), and the countdown's data.
        LoadedMemory cont = MenuScreens.ContinueMemory(rom, true);
        // Range 16-31 is palette row 1, the row the note says differs in the countdown dump.
        WritePalette("continue", MenuScreens.ContinuePalette(rom), Enumerable.Range(16, 16), "The fade's target $04:D2A9 (the list $01:8370, $00:A5BE). Sub-state 7 fades the palette in towards it; the dump at 17,700 (the countdown) shows most colours $0421 brighter and row 1 different (runTimeColours; Hypothesis: the countdown's own colour changes, M6 step 4).");
        // bg2's offset of 256 goes into its layer info, so its map entries index the sheet from
        // tile 256. bg1 has no key and gets 0.
        WriteScreen(MenuScreens.Continue, cont, new(StringComparer.Ordinal)
        {
            ["bg"] = WriteChrSheet("continue-bg", cont, 0x2000, 512, "VRAM word $2000 (BG1 tile 0): $07:AAE1, then $08:B830 at tile 256 (BG2's tile 0) ($00:A4F7-$A5BC); the rest of each block's range is stale work RAM in the original (unused, blank)"),
            ["obj-page0"] = WriteChrSheet("continue-obj", cont, 0x6000, 256, "VRAM word $6000 (sprite tiles 0-255): $13:DD8C (sub-state 5); tiles 190-255 stale (blank)"),
        }, new() { ["bg2"] = 256 },
            new()
            {
                ["bg1"] = "The ring: $09:E4F3 (continues left; $09:E27D without) at word 0.",
                ["bg2"] = "The texts' layer: cleared, then the texts at word $0400 (tiles from word $3000: sheet tile + 256).",
            },
            "The continue screen (mode 7 sub-states 4-6, $00:A4F7-$A6CF) with continues left. Not here: the scores ($00:A876), the countdown and credit digits and the ring's sprites. Verified: every map entry equals the dump at 17,700 (captures/flow-20261116/dumps/gameover) but those digits.");

        // The same screen without continues left: the ring's map $09:E27D and the texts 1P/HI and GAME OVER.
        LoadedMemory gameOver = MenuScreens.ContinueMemory(rom, false);
        // The game-over screen reuses the continue screen's palette data and row 1 as run-time
        // colours, but it is written as its own file, screen-gameover.
        WritePalette("gameover", MenuScreens.ContinuePalette(rom), Enumerable.Range(16, 16), "The continue screen's palette (the fade's target $04:D2A9); runTimeColours: row 1, the ring's colour cycle ($04:D6AF).");
        // The sheets are named directly, without WriteChrSheet, so no new PNGs are written. The
        // entries point at the continue files written above, which is why this call must stay
        // after the continue screen's.
        WriteScreen(MenuScreens.GameOver, gameOver, new(StringComparer.Ordinal)
        {
            ["bg"] = new("chr/continue-bg.png", 4, 512, "the continue screen's (the same loads; only the map differs)"),
            ["obj-page0"] = new("chr/continue-obj.png", 4, 256, "the continue screen's (no sparks without continues)"),
        }, new() { ["bg2"] = 256 },
            new() { ["bg1"] = "The ring: $09:E27D (no continues left) at word 0.", ["bg2"] = "The texts' layer: 1P / HI and GAME OVER only." },
            "The continue screen without continues left (mode 7 with $1E60 = 0): the map $09:E27D, the texts 1P/HI and GAME OVER; the countdown ($0300: 192 steps) draws no digit and no sparks, the ring's colours cycle. Not here: the scores ($00:A876).");
        // Three ContinueScreen tables go into one file: the ring's row colours, the spark places
        // and the sprite frames.
        w.WriteJson("screens/continue/countdown.json", new ContinueCountdownFile(
            "The countdown's data (RomTools ContinueScreen; mode 7 sub-state 8, $00:A73E): ringRows $04:D6AF (row (step & $F8) / 8 to entries 16-31 each step), sparks $05:8882 ([x, y, set, variant]; started by the countdown's random draw below 6, $00:A773; run by $05:8F4C: 60 steps, frame (count & $3C) / 4 of set s), sparkFrames $04:EB37 (sprite definitions, drawn as defined, mirrored left-right, upside down or both by the variant: $05:91E7, $02:B661, $02:B6CE, $02:B738).",
            ContinueScreen.RingRows(rom),
            ContinueScreen.SparkPlaces(rom),
            ContinueScreen.Frames(rom)));

        // The logo: the set-up's palette program and the logo's video memory (RomTools LogoScreen), then what its animation writes.
        LoadedMemory logo = LogoScreen.Memory(rom);
        // Range 0-63 covers palette rows 0 to 3 (16 colours each), the rows the note says later
        // programs reload and the animation rotates.
        WritePalette("logo", LogoScreen.Palette(rom), Enumerable.Range(0, 64), "The set-up's palette program $01:ECE5 ($02:FE2B by $00:8A2A; the screen list $01:ECD7 loads no colours). runTimeColours: rows 0-3, loaded again by the later programs (logo.json) and rotated by the animation (Core LogoScreen); colours 0 and 1 rise to white. Verified: equal to the CGRAM dump at 150 (captures/flow-20261117/poweron).");
        // The logo's screen.json is built here directly, not through WriteScreen. Its layers list
        // only the first 32 x 32 map screen through LogoMap, and nothing from it is added to
        // textKeys. The bg1 map starts at word 0 and the bg2 map at word $1000.
        w.WriteJson("screens/logo/screen.json", new ScreenFile("logo", "The Konami logo (mode 0, $02:FDA5): mode 1 with BG1 in 16 x 16 tiles ($2105 = $19), both layers on 64 x 64 maps of which only the first 32 x 32 screen is written (the other three are empty in the dumps). Scrolls, the beam's head and the colours come from the logic (Core LogoView, logo.json). No sprites, no colour maths, no windows. Verified: tiles and maps equal the VRAM dumps of captures/flow-20261117/poweron (tools/analysis/logo-screen.cs) but the beam's head entry, which the animation writes.", "palettes/screen-logo.json", new SortedDictionary<string, ChrSheetInfo>(StringComparer.Ordinal)
        {
            ["bg"] = WriteChrSheet("logo-bg", logo, 0x2000, 256, "VRAM word $2000 (BG1/BG2 tile 0): $1C:CC21 via $7F:8000 ($02:FDC4-$FDED)"),
        }, [
            new("bg1", "bg", 0, 0, 32, 32, LogoMap(0), "The beam and the dark cover below it, 16 x 16 tiles: the screen list $01:ECD7 ($02:FE20 by $00:8137): RingLz $06:F954 to word 0, $06:F99B to word $0100. Scrolled right, then down by the logic.", 16),
            new("bg2", "bg", 0, 0x1000, 32, 32, LogoMap(0x1000), "The logo: $1C:D6C8 via $7F:8000 at word $1000 ($02:FDF3-$FE1C). Shown once its horizontal scroll is 0 ($1E24)."),
        ], 23, [], []));
        // frameWord is the VRAM word of the first record in the table that the word at $01:ECA7
        // points to. OR-ing 0x10000 places that pointer in bank 1, so a word of $ABCD is read as
        // $01:ABCD. The frames run from 0 to FrameCount - 1. Each row program becomes its row, its
        // address formatted as "$BB:AAAA" and a copied array of colours.
        w.WriteJson("screens/logo/logo.json", new LogoFile("What the logo's animation writes (RomTools LogoScreen): frames = the beam's head, drawn every other step of state 1 ($02:FE57: the records of $01:ECA7 with the base $2C00, entries from frameWord); rowLoads = the palette programs started later by $00:8A2A, by the view's number (1 $01:ED03 at state 5, 2 $01:ED0C at state 6's first step, 3 $01:ECFA after its pause).", MenuText.Read(rom, rom.Word(1, 0xECA7) | 0x10000)[0].Word, Enumerable.Range(0, LogoScreen.FrameCount).Select(f => LogoScreen.Frame(rom, f)).ToList(), LogoScreen.RowPrograms.Select(p => { var (row, colours) = LogoScreen.RowLoad(rom, p.Program); return new LogoRowLoad(p.Row, FormatAddress(p.Program), row, [.. colours]); }).ToList()));
        // The file holds thirty-two sparkle bytes read from bank 1 at TitleView.SparklesAt. The
        // gold sprite definition at $04:F577 is read with the same Definition reader the weapon
        // select's frame and ring use.
        w.WriteJson("screens/title/flyin.json", new TitleFlyInFile(
            "The title fly-in's data ($00:B618; docs/flow-findings.md section 8): sparkles $01:8409 (states 1 and 2: entry 32 + sparkles[random & 31] white), gold: the sprite definition $04:F577 (states 2-5, $00:B94F: object X $4000, Y $1F00, drawn by $05:91E7; [dy, dx, word]).",
            Enumerable.Range(0, 32).Select(i => (int)rom.Byte(1, TitleView.SparklesAt + i)).ToList(),
            WeaponSelect.Definition(rom, 0x04F577)));

        // The demos (RomTools Demos: the header's $1E38 rapidFire, $1E3A difficulty, $56, $D6 clock,
        // $0330-$0351 slots, then the (pad, steps) pairs from $7F:7030). Where the six blocks lie
        // is in no note of the code, so the pack goes without them and the title plays no demo.
        w.Skip("screens/demo/demos.json", "the demo blocks are not read yet");

        // The text tables the menus choose from.
        var tables = new List<TextTableInfo>();
        // Two records: the menu with the cursor on START and the same menu with it on SET UP.
        AddTable("titleMenu", 0x1FFE9C, 2, "START / SET UP with the cursor on START, on SET UP (the title's menu; the reader is step 5's: Hypothesis).");
        // Five records, one per line the cursor can be on.
        AddTable("titleStageSelect", 0x1FFEC6, 5, "STAGE 2-5 / SET UP with the cursor on each line (Hypothesis: a stage select; its reader is not read yet).");
        // One record per set-up line, 0 to 9. Their keys also join textKeys, so texts.json holds
        // their runs.
        AddTable("setupLines", 0x1EF90A, 10, "The set-up's lines 0-9 ($00:D98C): base $3C00, the cursor's line $2000 with the cursor $2025 at its first word.");
        foreach ((string name, int address, int count, int word) in MenuScreens.SetupValues)
        {
            // There is one table per set-up value, named "setup-" plus the value's name. The VRAM
            // word is shown as four hex digits after a literal "$", so 0x5915 gives "$5915".
            AddTable("setup-" + name, address, count, $"The set-up's {name} values by ${word:X4} ($00:DA09), drawn with the line's base.");
        }
        // This table holds no text records (the list is empty). Instead it carries six lists of
        // three map words, one list for each button value from 0 to 5. Its key is "$1E:FA48".
        tables.Add(new TextTableInfo("setupButtonPictures", Key(0x1EFA48), new List<string>(), "Three map entries per button value 0-5 ($00:DA90: $1E:FA48 + 8 x value), at words $5915, $5935, $5955, $5975 for the button lines.", Enumerable.Range(0, 6).Select(ButtonPicture).ToList()));
        // The key is written as a literal string rather than through Key. The only list holds the
        // ten character bytes from $01:8379, and no record key joins textKeys for it.
        tables.Add(new TextTableInfo("demoPushStart", "$01:8379", new List<string>(), "The demo's PUSH START ($00:A224, by $00:8047 after the HUD's DMA to its map word + $4B: row 2, column 11; characters with $2000), drawn while the clock's bit 5 is set; $01:8384 (blanks) otherwise.",
            [Enumerable.Range(0, 10).Select(PushStartCharacter).ToList()]));

        // This dictionary is keyed by the same "$BB:AAAA" strings, in ordinal order, so texts.json
        // lists the records in the same order as textKeys.
        var texts = new SortedDictionary<string, List<TextRunInfo>>(StringComparer.Ordinal);
        // The loop runs only after every WriteScreen and AddTable call above. A key added later
        // would be missing from texts.json.
        foreach (string k in textKeys)
        {
            // FromKey turns the key back into its 24-bit address, so "$1E:F90A" becomes 0x1EF90A.
            // MenuText.Read then yields the record's runs, and each run is stored as its start
            // word and its list of entries.
            texts[k] = MenuText.Read(rom, FromKey(k)).Select(r => new TextRunInfo(r.Word, r.Entries.ToList())).ToList();
        }
        // The tables list was filled by AddTable and by the two direct adds, and it is written in
        // that order.
        w.WriteJson("texts.json", new TextsFile("Menu text records (RomTools MenuText; drawn by $00:8031/$8040): runs of characters from a VRAM word; a character below 256 is written as character | the caller's base (e.g. $2000), 65536 and up is a whole entry. tables: the records the menus choose from.", texts, tables));

        // palettes/screen-{name}.json from a CGRAM image (2 bytes per colour).
        void WritePalette(string name, byte[] palette, IEnumerable<int> runTimeColours, string note)
        {
            // Each colour is two bytes, so a 512-byte CGRAM image gives 256 colours. An odd
            // trailing byte would be dropped by the integer division.
            var colours = Enumerable.Range(0, palette.Length / 2).Select(i => Palettes.Colour(palette, i)).ToList();
            // Every colour is stored twice: as its hex string and as the value from
            // Palettes.Colour. The run-time list is materialised when the file is written.
            w.WriteJson($"palettes/screen-{name}.json", new PaletteFile($"screen-{name}",
                colours.Select(Bgr555.ToHex).ToList(), colours, runTimeColours.ToList(), note));
        }

        // screens/{name}/screen.json: each layer's map words as the loads left them (2 bpp layers
        // on the font, the others on "bg"), the texts by their record keys (drawn by the game
        // over the maps) and the screen's entries.
        void WriteScreen(MenuScreens.Screen screen, LoadedMemory memory, SortedDictionary<string, ChrSheetInfo> chr,
            Dictionary<string, int> tileOffsets, Dictionary<string, string> layerNotes, string note)
        {
            // Only the screen's own text records are collected here. Entries and layers add no
            // keys.
            foreach (MenuScreens.Text text in screen.Texts)
                textKeys.Add(Key(text.Address));
            // A layer with 2 bits per pixel uses the font sheet, and any other layer uses "bg".
            // The map is 32 words wide and Rows high, read from VRAM starting at MapWord, so
            // MapWord $0800 with 32 rows gives the 1024 words $0800-$0BFF. A null Entries becomes
            // an empty list.
            w.WriteJson($"screens/{screen.Name}/screen.json", new ScreenFile(screen.Name, note, $"palettes/screen-{screen.Name}.json", chr,
                screen.Layers.Select(l => new ScreenLayerInfo(l.Name, l.BitsPerPixel == 2 ? "font" : "bg",
                    tileOffsets.GetValueOrDefault(l.Name), l.MapWord, 32, l.Rows,
                    Enumerable.Range(l.MapWord, 32 * l.Rows).Select(i => Word(memory.Vram, i)).ToList(), layerNotes[l.Name])).ToList(),
                screen.MainLayers,
                screen.Texts.Select(t => new ScreenTextUse(Key(t.Address), t.Base, t.Use)).ToList(),
                (screen.Entries ?? []).Select(e => new ScreenEntryInfo(e.Word, e.Value, e.Use)).ToList()));
        }

        // A 4 bpp sheet of tiles from a VRAM word.
        ChrSheetInfo WriteChrSheet(string name, LoadedMemory memory, int vramWord, int tiles, string note)
            => Sheet(w, name, memory.Vram, 2 * vramWord, tiles, 4, note);

        // The first 32 x 32 screen of a logo map, from its VRAM word.
        List<int> LogoMap(int vramWord) => Enumerable.Range(vramWord, 32 * 32).Select(i => Word(logo.Vram, i)).ToList();

        // A text table: its records' keys, whose records texts.json then holds.
        void AddTable(string name, int address, int count, string note)
        {
            // MenuText.Table reads count record addresses from the table, and each one is turned
            // into its key.
            List<string> records = MenuText.Table(rom, address, count).Select(Key).ToList();
            // The table's records join textKeys, so texts.json holds their runs even when no
            // screen names them.
            textKeys.UnionWith(records);
            // The table's own key is its address in the same form, so 0x1FFE9C becomes "$1F:FE9C".
            tables.Add(new TextTableInfo(name, Key(address), records, note));
        }

        // The three map entries of a button picture ($1E:FA48 + 8 x value).
        List<int> ButtonPicture(int value)
            => Enumerable.Range(0, 3).Select(t => rom.Word(0x1E, 0xFA48 + 8 * value + 2 * t)).ToList();

        // The demo's PUSH START, one character of the ten at $01:8379.
        int PushStartCharacter(int index) => rom.Byte(1, 0x8379 + index);

        // Wraps WeaponSelect.Glow so that it can be passed to Select as a method group when the
        // selection file is built.
        List<int> GlowList(int list) => WeaponSelect.Glow(rom, list);

    }

    /// <summary>
    /// The bank is the bits above 16, written as two hex digits, and the low 16 bits are written as
    /// four. For example 0x06EFC6 becomes "$06:EFC6". The output is the same form that
    /// FormatAddress gives.
    /// </summary>
    private static string Key(int address) { return $"${address >> 16:X2}:{address & 0xFFFF:X4}"; }

    /// <summary>
    /// This reverses Key: characters 1-2 give the bank and everything from index 4 gives the
    /// offset, so "$06:EFC6" becomes 0x06 &lt;&lt; 16 | 0xEFC6 = 0x06EFC6. It expects exactly Key's
    /// layout.
    /// </summary>
    private static int FromKey(string key) { return (System.Convert.ToInt32(key.Substring(1, 2), 16) << 16) | System.Convert.ToInt32(key.Substring(4), 16); }

    /// <summary>The sound sets' data: piece files (raw or packed), the sets, the stages' sets, the script player's songs and the boot ROM.</summary>
    private static void WriteSound(SnesRom rom, PackWriter w, byte[] bootRom)
    {
        // Pieces are keyed by source address. The sorted order makes sound.json list the pieces by
        // address.
        var pieces = new SortedDictionary<int, SoundPieceInfo>();
        // Sets are keyed by their list's formatted address. A second set at the same address would
        // replace the first.
        var sets = new SortedDictionary<string, List<SoundSetEntryInfo>>(StringComparer.Ordinal);
        // Every set SoundSets.ReadAll returns is walked, entry by entry, in the order given.
        foreach (SoundSets.SoundSet set in SoundSets.ReadAll(rom))
        {
            var entries = new List<SoundSetEntryInfo>();
            foreach (SoundSets.Entry e in set.Entries)
            {
                // A source seen for the first time is written and recorded. Later entries with the
                // same source reuse the stored piece and its name.
                if (!pieces.TryGetValue(e.Source, out SoundPieceInfo piece))
                {
                    // The file name is the source address as six hex digits, so 0x0C8000 gives
                    // "0C8000".
                    string name = $"{e.Source:X6}";
                    // The stored length and packed flag are the first reading's, and they are what
                    // later readings are checked against.
                    piece = new SoundPieceInfo(name, $"sound/{name}.bin", FormatAddress(e.Source), e.Packed, e.Data.Length);
                    pieces[e.Source] = piece;
                    // The bytes are written once per source, the first time that source appears.
                    w.WriteBytes(piece.File, e.Data);
                }
                else if (piece.Packed != e.Packed || piece.Length != e.Data.Length)
                {
                    // A single file can hold only one reading, so the same source read with a
                    // different packed flag or length stops the conversion.
                    throw new InvalidDataException($"Sound piece {piece.Source} is read two ways.");
                }
                // Each entry keeps its destination and refers to the shared piece by name rather
                // than holding its bytes.
                entries.Add(new SoundSetEntryInfo(e.Destination, piece.Name));
            }
            sets[FormatAddress(set.Address)] = entries;
        }
        // The boot ROM is written as whatever BootRomFile.Check returns for it.
        w.WriteBytes("sound/boot.bin", BootRomFile.Check(bootRom, "the boot ROM"));
        // The pieces are listed from the sorted dictionary, by address. The stages, the script
        // lists and the songs are each read from the ROM, with their list addresses formatted as
        // "$BB:AAAA".
        w.WriteJson("sound.json", new SoundFile(
            "Sound sets (docs/sound-findings.md; RomTools SoundSets): lists $01:8000-$8287, raw entries ($00:8549) and ring-decompressor entries ($00:859A); bootSet goes through the boot ROM ($00:8137), the others through the driver's receiver ($00:80A8). stages $01:8354 ($00:A0F0), script $01:E94D (script sub-command 1, $02:BF1E), songs $01:859A.",
            FormatAddress(0x018000), [.. pieces.Values], sets,
            [.. SoundSets.Stages(rom).Select(s => new SoundStageInfo(s.Index, FormatAddress(s.List), s.Music, s.Fourth))],
            [.. SoundSets.ScriptLists(rom).Select(p => new SoundScriptInfo(p.Key, FormatAddress(p.Value)))],
            [.. SoundSets.Songs(rom).Select(s => new SoundSongInfo(s.Id, s.Music, FormatAddress(s.List)))],
            "sound/boot.bin"));
    }

    /// <summary>Sixteen greys from black to white, as ARGB colours.</summary>
    private static readonly int[] GreyPreview = Enumerable.Range(0, 16).Select(i => unchecked((int)0xFF000000) | (i * 17 * 65793)).ToArray(); // Greys over black (index 0)

    /// <summary>256 greys from black to white, as ARGB colours.</summary>
    private static readonly int[] GreyPreview256 = Enumerable.Range(0, 256).Select(i => unchecked((int)0xFF000000) | (i * 65793)).ToArray(); // Greys over black (index 0)

    /// <summary>"$BB:AAAA", the pack's form for addresses.</summary>
    internal static string FormatAddress(int a) { return $"${a >> 16:X2}:{a & 0xFFFF:X4}"; }
}
