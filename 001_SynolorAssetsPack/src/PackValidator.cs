/*
 * Checks a pack directory in two phases and returns the problems as a list of messages rather than
 * throwing. The first phase loads the pack and compares its manifest with the disk: each listed
 * file must exist with a matching SHA-256, and every file on disk except manifest.json must be
 * listed. If that phase finds anything, the method returns at once, so content is checked only
 * when the listed files match the disk. The second phase reads each kind of content through the
 * Pack readers and checks counts, ranges and cross-references; each unit runs inside Check, so a
 * failure adds one message and the remaining units still run.
 */
using Synolor.Assets.Png;

namespace Synolor.Assets.Pack;

/// <summary>
/// Checks that a pack is complete and that everything it says is
/// there: every file it lists, every image, every script, every
/// table a text refers to. It reads the files through the pack's
/// own readers.
/// </summary>
public static class PackValidator
{
    /// <summary>The problems found; empty when the pack is whole.</summary>
    public static IReadOnlyList<string> Validate(string root)
    {
        // Collects the messages from both phases, and this list is what the method returns.
        var problems = new List<string>();
        Pack pack;
        // A pack that cannot be loaded yields a single problem, the exception's message, and
        // nothing else is checked.
        try { pack = Pack.Load(root); }
        catch (Exception error) { return new[] { error.Message }; }

        // Runs one check and turns any exception it throws into "what: message" in problems, so
        // one broken file does not stop the files after it from being checked.
        void Check(string what, Action action)
        {
            try { action(); }
            catch (Exception error) { problems.Add(what + ": " + error.Message); }
        }

        foreach (var (relative, hash) in pack.Manifest.Files)
        {
            string? full;
            // When FullPath rejects a listed name with InvalidDataException, its message is
            // recorded and that entry is skipped, so the loop goes on through the rest.
            try { full = pack.FullPath(relative); }
            catch (InvalidDataException error) { problems.Add(error.Message); continue; }
            // The hash is compared as an exact string, so it must match the form that Pack.Sha256
            // returns.
            if (!File.Exists(full)) problems.Add("missing: " + relative);
            else if (Pack.Sha256(full) != hash) problems.Add("changed: " + relative);
        }

        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            // Paths found on disk are turned into the manifest's '/' form before lookup; on
            // Windows, stages\stage1\stage.json becomes the key stages/stage1/stage.json.
            var relative = Path.GetRelativePath(root, file)
                             .Replace(Path.DirectorySeparatorChar, '/');
            // manifest.json is the only file on disk that may be absent from the manifest's own
            // list.
            if (relative != "manifest.json" && !pack.Manifest.Files.ContainsKey(relative))
                problems.Add("unlisted: " + relative);
        }
        // Content checks below run only after every listed file is present and unchanged and no
        // unlisted file is on disk.
        if (problems.Count > 0) return problems;

        foreach (var file in pack.Manifest.Files.Keys)
        {
            // Every .png must decode. Every file under palettes/ must read as a PaletteFile with
            // exactly 256 entries in both Colours and Raw.
            if (file.EndsWith(".png")) Check(file, () => pack.ReadPng(file));
            if (file.StartsWith("palettes/")) Check(file, () =>
            {
                var palette = pack.ReadJson<PaletteFile>(file);
                if (palette.Colours.Count != 256 || palette.Raw.Count != 256)
                    throw new InvalidDataException("a palette has 256 colours");
            });
        }
        // sound.json and hud.json are optional and are checked only when the manifest lists them.
        if (pack.Manifest.Files.ContainsKey("sound.json"))
            Check("sound.json", () => pack.Sound());
        if (pack.Manifest.Files.ContainsKey("hud.json"))
            Check("hud.json", () =>
            {
                var hud = pack.Hud();
                // The HUD's chr file must be in the pack. Every icon id has four states, and each
                // state is either empty or exactly 2 × Icons.Width entries; a width of 3 allows 0
                // or 6 entries.
                Require(pack, hud.Chr);
                if (hud.Icons.ById.Any(states => states.Count != 4
                        || states.Any(entries => entries.Count != 0
                                                  && entries.Count != 2 * hud.Icons.Width)))
                    throw new InvalidDataException(
                        "weapon icons: four states per id, each none or two rows of width entries");
            });

