using Synolor.Assets.Pack;
using Synolor.Assets.Png;
using Synolor.Core.Flow;
using Synolor.Core.Objects;
using Synolor.Core.Player;
using Synolor.Core.Stage;
using Microsoft.Xna.Framework;

namespace Synolor.Game;

/// <summary>Renders a menu screen offline, from a recording or a pad
/// sequence, and writes it as a PNG.
/// </summary>
public static class MenuShots
{
    /// <summary>Renders the weapon-select screen at the end of a pad
    /// sequence.
    /// </summary>
    /// <param name="pack">The rip side of the asset system.</param>
    /// <param name="stage">The stage selected.</param>
    /// <param name="clock">The indicator clock at the last of the
    /// pads.
    /// </param>
    /// <param name="output">The path the picture is written to.</param>
    /// <param name="pads">The pads pressed in sequence, e.g.
    /// "right+up".
    /// </param>
    public static void Weapon(
        Pack pack,
        int stage,
        ushort clock,
        string output,
        IEnumerable<string> pads)
    {
        WeaponSelectScreen screen = new(
            WeaponSelectData.Tables(pack.WeaponSelection()))
        {
            GlowKey = 1,
        };
        screen.SetUp(stage);
        // An empty sequence becomes one "-" step, so the screen is always stepped at least once,
        // with nothing held.
        List<string> sequence = [.. pads.DefaultIfEmpty("-")];
        for (
            int i = 0;
            i < sequence.Count;
            i++)
        {
            // The last pad gets the given clock, and each earlier pad gets one less: three pads
            // with clock 100 step at 98, 99 and 100. The ushort cast wraps below zero, so clock 1
            // with three pads gives 65535, 0, 1.
            screen.Step(
                pressed: Parse(sequence[i]),
                clock: (ushort)(clock - (sequence.Count - 1 - i)),
                map: new ButtonMap(
                    Pad.B,
                    Pad.A,
                    Pad.R,
                    Pad.L));
        }
        WeaponSelectPicture picture = new(pack);
        picture.Paint(screen.View(11));
        Save(picture.Picture, output);
    }

    /// <summary>Renders the CONTINUE menu a flow recording reached at a
    /// frame.
    /// </summary>
    /// <param name="pack">The rip side of the asset system.</param>
    /// <param name="flowCsv">The flow recorder's text.</param>
    /// <param name="frame">The frame rendered.</param>
    /// <param name="score">The score the screen shows.</param>
    /// <param name="hiScore">The highest score shown.</param>
    /// <param name="output">The path the picture is written to.</param>
    public static void Continue(
        Pack pack,
        string flowCsv,
        int frame,
        uint score,
        uint hiScore,
        string output)
    {
        // Only "s," set-up rows are kept. Field 1 is a decimal frame and the other fields are read
        // as hexadecimal.
        List<string[]> rows = [.. File.ReadLines(flowCsv)
            .Where((string l) => l.StartsWith("s,"))
            .Select((string l) => l.Split(','))];
        // First throws if no row has field 3 equal to 7 and field 4 equal to 4.
        string[] entry = rows.First(
            (string[] r) => Hex(r, 3) == 7 && Hex(r, 4) == 4);
        GameProgress progress = new(
            continues: Hex(entry, 10),
            stageIndex: Hex(entry, 2))
        {
            HiScore = hiScore,
        };
        // The score is restored after construction, beside the hi-score set in the initializer.
        progress.RestoreScore(score);
        GameFlow flow = new(
            newRun: _ => throw new InvalidOperationException("no play here"),
            weaponTables: WeaponSelectData.Tables(
                pack.WeaponSelection()),
            continueTables: ContinueData.Tables(
                pack.ContinueCountdown()),
            settings: null,
            at: new(
                Mode: FlowMode.Continue,
                Sub: Hex(entry, 4),
                StepCount: 0,
                Clock: 0,
                Random: (ushort)Hex(entry, 11)),
            progress: progress,
            carry: null,
            lastPad: (Pad)0,
            title: null,
            demos: null,
            logoPalette: null,
            logoLoads: null,
            intro: null,
            ending: null,
            sound: null);
        // The flow steps once per set-up row whose frame lies from the entry's frame up to, but
        // not including, the given frame. The entry row itself counts, so rows at frames 10, 11
        // and 12 with frame 12 give two steps.
        for (
            int i = rows.Count(
                (string[] r) => int.Parse(r[1]) >= int.Parse(entry[1]) &&
                    int.Parse(r[1]) < frame);
            i > 0;
            i--)
        {
            flow.Step((Pad)0);
        }
        ContinuePicture picture = new(pack: pack);
        picture.Paint(flow.ContinueScreen);
        Save(picture.Picture, output);
    }