        // Stages are found by their stage.json, and the second path segment is the stage name, so
        // stages/stage2/stage.json is read as stage2.
        foreach (var id in pack.Manifest.Files.Keys.Where(f => f.StartsWith("stages/")
                                                               && f.EndsWith("/stage.json")))
        {
            var name = id.Split('/')[1];
            Check(id, () =>
            {
                // Each referenced file is required in the manifest before its reader runs, so a
                // missing reference is reported as "not in the pack".
                var stage = pack.Stage(name);
                Require(pack, stage.Palette);
                Require(pack, "stages/" + name + "/" + stage.Script);
                // The script is read only to prove it parses as a ScriptFile; its content is not
                // checked further.
                pack.ReadJson<ScriptFile>("stages/" + name + "/" + stage.Script);
                foreach (var sheet in stage.Chr.Values) Require(pack, sheet.File);
                foreach (var load in stage.TileLoads ?? new List<TileLoadInfo>())
                {
                    // A bg2map load carries its own map entries instead of chr tiles. Its entry
                    // count must equal TileCount, and the range must end by 2048; FirstTile 2000
                    // with 49 tiles ends at 2049 and fails. The continue skips the chr and target
                    // checks below.
                    if (load.Target == "bg2map")
                    {
                        if (load.Entries?.Count != load.TileCount || load.FirstTile < 0
                                                                 || load.FirstTile + load.TileCount > 2048)
                            throw new InvalidDataException(
                                "tile load " + load.Argument + ": the BG2 map entries do not fit");
                        continue;
                    }
                    // Any other target must be bg, with a limit of 1024 tiles, or obj, with a
                    // limit of 512. An unknown target throws here.
                    var limit = load.Target switch
                    {
                        "bg" => 1024, "obj" => 512,
                        _ => throw new InvalidDataException(
                            "tile load " + load.Argument + ": unknown target '" + load.Target + "'")
                    };
                    if (!stage.Chr.TryGetValue(load.Chr, out var sheet))
                        throw new InvalidDataException(
                            "tile load " + load.Argument + ": unknown chr '" + load.Chr + "'");
                    // The range must start at 0 or later, hold at least one tile, end within the
                    // target's limit and use no more tiles than the named sheet has. For obj,
                    // FirstTile 500 with 12 tiles ends at 512 and passes, while 13 tiles fails.
                    if (load.FirstTile < 0 || load.TileCount < 1 || load.FirstTile + load.TileCount > limit
                        || load.TileCount > sheet.TileCount)
                        throw new InvalidDataException(
                            "tile load " + load.Argument + ": tiles " + load.FirstTile + "+"
                            + load.TileCount + " do not fit");
                }
                // View may be absent; if present it must be "side" or "top".
                if (stage.View is not null and not ("side" or "top"))
                    throw new InvalidDataException("unknown view '" + stage.View + "'");
                if (stage.Sprites is not null) Require(pack, "stages/" + name + "/" + stage.Sprites);
                // Stage one always has sprites; other stages only when they name a file.
                if (stage.Sprites is not null || name == "stage1")
                {
                    // Collects the chr sheets named by ship frames, stage uploads, weapons and the
                    // enemy cycle, without duplicates. Each one must be a chr key in this stage.
                    var sprites = pack.Sprites(name, stage);
                    foreach (var sheetName in sprites.ShipFrames.Select(f => f.Sheet)
                                                 .Concat(sprites.StageUploads.Select(u => u.Sheet))
                                                 .Concat(sprites.Weapons.Select(x => x.Sheet))
                                                 .Concat(sprites.EnemyCycle is null
                                                     ? [] : [sprites.EnemyCycle.Sheet])
                                                 .Distinct())
                        if (!stage.Chr.ContainsKey(sheetName))
                            throw new InvalidDataException("sprites: unknown chr '" + sheetName + "'");
                }
                if (stage.Ground is not null)
                {
                    Require(pack, "stages/" + name + "/" + stage.Ground);
                    // The ground must hold exactly 4 × 256 = 1024 tiles.
                    var ground = pack.Ground(name, stage);
                    if (ground.Tiles.Count != 4 * 256)
                        throw new InvalidDataException("ground: 1024 tiles");
                }
                if (stage.Bg3 is not null)
                {
                    Require(pack, "stages/" + name + "/" + stage.Bg3);
                    var bg3 = pack.Bg3(name, stage);
                    if (!stage.Chr.TryGetValue(bg3.Chr, out var sheet))
                        throw new InvalidDataException("bg3: unknown chr '" + bg3.Chr + "'");
                    if (bg3.Entries.Count != bg3.Columns * bg3.Rows)
                        throw new InvalidDataException("bg3: entries are rows x columns");
                    // The low ten bits of an entry (& 0x3FF) are checked against FirstTile +
                    // sheet.TileCount. With FirstTile 64 and a 100-tile sheet, values up to 163
                    // pass.
                    if (bg3.Entries.Any(e => (e & 0x3FF) >= bg3.FirstTile + sheet.TileCount))
                        throw new InvalidDataException("bg3: a tile number is past the sheet");
                    // MapRows defaults to 32 when absent, so FirstRow 20 with 13 rows fails on a
                    // default map.
                    if (bg3.FirstRow + bg3.Rows > (bg3.MapRows ?? 32))
                        throw new InvalidDataException("bg3: rows past the map height");
                    // Animation frames overwrite a band of rows inside the picture. The band must
                    // lie within bg3's rows, each frame must have Rows × Columns entries,
                    // StepsPerFrame must be positive, and tile numbers must stay within the sheet
                    // as above.
                    if (bg3.Animation is { } anim
                        && (anim.Frames.Count == 0 || anim.StepsPerFrame <= 0
                            || anim.FirstRow < bg3.FirstRow
                            || anim.FirstRow + anim.Rows > bg3.FirstRow + bg3.Rows
                            || anim.Frames.Any(f => f.Count != anim.Rows * bg3.Columns)
                            || anim.Frames.SelectMany(f => f).Any(e =>
                                   (e & 0x3FF) >= bg3.FirstTile + sheet.TileCount)))
                        throw new InvalidDataException(
                            "bg3: animation frames must be rows x columns entries within the picture");
                }
                // The side-scroll file is checked only for side-view stages; a top-view stage's
                // Scroll is not read here.
                if (stage.Scroll is not null && stage.View == "side")
                {
                    Require(pack, "stages/" + name + "/" + stage.Scroll);
                    var scroll = pack.SideScroll(name, stage);
                    if (scroll.Layers.Count != 2)
                        throw new InvalidDataException("side scroll: two layers");
                    if (scroll.Gradient.Count != 224)
                        throw new InvalidDataException("side scroll: a gradient colour per line 0-223");
                    // There must be at least one star line, and the first star line must fall
                    // within 0–223, the same 224 lines the gradient covers. The gradient must also
                    // name one of the stage's layers.
                    if (scroll.StarLines <= 0 || scroll.StarsFirstLine < 0 || scroll.StarsFirstLine >= 224)
                        throw new InvalidDataException("side scroll: star lines");
                    if (!stage.Layers.Any(l => l.Name == scroll.GradientLayer))
                        throw new InvalidDataException("side scroll: unknown layer '" + scroll.GradientLayer + "'");
                }
                // For each layer, the chr must exist, the direction must be absent, "right" or
                // "up", the map size must equal what stage.json states, and every cell's metatile
                // number must exist in the layer's metatiles.
                foreach (var layer in stage.Layers)
                {
                    if (!stage.Chr.ContainsKey(layer.Chr))
                        throw new InvalidDataException("layer " + layer.Name + ": unknown chr '"
                                                        + layer.Chr + "'");
                    if (layer.Direction is not null and not ("right" or "up"))
                        throw new InvalidDataException("layer " + layer.Name + ": unknown direction '"
                                                        + layer.Direction + "'");
                    var grid = pack.Layer(name, layer);
                    if (grid.WidthInMetatiles != layer.WidthInMetatiles || grid.RowCount != layer.RowCount)
                        throw new InvalidDataException("layer " + layer.Name
                                                        + ": map size differs from stage.json");
                    for (var row = 0; row < grid.RowCount; row++)
                        for (var column = 0; column < grid.WidthInMetatiles; column++)
                            if (!grid.HasMetatile(grid.Cell(column, row).Number))
                                throw new InvalidDataException("layer " + layer.Name + ": cell ("
                                    + column + "," + row + ") uses metatile "
                                    + grid.Cell(column, row).Number + ", not in " + layer.Metatiles);
                }
            });
        }
        // Null when the pack has no texts.json or it cannot be read. Any screen that uses a text then
        // fails below.
        TextsFile? texts = null;
        // texts is assigned inside the Check lambda; if reading fails, the error is recorded and
        // texts stays null.
        if (pack.Manifest.Files.ContainsKey("texts.json")) Check("texts.json", () => texts = pack.Texts());
        // Every record that a table names must exist in texts.Records.
        if (texts is not null) Check("texts.json", () =>
        {
            foreach (var table in texts.Tables)
                foreach (var record in table.Records)
                    if (!texts.Records.ContainsKey(record))
                        throw new InvalidDataException("table " + table.Name + ": record "
                                                        + record + " is missing");
        });

        foreach (var screenFile in pack.Manifest.Files.Keys.Where(f => f.StartsWith("screens/")
                                                                       && f.EndsWith("/screen.json")))
        {
            Check(screenFile, () =>
            {
                // The screen name is the second path segment, as with stages.
                var screen = pack.Screen(screenFile.Split('/')[1]);
                Require(pack, screen.Palette);
                foreach (var sheet in screen.Chr.Values) Require(pack, sheet.File);
                foreach (var layer in screen.Layers)
                {
                    if (!screen.Chr.ContainsKey(layer.Chr))
                        throw new InvalidDataException("layer " + layer.Name + ": no sheet '" + layer.Chr + "'");
                    if (layer.Entries.Count != layer.Columns * layer.Rows)
                        throw new InvalidDataException("layer " + layer.Name + ": "
                                                        + layer.Entries.Count + " entries, expected "
                                                        + (layer.Columns * layer.Rows));
                    // TileSize may be absent, 8 or 16.
                    if (layer.TileSize is not null and not 8 and not 16)
                        throw new InvalidDataException("layer " + layer.Name + ": tile size "
                                                        + layer.TileSize + " (8 or 16)");
                }
                foreach (var use in screen.Texts)
                {
                    // Both ends of each run must fall inside some layer's map words. The last word
                    // is Word + Entries.Count − 1, so a run at $1000 with 5 entries tests $1000
                    // and $1004; an empty run tests Word twice.
                    if (texts is null || !texts.Records.TryGetValue(use.Text, out var runs))
                        throw new InvalidDataException("text " + use.Text + " is not in texts.json");
                    foreach (var run in runs)
                        if (!Covered(run.Word, screen) || !Covered(run.Word + Math.Max(0, run.Entries.Count - 1), screen))
                            throw new InvalidDataException("text " + use.Text + ": run at $"
                                                            + run.Word.ToString("X4") + " is outside the layers");
                }
                // Each directly given entry must also land in some layer's map words.
                foreach (var entry in screen.Entries)
                    if (!Covered(entry.Word, screen))
                        throw new InvalidDataException("entry at $" + entry.Word.ToString("X4")
                                                        + " is outside the layers");
            });
        }