    /// <summary>Renders a flow-recorded screen for the screen at a
    /// frame: the flow is set up where a recorded screen set-up is,
    /// replayed to that frame, and painted.
    /// </summary>
    /// <param name="pack">The rip side of the asset system.</param>
    /// <param name="flowCsv">The flow recorder's text.</param>
    /// <param name="frame">A frame of the screen.</param>
    /// <param name="output">The path the picture is written to.</param>
    public static void Flow(
        Pack pack,
        string flowCsv,
        int frame,
        string output)
    {
        List<string[]> rows = [.. File.ReadLines(flowCsv)
            .Where((string l) => l.StartsWith("s,"))
            .Select((string l) => l.Split(','))];
        // This is the last row in file order at or before the frame. If its field 3 is 12, the
        // ending path renders instead.
        string[]? at = rows.LastOrDefault(
            (string[] r) => int.Parse(r[1]) <= frame);
        if (at != null && Hex(at, 3) == 12)
        {
            Ending(
                pack: pack,
                flowCsv: flowCsv,
                rows: rows,
                frame: frame,
                output: output);
            return;
        }
        // Replay starts from the latest row at or before the frame whose field 4 is zero and whose
        // field 3 is 0, 1 or 10.
        int start = rows.FindLastIndex(
            (string[] r) => int.Parse(r[1]) <= frame &&
                Hex(r, 4) == 0 && Hex(r, 3) is 0 or 1 or 10);
        if (start < 0)
        {
            throw new InvalidDataException(
                "no logo, title or set-up screen set-up before that frame");
        }
        string[] row = rows[start];
        GameFlow flow = new(
            newRun: _ => throw new InvalidOperationException("no play here"),
            weaponTables: WeaponSelectData.Tables(
                pack.WeaponSelection()),
            continueTables: ContinueData.Tables(
                pack.ContinueCountdown()),
            settings: null,
            at: new(
                Mode: (FlowMode)Hex(row, 3),
                Sub: Hex(row, 4),
                StepCount: 0,
                Clock: 0,
                Random: (ushort)Hex(row, 11)),
            progress: new(
                continues: Hex(row, 10),
                stageIndex: Hex(row, 2)),
            carry: null,
            lastPad: (Pad)(start > 0 ? (ushort)Hex(rows[start - 1], 7) : 0),
            title: FlowData.Title(pack),
            demos: FlowData.Demos(pack),
            logoPalette: FlowData.LogoPalette(pack),
            logoLoads: FlowData.LogoLoads(pack),
            intro: IntroData.Tables(pack),
            ending: null,
            sound: null);
        // Option values come from fields 32 to 39 of the start row.
        for (int i = 0; i < 8; i++)
        {
            flow.Options.Values[i] = Hex(row, 32 + i);
        }
        // Each later row up to the frame is one step, fed the pad recorded in the row before it.
        for (
            int s = start + 1;
            s < rows.Count && int.Parse(rows[s][1]) <= frame;
            s++)
        {
            flow.Step(pad: (Pad)(ushort)Hex(rows[s - 1], 7));
        }
        MenuPicture picture;
        // Intro texels are saved directly and the method returns. A blank step saves an all-black
        // picture.
        if (flow.Mode == FlowMode.Intro)
        {
            IntroPicture intro = new(
                pack: pack,
                ending: false);
            if (flow.StepBlanks)
            {
                Array.Fill(intro.Texels, Color.Black);
            }
            else
            {
                intro.Paint(flow.Intro!);
            }
            Save(
                texels: intro.Texels,
                path: output);
            return;
        }
        else if (flow.Mode == FlowMode.Options)
        {
            SetupPicture setup = new(pack: pack);
            setup.Paint(flow.Setup!);
            picture = setup.Picture;
        }
        else if (flow.Mode == FlowMode.Title)
        {
            TitlePicture title = new(pack);
            title.Paint(
                view: flow.Title!,
                showStart: false);
            picture = title.Picture;
        }
        else if (flow.Mode == FlowMode.Logo)
        {
            LogoPicture logo = new(pack);
            logo.Paint(flow.Logo);
            picture = logo.Picture;
        }
        else
        {
            // Only intro, set-up, title and logo screens are rendered here.
            throw new InvalidDataException(
                $"the flow is in {flow.Mode} at that frame ");
        }
        Save(
            picture: picture,
            path: output);
    }