        // The logo needs the logo screen and its bg1 layer. Each frame written at FrameWord must
        // fit inside bg1's words: with MapWord $2000 and a 32×32 layer, the words end at $2400, so
        // a 64-entry frame at $23C0 fits and one at $23C1 fails.
        if (pack.Manifest.Files.ContainsKey("screens/logo/logo.json")) Check(
            "screens/logo/logo.json", () =>
        {
            var logo = pack.Logo();
            if (!pack.Manifest.Files.ContainsKey("screens/logo/screen.json"))
                throw new InvalidDataException("no screens/logo/screen.json");
            var layer = pack.Screen("logo").Layers.FirstOrDefault(l => l.Name == "bg1")
                        ?? throw new InvalidDataException("the logo has no bg1");
            if (logo.Frames.Count == 0) throw new InvalidDataException("no frames");
            foreach (var frame in logo.Frames)
                if (logo.FrameWord < layer.MapWord
                    || logo.FrameWord + frame.Count > layer.MapWord + layer.Columns * layer.Rows)
                    throw new InvalidDataException("a frame at $" + logo.FrameWord.ToString("X4")
                                                    + " is outside bg1");
            // Each row load must stay within palette indices 0–255 and use only 15-bit colours, 0
            // to 0x7FFF.
            foreach (var load in logo.RowLoads)
                if (load.FirstColour < 0 || load.FirstColour + load.Colours.Count > 256
                    || load.Colours.Any(c => c is < 0 or > 0x7FFF))
                    throw new InvalidDataException("row load " + load.Number
                                                    + ": colours outside the palette or not 15-bit");
        });

        if (pack.Manifest.Files.ContainsKey("screens/weapon/selection.json")) Check(
            "screens/weapon/selection.json", () =>
        {
            var table = pack.WeaponSelection();
            // The options must be 6 stages × 3 slots, and each slot must hold 1–3 weapon ids.
            if (table.Options.Count != 6 || table.Options.Any(stage =>
                    stage.Count != 3 || stage.Any(slot => slot.Count is < 1 or > 3)))
                throw new InvalidDataException("options: 6 stages of 3 slots with 1-3 weapons each expected");
            var ids = table.Names.Count;
            // Each id indexes Names. Ids of 0 or less and ids at or above Names.Count are
            // rejected.
            if (table.Options.SelectMany(x => x).SelectMany(x => x).Any(id => id <= 0 || id >= ids))
                throw new InvalidDataException("an option's id has no name");
            // These tables must have fixed sizes: 12 places, 4 highs, 3 glow, 6 slot colours and 2
            // labels.
            if (table.Places.Count != 12 || table.Highs.Count != 4 || table.Glow.Count != 3
                || table.SlotColours.Count != 6 || table.Labels.Count != 2)
                throw new InvalidDataException("places, highs, glow, slot colours or labels: wrong count");
            // Each preview must have 8 × 7 = 56 entries, and each preview type must index an
            // existing preview.
            if (table.Previews.Any(p => p.Count != 8 * 7)
                || table.PreviewTypes.Any(t => t < 0 || t >= table.Previews.Count))
                throw new InvalidDataException("previews: 8 x 7 entries each, every type present");
        });

        if (pack.Manifest.Files.ContainsKey("frames.json")) Check("frames.json", () =>
        {
            // For each definition with a frame, the frame's PNG must decode and its width and
            // height must equal the stated size.
            var frames = pack.ReadJson<FramesFile>("frames.json");
            foreach (var definition in frames.Definitions)
                if (definition.Frame is { } frame)
                {
                    var image = pack.ReadPng(frame.File);
                    if (image.Width != frame.Width || image.Height != frame.Height)
                        throw new InvalidDataException(definition.Address + ": image size differs");
                }
        });

        // This list holds the content problems and is empty when every check passed.
        return problems;
    }

    /// <summary>
    /// Throws, so that the surrounding Check records it, when a referenced path is not a manifest
    /// key.
    /// </summary>
    private static void Require(Pack pack, string relative)
    {
        if (!pack.Manifest.Files.ContainsKey(relative))
            throw new InvalidDataException("refers to " + relative + ", not in the pack");
    }

    /// <summary>
    /// A word is covered when it lies in [MapWord, MapWord + Columns × Rows) of any layer; a layer
    /// at $0400 with 32×28 entries covers $0400–$077F.
    /// </summary>
    private static bool Covered(int word, ScreenFile screen)
        => screen.Layers.Any(l => word >= l.MapWord && word < l.MapWord + l.Columns * l.Rows);
}