    /// <summary>Renders a flow-recorded ending screen at a frame, the
    /// recorded colours kept once the ending is under way.
    /// </summary>
    /// <param name="pack">The rip side of the asset system.</param>
    /// <param name="flowCsv">The flow recorder's text.</param>
    /// <param name="rows">The recorder's set-up rows.</param>
    /// <param name="frame">The frame rendered.</param>
    /// <param name="output">The path the picture is written to.</param>
    private static void Ending(
        Pack pack,
        string flowCsv,
        List<string[]> rows,
        int frame,
        string output)
    {
        // The recording must hold a row with field 3 equal to 11; replay starts after it.
        int setup = rows.FindIndex(
            (string[] r) => Hex(r, 3) == 11);
        string[] at = rows[setup];
        // The first row with field 3 equal to 12 supplies the options and the frame used to find
        // the "e" line.
        string[] start = rows.First((string[] r) => Hex(r, 3) == 12);
        // All lines are read again, because the "e", "c" and "t" lines are not among the set-up
        // rows.
        List<string[]> lines = [.. File.ReadLines(flowCsv)
            .Select((string l) => l.Split(','))];
        string[] entry = lines.First((string[] l) => l[0] == "e" &&
            l[1] == start[1]);
        ObjectTablesFile tables = pack.Tables();
        GameFlow flow = new(
            newRun: _ => throw new InvalidOperationException("no play here"),
            weaponTables: WeaponSelectData.Tables(
                pack.WeaponSelection()),
            continueTables: ContinueData.Tables(
                pack.ContinueCountdown()),
            settings: null,
            at: new(
                Mode: (FlowMode)Hex(at, 3),
                Sub: Hex(at, 4),
                StepCount: 0,
                Clock: 0,
                Random: (ushort)Hex(at, 11)),
            progress: new(
                continues: Hex(at, 10),
                stageIndex: Hex(at, 2)),
            carry: null,
            lastPad: (Pad)0,
            title: null,
            demos: null,
            logoPalette: null,
            logoLoads: null,
            intro: null,
            ending: EndingData.Tables(
                pack,
                new(
                    SineE129: tables.SineE129,
                    SineE329: tables.SineE329,
                    SineE529: tables.SineE529,
                    Perspective: tables.Perspective)),
            sound: null);
        for (int i = 0; i < 8; i++)
        {
            flow.Options.Values[i] = Hex(start, 32 + i);
        }
        // The difficulty is field 10 of the "e" line that shares the start row's frame.
        flow.Difficulty = System.Convert.ToInt32(entry[10], 16);
        bool kept = false;
        for (
            int s = setup + 1;
            s < rows.Count && int.Parse(rows[s][1]) <= frame;
            s++)
        {
            flow.Step(pad: (Pad)(ushort)Hex(rows[s - 1], 7));
            // Colours are kept only once, at the first step where the flow is in Ending with Sub
            // 1.
            if (!kept &&
                flow.Mode == FlowMode.Ending &&
                flow.Sub == 1)
            {
                // This takes the latest line of the given kind at or before the current row's
                // frame. Its field 2 holds 256 four-digit hex words, each written low byte first,
                // so "3412" becomes 0x1234. The field needs at least 1,024 characters.
                ushort[] LatestWords(string kind) => [.. Enumerable.Range(0, 256).Select(
                    (int i) => (ushort)System.Convert.ToInt32(
                        lines.Last(
                            (string[] l) => l[0] == kind &&
                                int.Parse(l[1]) <= int.Parse(rows[s][1]))[2]
                            .Substring(4 * i + 2, 2) +
                        lines.Last(
                            (string[] l) => l[0] == kind &&
                                int.Parse(l[1]) <= int.Parse(rows[s][1]))[2]
                            .Substring(4 * i, 2),
                        16))];
                flow.EndingLogic.KeepColours(
                    shown: LatestWords("c"),
                    target: LatestWords("t"));
                kept = true;
            }
        }
        IntroPicture picture = new(
            pack: pack,
            ending: true);
        // A blank step, or no ending view, saves an all-black picture.
        if (flow.StepBlanks)
        {
            Array.Fill(picture.Texels, Color.Black);
        }
        else if (flow.Ending is { } view)
        {
            picture.Paint(view);
        }
        else
        {
            Array.Fill(picture.Texels, Color.Black);
        }
        Save(
            texels: picture.Texels,
            path: output);
    }

    /// <summary>Starts the ending at a difficulty and renders it a
    /// number of ticks in.
    /// </summary>
    /// <param name="pack">The rip side of the asset system.</param>
    /// <param name="level">The difficulty of the run.</param>
    /// <param name="steps">The ticks the game is stepped.</param>
    /// <param name="output">The path the picture is written to.</param>
    public static void EndingSteps(
        Pack pack,
        int level,
        int steps,
        string output)
    {
        ObjectTablesFile tables = pack.Tables();
        GameFlow flow = new(
            newRun: _ => throw new InvalidOperationException("no play here"),
            weaponTables: WeaponSelectData.Tables(
                pack.WeaponSelection()),
            continueTables: ContinueData.Tables(
                pack.ContinueCountdown()),
            settings: null,
            at: null,
            progress: null,
            carry: null,
            lastPad: (Pad)0,
            title: null,
            demos: null,
            logoPalette: null,
            logoLoads: null,
            intro: null,
            ending: EndingData.Tables(pack, new(
                SineE129: tables.SineE129,
                SineE329: tables.SineE329,
                SineE529: tables.SineE529,
                Perspective: tables.Perspective)),
            sound: null);
        // Options.Level is capped at 2, but Difficulty keeps the uncapped level and is set after
        // StartAtEnding: level 3 gives Options.Level 2 and Difficulty 3.
        flow.Options.Level = Math.Min(level, 2);
        flow.StartAtEnding();
        flow.Difficulty = level;
        for (int i = 0; i < steps; i++)
        {
            flow.Step(pad: (Pad)0);
        }
        IntroPicture picture = new(
            pack: pack,
            ending: true);
        if (flow.StepBlanks)
        {
            Array.Fill(picture.Texels, Color.Black);
        }
        else if (flow.Ending is { } view)
        {
            picture.Paint(view);
        }
        else
        {
            Array.Fill(picture.Texels, Color.Black);
        }
        Save(
            texels: picture.Texels,
            path: output);
    }

    /// <summary>Parses a pad as the recorder writes it: a name or
    /// names joined '+'.
    /// </summary>
    /// <param name="pad">The pad.</param>
    /// <returns>The held pad.</returns>
    public static Pad Parse(string pad) => pad == "-"
        ? 0
        : pad.Split('+').Aggregate(
            (Pad)0,
            (Pad p, string name) => p |
                Enum.Parse<Pad>(
                    value: name,
                    ignoreCase: true));

    /// <summary>Writes a picture as a PNG.</summary>
    /// <param name="picture">The picture.</param>
    /// <param name="path">The path written.</param>
    public static void Save(MenuPicture picture, string path) =>
        Save(
            texels: picture.Texels,
            path: path);

    /// <summary>Writes texels as a PNG.</summary>
    /// <param name="texels">The texels.</param>
    /// <param name="path">The path written.</param>
    public static void Save(Color[] texels, string path)
    {
        // Every picture is written as 256 × 224, so the texels must number 57,344. Alpha is forced
        // opaque and R, G, B are packed as 0xAARRGGBB, so (0x12, 0x34, 0x56) becomes 0xff123456.
        // The unchecked cast is needed because 0xff000000 exceeds int.MaxValue.
        PngCodec.Save(
            path: path,
            image: PngImage.CreateArgb(
                width: 256,
                height: 224,
                argb: texels.Select(
                    (Color c) =>
                        unchecked((int)0xff000000) |
                        (c.R << 16) | (c.G << 8) | c.B).ToArray()));
        Console.WriteLine("picture written to " + path);
    }

    /// <summary>Reads a hexadecimal value.</summary>
    /// <param name="r">The row.</param>
    /// <param name="i">The index.</param>
    /// <returns>The value.</returns>
    private static int Hex(string[] r, int i) => System.Convert.ToInt32(r[i], 16);
}
