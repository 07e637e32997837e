/*
 * Parses the launch options, resolves or builds the asset pack, and then takes one of three paths.
 * The continue, flow, weapon and ending captures go straight to MenuShots. A first run opens a
 * window that builds the pack itself. Otherwise a StageSession is run by GameHost, with a
 * ShotRequest when a replay produced one. Options are consumed by deleting each recognised flag
 * and its values from a working list, so whatever is left first is read as the pack folder. The
 * replay methods read comma-separated capture rows whose first column names the row kind, step a
 * session or a fresh StageRun with the recorded pads, and force recorded random states, scores and
 * object rows in as they go so the port tracks the capture.
 */
using Synolor.Assets.Pack;
using Synolor.Convert;
using Synolor.Core.Enemies;
using Synolor.Core.Flow;
using Synolor.Core.Objects;
using Synolor.Core.Player;
using Synolor.Core.Stage;
using Synolor.Game.Diag;

namespace Synolor.Game;

/// <summary>
/// Desktop host entry: reads the command line, finds or builds the asset pack, and runs either
/// the game window or one of the headless render gates that save a reproduced frame.
/// </summary>
internal class Program
{
    /// <summary>
    /// Run only ever returns 0 or 1: 0 after the game or a capture has run, 1 after a refused
    /// option, an unusable pack or a missing pack.
    /// </summary>
    private static int Main(string[] args) => Run(args);

    /// <summary>Parses the launch options and runs the matching mode; returns the process exit code.</summary>
    private static int Run(string[] args)
    {
        // The awareness level that was reached is printed only when it is something other than
        // "per-monitor", so an ordinary launch prints nothing here.
        string displayScaling = DpiAwareness.Enable();
        if (displayScaling != "per-monitor")
            Console.WriteLine($"display scaling awareness: {displayScaling}");
        // Parsing works on a mutable copy. Each recognised flag and its values are removed from
        // it, so after all options are handled, argv[0] (if any) is passed to ResolvePack as the
        // pack folder. The checks run in a fixed order, which matters for the flags that swallow
        // every argument after them.
        List<string> argv = args.ToList();
        // List.Remove drops only the first occurrence and returns whether it found one, and that
        // result is the flag's value.
        bool mute = argv.Remove("--mute");
        bool dev = argv.Remove("--dev");
        // The first-run bootstrap rebuilds the pack from the user's own copy of the ROM.
        string? rom = null;
        int romAt = argv.IndexOf("--rom");
        // The flag and its value are removed together only when a value follows it. A bare
        // trailing --rom stays in the list and leaves rom null.
        if (romAt >= 0 && romAt + 1 < argv.Count)
        {
            rom = argv[romAt + 1];
            argv.RemoveRange(romAt, 2);
        }
        int bootAt = argv.IndexOf("--spc-boot");
        if (bootAt >= 0 && bootAt + 1 < argv.Count)
        {
            // The boot file path is handed on through the process environment, so anything in this
            // process that reads SYNOLOR_SPC_BOOT later sees the value given here.
            Environment.SetEnvironmentVariable("SYNOLOR_SPC_BOOT", argv[bootAt + 1]);
            argv.RemoveRange(bootAt, 2);
        }
        (int Width, int Height)? nativeSize = null;
        int nativeAt = argv.IndexOf("--native");
        if (nativeAt >= 0 && nativeAt + 1 < argv.Count)
        {
            // "320x240" splits into "320" and "240" and is accepted. "320x240x2" has three parts,
            // "x240" has an empty width and "0x240" has a zero width, so all three end the launch
            // with exit code 1.
            string[] wh = argv[nativeAt + 1].Split('x');
            if (wh.Length != 2 || !int.TryParse(wh[0], out int width) || !int.TryParse(wh[1], out int height) || width < 1 || height < 1)
            {
                Console.Error.WriteLine("--native needs <width>x<height>, for example 320x240");
                return 1;
            }
            nativeSize = (width, height);
            argv.RemoveRange(nativeAt, 2);
        }
        List<string>? shotWeapon = null;
        int shotWeaponAt = argv.IndexOf("--shot-weapon");
        if (shotWeaponAt >= 0)
        {
            // --shot-weapon takes every argument after it rather than a fixed count: that tail
            // becomes its list and argv keeps only what came before. Any flag written after it is
            // therefore read as one of its arguments, which is why the list-taking flags have to
            // come last on the command line.
            shotWeapon = argv.Skip(shotWeaponAt + 1).ToList();
            argv = argv.Take(shotWeaponAt).ToList();
            // Only the stage, the clock and the output path are required. Anything from index 3 on
            // is passed to MenuShots.Weapon as pads.
            if (shotWeapon.Count < 3)
            {
                Console.Error.WriteLine("--shot-weapon needs <stage> <clock> <out.png> [pads...]");
                return 1;
            }
        }
        List<string>? shotFlow = null;
        int shotFlowAt = argv.IndexOf("--shot-flow");
        if (shotFlowAt >= 0)
        {
            // Like --shot-weapon, --shot-flow swallows the rest of the command line, so a later
            // flag becomes an extra argument here and is ignored.
            shotFlow = argv.Skip(shotFlowAt + 1).ToList();
            argv = argv.Take(shotFlowAt).ToList();
            if (shotFlow.Count < 3)
            {
                Console.Error.WriteLine("--shot-flow needs <flow.csv> <frame> <out.png>");
                return 1;
            }
        }
        List<string>? shotContinue = null;
        int shotContinueAt = argv.IndexOf("--shot-continue");
        if (shotContinueAt >= 0)
        {
            shotContinue = argv.Skip(shotContinueAt + 1).ToList();
            argv = argv.Take(shotContinueAt).ToList();
            // Five values are required. The score and hi score are later parsed as hexadecimal,
            // and the output path is the fifth.
            if (shotContinue.Count < 5)
            {
                Console.Error.WriteLine("--shot-continue needs <flow.csv> <frame> <score> <hi score> <out.png>");
                return 1;
            }
        }
        List<string>? shotShip = null;
        int shotShipAt = argv.IndexOf("--shot-ship");
        if (shotShipAt >= 0)
        {
            // The list may also hold the words "nosprites" and "port" and a lag number, which are
            // picked out of it further down.
            shotShip = argv.Skip(shotShipAt + 1).ToList();
            argv = argv.Take(shotShipAt).ToList();
            if (shotShip.Count < 3)
            {
                Console.Error.WriteLine("--shot-ship needs <log-ship csv> <frame> <out.png>");
                return 1;
            }
        }
        // Start on any stage, not only stage 1.
        string startStage = "stage1";
        int stageAt = argv.IndexOf("--stage");
        if (stageAt >= 0 && stageAt + 1 < argv.Count)
        {
            // A value that is not a number, or that lies outside 1 to 6, ends the launch. A
            // --stage with nothing after it is left in argv, and the start stays "stage1".
            if (!int.TryParse(argv[stageAt + 1], out int stageNumber) || stageNumber < 1 || stageNumber > 6)
            {
                Console.Error.WriteLine("--stage needs a stage number from 1 to 6");
                return 1;
            }
            startStage = "stage" + stageNumber;
            argv.RemoveRange(stageAt, 2);
        }
        // --ending [0-3]: open the ending sequence at that level, 1 when none is given.
        int endingAt = argv.IndexOf("--ending");
        int? endingLevel = null;
        if (endingAt >= 0)
        {
            // "--ending 2" gives level 2. "--ending 7", "--ending x" and a bare "--ending" at the
            // end all give level 1.
            endingLevel = endingAt + 1 < argv.Count && int.TryParse(argv[endingAt + 1], out int level) && level >= 0 && level <= 3 ? level : 1;
            // The following token is removed whenever it parses as an integer, even when it is out
            // of range. So "--ending 7" consumes the 7 instead of leaving it behind to be read as
            // the pack folder.
            if (endingAt + 1 < argv.Count && int.TryParse(argv[endingAt + 1], out _))
            {
                argv.RemoveAt(endingAt + 1);
            }
            argv.RemoveAt(endingAt);
        }
        int levelAt = argv.IndexOf("--level");
        int? practiceLevel = null;
        if (levelAt >= 0)
        {
            // Unlike --stage, a --level with no value after it is an error here, not something
            // ignored.
            if (levelAt + 1 >= argv.Count || !int.TryParse(argv[levelAt + 1], out int practice) || practice < 0 || practice > 3)
            {
                Console.Error.WriteLine("--level needs 0 (easy), 1 (normal), 2 (hard) or 3 (beyond hard)");
                return 1;
            }
            practiceLevel = practice;
            argv.RemoveRange(levelAt, 2);
        }
        GameMode? mode = null;
        int modeAt = argv.IndexOf("--mode");
        if (modeAt >= 0)
        {
            // Matching ignores case, so "Classic" and "classic" both parse; a number names no mode.
            if (modeAt + 1 >= argv.Count || !Enum.TryParse(argv[modeAt + 1], true, out GameMode parsedMode)
                || int.TryParse(argv[modeAt + 1], out _))
            {
                Console.Error.WriteLine("--mode needs classic or new");
                return 1;
            }
            mode = parsedMode;
            argv.RemoveRange(modeAt, 2);
        }
        // --shot-ending: steps the ending sequence and saves one capture.
        List<string>? shotEnding = null;
        int shotEndingAt = argv.IndexOf("--shot-ending");
        if (shotEndingAt >= 0)
        {
            // --shot-ending takes exactly two values rather than the whole tail, so other options
            // may follow it. The flag and both values, three entries, are removed.
            shotEnding = argv.Skip(shotEndingAt + 1).Take(2).ToList();
            if (shotEnding.Count < 2)
            {
                Console.Error.WriteLine("--shot-ending needs <steps> <out.png>");
                return 1;
            }
            argv.RemoveRange(shotEndingAt, 3);
        }
        // --boss carries no value of its own.
        bool toBoss = argv.Remove("--boss");
        int skipSteps = 0;
        int skipAt = argv.IndexOf("--skip");
        // A --skip whose value is missing, not a number, or zero or less is left in argv, and
        // skipSteps stays 0.
        if (skipAt >= 0 && skipAt + 1 < argv.Count && int.TryParse(argv[skipAt + 1], out int skipFrames) && skipFrames > 0)
        {
            skipSteps = skipFrames;
            argv.RemoveRange(skipAt, 2);
        }
        // startStage still holds "stage1" here either by default or after "--stage 1", and in both
        // cases --boss moves the start to stage 2. Any other --stage value is kept.
        if (toBoss && startStage == "stage1")
        {
            startStage = "stage2";
        }
        int? lives = null;
        bool holdLives = false;
        int livesAt = argv.IndexOf("--lives");
        if (livesAt >= 0 && livesAt + 1 < argv.Count)
        {
            string value = argv[livesAt + 1];
            // "inf" and "infinite" set holdLives and leave lives null, while a number from 1 to 99
            // sets lives, so at most one of the two is set.
            if (value is "inf" or "infinite")
            {
                holdLives = true;
            }
            else if (int.TryParse(value, out int n) && n >= 1 && n <= 99)
            {
                lives = n;
            }
            else
            {
                Console.Error.WriteLine("--lives needs a number from 1 to 99, or inf");
                return 1;
            }
            argv.RemoveRange(livesAt, 2);
        }
        const string usage = "No pack found. Usage: Synolor.Game [pack folder] [--rom <Synolor (USA).sfc>]";
        // --shot-stage2 to --shot-stage6: replay a capture folder of that stage and save the frame.
        List<string>? stage2Shot = null;
        int stage2ShotAt = argv.IndexOf("--shot-stage2");
        if (stage2ShotAt >= 0)
        {
            // Each stage capture also forces startStage, overriding --stage and the stage 2 that
            // --boss chooses. MakeSession and the --shot path both read startStage afterwards.
            stage2Shot = argv.Skip(stage2ShotAt + 1).ToList();
            argv = argv.Take(stage2ShotAt).ToList();
            if (stage2Shot.Count < 3)
            {
                Console.Error.WriteLine("--shot-stage2 needs <capture folder> <frame> <out.png>");
                return 1;
            }
            startStage = "stage2";
        }
        List<string>? stage3Shot = null;
        int stage3ShotAt = argv.IndexOf("--shot-stage3");
        if (stage3ShotAt >= 0)
        {
            stage3Shot = argv.Skip(stage3ShotAt + 1).ToList();
            argv = argv.Take(stage3ShotAt).ToList();
            if (stage3Shot.Count < 3)
            {
                Console.Error.WriteLine("--shot-stage3 needs <capture folder> <frame> <out.png>");
                return 1;
            }
            startStage = "stage3";
        }
        List<string>? stage4Shot = null;
        int stage4ShotAt = argv.IndexOf("--shot-stage4");
        if (stage4ShotAt >= 0)
        {
            stage4Shot = argv.Skip(stage4ShotAt + 1).ToList();
            argv = argv.Take(stage4ShotAt).ToList();
            if (stage4Shot.Count < 3)
            {
                Console.Error.WriteLine("--shot-stage4 needs <capture folder> <frame> <out.png>");
                return 1;
            }
            startStage = "stage4";
        }
        List<string>? stage5Shot = null;
        int stage5ShotAt = argv.IndexOf("--shot-stage5");
        if (stage5ShotAt >= 0)
        {
            stage5Shot = argv.Skip(stage5ShotAt + 1).ToList();
            argv = argv.Take(stage5ShotAt).ToList();
            if (stage5Shot.Count < 3)
            {
                Console.Error.WriteLine("--shot-stage5 needs <capture folder> <frame> <out.png>");
                return 1;
            }
            startStage = "stage5";
        }
        List<string>? stage6Shot = null;
        int stage6ShotAt = argv.IndexOf("--shot-stage6");
        if (stage6ShotAt >= 0)
        {
            stage6Shot = argv.Skip(stage6ShotAt + 1).ToList();
            argv = argv.Take(stage6ShotAt).ToList();
            if (stage6Shot.Count < 3)
            {
                Console.Error.WriteLine("--shot-stage6 needs <capture folder> <frame> <out.png>");
                return 1;
            }
            startStage = "stage6";
        }
        // --play: steps the game from boot with fixed input and saves the frame.
        List<string>? play = null;
        int playAt = argv.IndexOf("--play");
        if (playAt >= 0)
        {
            // The first value is the step count and the second is the output path. Both are read
            // only after the session has been built.
            play = argv.Skip(playAt + 1).ToList();
            argv = argv.Take(playAt).ToList();
            if (play.Count < 2)
            {
                Console.Error.WriteLine("--play needs <steps> <out.png>");
                return 1;
            }
        }
        // --shot: a frame built from log-scroll's scroll registers at <frame>, saved as an image.
        ShotRequest? shot = null;
        int shotAt = argv.IndexOf("--shot");
        if (shotAt >= 0)
        {
            List<string> rest = argv.Skip(shotAt + 1).ToList();
            argv = argv.Take(shotAt).ToList();
            if (rest.Count < 3)
            {
                Console.Error.WriteLine("--shot needs <log-scroll csv> <frame> <out.png> [lag]");
                return 1;
            }
            // The CSV is read and the frame and lag are parsed right away, before any pack is
            // resolved. Without a fourth value the lag is 2.
            shot = ReplayShot(rest[0], int.Parse(rest[1]), rest[2], rest.Count > 3 ? int.Parse(rest[3]) : 2);
        }

        // Only a launch without any render gate may open the first-run window.
        bool anyShot = stage2Shot is not null || stage3Shot is not null || stage4Shot is not null
                       || stage5Shot is not null || stage6Shot is not null || play is not null;
        // anyShot also feeds MakeSession's start flag. noShot additionally excludes the options
        // handled by MenuShots and the log-driven shots, and only when noShot holds may
        // ResolvePack return a first-run window instead of a folder.
        bool noShot = !anyShot && shot is null && shotShip is null && shotEnding is null && shotContinue is null
                      && shotFlow is null && shotWeapon is null;
        string? packDir = null;
        FirstRunSetup? firstRun = null;
        // ResolvePack may build a pack from a ROM or prompt on the console before returning.
        // Pack.Load then rejects a folder whose manifest does not fit, so both kinds of failure
        // land in the catch clauses below.
        try
        {
            (packDir, firstRun) = ResolvePack(argv.Count > 0 ? argv[0] : null, rom, noShot);
            // The manifest is read here, so a folder that is not a pack of this version is reported plainly.
            if (packDir is not null) Pack.Load(packDir);
        }
        catch (PackSetupException bad)
        {
            // A ROM or pack that cannot be used says so plainly.
            Console.Error.WriteLine(bad.Message);
            return 1;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or InvalidDataException)
        {
            // A pack that cannot be read or written is reported plainly rather than as a stack dump.
            Console.Error.WriteLine($"The asset pack could not be read or set up: {e.Message}");
            return 1;
        }
        if (shotEnding is not null && packDir is not null)
        {
            // The ending capture is handled before the first-run check. With no resolved pack it
            // skips this block and reaches the manifest check, which prints the usage.
            var endingPack = Pack.Load(packDir);
            // A pack built from a ROM has no ending: its converter lists it as skipped.
            if (endingPack.Ending() is null)
            {
                Console.Error.WriteLine("--shot-ending: the pack has no ending (screens/ending/ending.json)");
                return 1;
            }
            // Without --ending the level is 1. The step count is parsed as a decimal integer.
            MenuShots.EndingSteps(endingPack, endingLevel.GetValueOrDefault(1), int.Parse(shotEnding[0]), shotEnding[1]);
            return 0;
        }
        // A first run opens the window, which builds the pack before the game starts.
        if (firstRun is not null)
        {
            // No usable pack exists yet on this path, so the session is passed as a factory over
            // the default user pack folder rather than built here. MakeSession captures every
            // option parsed above.
            using var window = new GameHost(firstRun, () => MakeSession(PackSetup.DefaultUserPackDir), mute) { ModeOverride = mode, Dev = dev };
            window.Run();
            return 0;
        }
        // Control reaches here with no folder when the player declined the prompt, when input was
        // redirected, or when an outdated pack lay outside the user pack folder.
        if (packDir is null || !File.Exists(Path.Combine(packDir, "manifest.json")))
        {
            Console.Error.WriteLine(usage);
            return 1;
        }
        if (shotContinue is not null)
        {
            // The score and hi score are hexadecimal, so "1A0" means 416.
            MenuShots.Continue(Pack.Load(packDir), shotContinue[0], int.Parse(shotContinue[1]), System.Convert.ToUInt32(shotContinue[2], 16), System.Convert.ToUInt32(shotContinue[3], 16), shotContinue[4]);
            return 0;
        }
        if (shotFlow is not null)
        {
            MenuShots.Flow(Pack.Load(packDir), shotFlow[0], int.Parse(shotFlow[1]), shotFlow[2]);
            return 0;
        }
        if (shotWeapon is not null)
        {
            // The stage number on the command line counts from 1 and is passed counting from 0, so
            // stage 1 becomes 0. The clock is hexadecimal, and every argument after the output
            // path is passed on.
            MenuShots.Weapon(Pack.Load(packDir), int.Parse(shotWeapon[0]) - 1, System.Convert.ToUInt16(shotWeapon[1], 16),
                shotWeapon[2], shotWeapon.Skip(3));
            return 0;
        }
        // The session is built only after the stage captures have set startStage, so it starts on
        // the captured stage.
        StageSession session = MakeSession(packDir);
        // --shot and --shot-ship draw with the renderer of the session's run, which a power-on
        // session has not built yet: start its stage.
        if ((shot is not null || shotShip is not null) && !session.HasRun)
        {
            // The position of startStage in StageSession.StageNames picks the stage to start. For
            // example, "stage3" gives the index of that name in the array.
            session.Flow.StartAtPlay(Array.IndexOf(StageSession.StageNames, startStage));
        }
        // Each stage capture starts at its own first segment file.
        if (stage2Shot is not null)
        {
            // The last argument is the number of the capture's first segment file. ReplayStageShot
            // reads stage-6.csv onward for stage 2, and stage-16.csv, stage-23.csv, stage-33.csv
            // and stage-39.csv onward for stages 3 to 6.
            shot = ReplayStageShot(session, stage2Shot[0], int.Parse(stage2Shot[1]), stage2Shot[2],
                stage2Shot.Contains("nosprites"), "stage2", 6);
        }
        if (stage3Shot is not null)
        {
            shot = ReplayStageShot(session, stage3Shot[0], int.Parse(stage3Shot[1]), stage3Shot[2],
                stage3Shot.Contains("nosprites"), "stage3", 16);
        }
        if (stage4Shot is not null)
        {
            shot = ReplayStageShot(session, stage4Shot[0], int.Parse(stage4Shot[1]), stage4Shot[2],
                stage4Shot.Contains("nosprites"), "stage4", 23);
        }
        if (stage5Shot is not null)
        {
            shot = ReplayStageShot(session, stage5Shot[0], int.Parse(stage5Shot[1]), stage5Shot[2],
                stage5Shot.Contains("nosprites"), "stage5", 33);
        }
        if (stage6Shot is not null)
        {
            shot = ReplayStageShot(session, stage6Shot[0], int.Parse(stage6Shot[1]), stage6Shot[2],
                stage6Shot.Contains("nosprites"), "stage6", 39);
        }
        if (play is not null)
        {
            // A null result means the given steps never reached play, and the launch then ends
            // with exit code 1.
            shot = ReplayPlay(session, int.Parse(play[0]), play[1]);
            if (shot is null)
            {
                return 1;
            }
        }
        // --shot-ship: log-ship's pads driven through a fresh stage run; a trailing number is the lag.
        if (shotShip is not null)
        {
            // The first integer found anywhere after the output path is the lag, and without one
            // the lag is 3. For example, "log.csv 500 out.png port 5" replays up to frame 495 in
            // port mode.
            shot = ReplayShip(session, shotShip[0], int.Parse(shotShip[1]), shotShip[2],
                shotShip.Contains("nosprites"), shotShip.Contains("port"),
                shotShip.Skip(3).Where(a => int.TryParse(a, out _)).Select(int.Parse).DefaultIfEmpty(3).First());
        }
        if (shot is not null && nativeSize.HasValue)
        {
            // --native changes only a capture's size, and a plain game launch does not read it.
            shot = shot with { NativeSize = nativeSize };
        }

        // The same host runs both the interactive game and any capture prepared above. For a plain
        // launch shot stays null.
        using var game = new GameHost(session, shot, mute, null) { ModeOverride = mode, Dev = dev };
        game.Run();
        return 0;

        // The boss flag is passed only when no stage 2, 4 or 6 capture was asked for. The flag
        // after holdLives is true only for a launch with no --stage, --boss, --skip, stage or play
        // capture and no --ending.
        StageSession MakeSession(string dir)
        {
            var made = new StageSession(Pack.Load(dir), startStage,
                toBoss && stage2Shot is null && stage4Shot is null && stage6Shot is null, lives, holdLives,
                stageAt < 0 && !toBoss && skipSteps == 0 && !anyShot && !endingLevel.HasValue, skipSteps);
            if (practiceLevel is int practiceValue)
            {
                made.Flow.SetPracticeLevel(practiceValue);
                // The session is restarted after the practice level is set only when --stage,
                // --boss or --skip was given.
                if (stageAt >= 0 || toBoss || skipSteps > 0)
                {
                    made.Restart();
                }
            }
            if (endingLevel is int ending)
            {
                // Options.Level is capped at 2 while Difficulty keeps the requested value, so
                // --ending 3 gives level 2 and difficulty 3. StartAtEnding runs between the two
                // assignments.
                made.Flow.Options.Level = Math.Min(ending, 2);
                made.Flow.StartAtEnding();
                made.Flow.Difficulty = ending;
            }
            return made;
        }
    }

    /// <summary>
    /// Looks for assets/base/manifest.json beside the executable and in every folder above it.
    /// </summary>
    internal static string? FindPack()
    {
        // The walk goes from the executable's folder up to the file-system root, so an output
        // folder nested deep in a source tree still finds assets/base. The nearest folder that has
        // one wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "assets", "base");
            if (File.Exists(Path.Combine(candidate, "manifest.json")))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Steps a session from boot, holding 0x8000 and tapping 0x1000 on alternate steps outside play,
    /// logs each flow mode change, and returns the final frame, or null when the steps never reach play.
    /// </summary>
    internal static ShotRequest? ReplayPlay(StageSession session, int steps, string output)
    {
        // One note is kept for the first step and one for each later step that changes the flow
        // mode, and they are printed together at the end.
        var changes = new List<string>();
        for (int step = 0; step < steps; step++)
        {
            (FlowMode Mode, int Sub) before = (session.Flow.Mode, session.Flow.Sub);
            // 0x8000 is held on every step. 0x1000 is added on even steps only while the flow is
            // outside play, so step 0 sends 0x9000, step 1 sends 0x8000, and once play begins
            // every step sends 0x8000.
            session.Step((Pad)(ushort)(0x8000 | (!session.Flow.InPlay && step % 2 == 0 ? 0x1000 : 0)));
            (FlowMode Mode, int Sub) after = (session.Flow.Mode, session.Flow.Sub);
            // A change of Sub alone is not logged. The Sub value shown is the one in force when
            // the mode changed.
            if (after.Mode != before.Mode || step == 0)
            {
                changes.Add($"step {step + 1}: {after.Mode} {after.Sub}");
            }
        }
        // Too few steps to reach play leave no run to draw.
        if (session.Run is not { } run)
        {
            Console.Error.WriteLine($"--play: after {steps} steps the game is in {session.Flow.Mode} {session.Flow.Sub}, not in play");
            return null;
        }
        // The score is printed in hexadecimal. The enemy counts are the occupied slots of each
        // pool.
        Console.WriteLine($"{string.Join("; ", changes)}; phase {run.Scroll.Phase} BG1 {run.Scroll.Bg1.Travelled}; lives {run.Ship.Lives}, score {run.Score.Value:X}, continues {session.Progress.Continues}, enemies A {run.Enemies.PoolA.Slots.Count(r => !r.IsFree)} B {run.Enemies.PoolB.Slots.Count(r => !r.IsFree)}");
        return new ShotRequest(session.View(), output, null);
    }

    /// <summary>
    /// Replays a stage capture folder: starts the stage from the capture's carried state, steps its
    /// pads with the captured RNG, score and object rows forced in, prints diagnostics, and returns
    /// the frame before <paramref name="frame"/>.
    /// </summary>
    internal static ShotRequest ReplayStageShot(StageSession session, string folder, int frame, string output, bool noSprites,
        string stage = "stage2", int firstSegment = 6)
    {
        Console.WriteLine("shot: reading the capture");
        // Segment files are taken from firstSegment upward until the first one that is missing.
        // Stage 3 reads at most 8 files (16 to 23), stage 4 at most 9 (23 to 31), and the other
        // stages up to 100.
        List<string> files = Enumerable.Range(firstSegment, stage == "stage3" ? 8 : stage == "stage4" ? 9 : 100)
            .Select(k => Path.Combine(folder, $"stage-{k}.csv")).TakeWhile(File.Exists).ToList();
        if (stage == "stage5")
        {
            // Stage 5 also needs the last segment of a stage 4 capture. Among the sibling folders
            // named stage4-* that hold stage-32.csv, the one that sorts last by name is read
            // first. Stage 6 does the same with a stage5-* folder and stage-38.csv.
            files.Insert(0, Path.Combine(Directory.GetDirectories(Path.GetDirectoryName(Path.GetFullPath(folder))!, "stage4-*")
                .Where(d => File.Exists(Path.Combine(d, "stage-32.csv"))).OrderBy(d => d).Last(), "stage-32.csv"));
        }
        if (stage == "stage6")
        {
            files.Insert(0, Path.Combine(Directory.GetDirectories(Path.GetDirectoryName(Path.GetFullPath(folder))!, "stage5-*")
                .Where(d => File.Exists(Path.Combine(d, "stage-38.csv"))).OrderBy(d => d).Last(), "stage-38.csv"));
        }
        List<string[]> rows = files.SelectMany(File.ReadLines).Select(l => l.Split(',')).ToList();
        // Each step pairs an "l" row with the "e" row of the same frame, the random states from
        // the "k" row just before it, and the object column of the latest "o" row after it.
        var steps = new List<(string[] Line, string[]? Extra, (ushort, ushort)? Rng, string? Objects)>();
        (ushort, ushort)? rng = null;
        foreach (string[] row in rows)
        {
            if (row[0] == "k")
            {
                // The two random states are kept only until the next "l" row takes them. A step
                // with no "k" row before it gets null, and the hooks then leave the RNG alone.
                rng = (System.Convert.ToUInt16(row[2], 16), System.Convert.ToUInt16(row[3], 16));
            }
            else if (row[0] == "l")
            {
                steps.Add((row, null, rng, null));
                rng = null;
            }
            else
            {
                // An "e" row is attached only when its frame column matches the latest step's
                // frame. Any other "e" row is dropped, because it matches neither branch below.
                if (row[0] == "e" && steps.Count > 0 && steps[^1].Line[1] == row[1])
                {
                    var last = steps[^1];
                    last.Extra = row;
                    steps[^1] = last;
                    continue;
                }
                // An "o" row belongs to the latest step, and a second one for the same step
                // replaces the first.
                if (row[0] == "o" && steps.Count > 0)
                {
                    var last = steps[^1];
                    last.Objects = row[2];
                    steps[^1] = last;
                }
            }
        }
        Console.WriteLine($"parsed {rows.Count} rows, {steps.Count} steps");
        // The search for the start begins at the first step whose column 2 is 5.
        int boot = steps.FindIndex(s => Hex(s.Line, 2) == 5);
        bool lava = stage == "stage5";
        // Outside stage 5 the start is the first step from there on that has an extra row whose
        // column 18 is zero and whose column 16 is also zero. That step only supplies the carried
        // state, and stepping begins one row later. In stage 5 start is -1, so step 0 both
        // supplies the state and is the first step replayed.
        int start = lava ? -1 : steps.FindIndex(boot, s => s.Extra != null && Hex(s.Extra, 18) == 0 && Hex(s.Line, 16) == 0);
        string[] first = steps[Math.Max(start, 0)].Line;
        byte[] stateA = System.Convert.FromHexString(first[23]);
        byte[] stateB = System.Convert.FromHexString(first[24]);
        byte[] slots = System.Convert.FromHexString(first[25]);
        // Each of the five weapon words is little-endian and keeps only its low seven bits, so
        // bytes 0x85 0x01 give 0x0185 & 0x7F = 0x05. Bit 0x80 of the low byte is read later as the
        // lost flag.
        IReadOnlyList<ushort> weapons = [.. Enumerable.Range(0, 5).Select(k => (ushort)((slots[2 * k] | slots[2 * k + 1] << 8) & 0x7F))];
        // In stage 5 the entry clock is one less than the capture's.
        ushort clock = (ushort)(Hex(first, 6) - (lava ? 1 : 0));
        // Outside stage 5 the random word comes from the step before the start, so start must be
        // at least 1.
        ushort random = (ushort)Hex(steps[lava ? 0 : start - 1].Line, 28);
        // Columns 9, 10 and 11 of the start row hold two pads and the auto-fire counter, all in
        // hexadecimal.
        ushort padA = (ushort)Hex(first, 9);
        ushort padB = (ushort)Hex(first, 10);
        ushort autoFireCounter = (ushort)Hex(first, 11);
        string[]? startExtra = steps[Math.Max(start, 0)].Extra;
        // The carry also takes column 7 of the start's extra row (0 without one), a little-endian
        // word from bytes 22 and 23 of state A, bytes 16 and 17 of state A, and a word from bytes
        // 0 and 1 of state B.
        var carry = new StageCarry(weapons, clock, random, (Pad)padA, (Pad)padB, autoFireCounter, startExtra != null ? Hex(startExtra, 7) : 0,
            (ushort)(stateA[22] | stateA[23] << 8), stateA[16], stateA[17], (ushort)(stateB[0] | stateB[1] << 8));
        session.StartStage(stage, carry);
        StageRun run = session.Run;
        // current is the index of the step being replayed. The RNG hooks and PinScroll read it, so
        // it is set before each Step call.
        int current = 0;
        // When SYNOLOR_OAM_SWEEP is "1", only the last "b" row of each frame is kept, keyed by its
        // frame number.
        Dictionary<int, string[]>? oamRows = Environment.GetEnvironmentVariable("SYNOLOR_OAM_SWEEP") == "1"
            ? rows.Where(r => r[0] == "b").GroupBy(r => int.Parse(r[1])).ToDictionary(g => g.Key, g => g.Last())
            : null;
        OamSweep? sweep = oamRows == null ? null : new OamSweep(OamSweep.DefaultShift(stage));
        // When the run invokes these hooks, they overwrite the RNG state with the step's first
        // captured value after the enemies and with the second before the player objects, keeping
        // the port's random draws in line with the capture.
        run.AfterEnemies = () =>
        {
            if (steps[current].Rng is { } hook)
                run.Rng.State = hook.Item1;
        };
        run.BeforePlayerObjects = () =>
        {
            if (steps[current].Rng is { } hook)
                run.Rng.State = hook.Item2;
        };
        // Steps are replayed up to the last row whose frame is at most frame - 1. For frame 1200,
        // rows up to frame 1199 are stepped, and the view saved is that step's result.
        for (int i = start + 1; i < steps.Count && int.Parse(steps[i].Line[1]) <= frame - 1; i++)
        {
            current = i;
            // Lives are reset to 3 before every step, so the replay's lives count never runs down.
            run.Ship.Lives = 3;
            // PinScroll does something only outside stages 2, 4, 5 and 6. There it loads the
            // captured horizontal scroll both before and after the step, so the scroll the step
            // computes is replaced by the capture's.
            PinScroll();
            session.Step((Pad)(ushort)Hex(steps[i].Line, 7));
            PinScroll();
            // With SYNOLOR_S6POS set to "1", positions are printed for frames whose remainder
            // after dividing by 300 is 0 or 1, for example frames 600 and 601.
            if (Environment.GetEnvironmentVariable("SYNOLOR_S6POS") == "1" && int.Parse(steps[i].Line[1]) % 300 < 2)
            {
                Console.WriteLine($"pos {steps[i].Line[1]}: BG1 {run.Scroll.Bg1.Position} stage {run.Scroll.Bg1.StagePosition} BG2 {run.Scroll.Bg2.Position} stage {run.Scroll.Bg2.StagePosition} phase {run.Scroll.BasePhase} 0602 {run.HScroll.Quarter} 0604 {run.Types6?.Height0604} 1E22 {run.Six?.Camera.Bg1V} 1E26 {run.Six?.Camera.Bg2V} req {run.Script.PaletteRequest:X} bg2fetch {run.Scroll.Bg2Fetched:X} base {run.BaseBg2?.Fetched:X} bg1fetch {run.Scroll.Bg1Fetched:X}");
            }
            if (stage is "stage3" or "stage4" or "stage5" or "stage6")
            {
                string? objects = steps[i].Objects;
                if (objects != null)
                {
                    // The object column holds space-separated "row:hex" pairs. For example,
                    // "3:0A01" fills object row 3 from the bytes 0A 01.
                    Dictionary<int, string> taken = objects.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Split(':')).ToDictionary(p => int.Parse(p[0]), p => p[1]);
                    // Every listed slot is either filled from the capture or emptied with Kind 0,
                    // so objects the port spawned that the capture lacks are removed. Player slots
                    // 0 to 27 map to rows 1 to 28.
                    for (int slot = 0; slot < 28; slot++)
                    {
                        Restore(run.Objects.Slots[slot], slot + 1);
                    }
                    foreach (ObjectPool pool in new[] { run.Enemies.PoolA, run.Enemies.PoolB })
                    {
                        for (int slotIndex = 0; slotIndex < pool.Count; slotIndex++)
                        {
                            // An enemy slot's row comes from its address: (address - 0x1000) / 24,
                            // so a slot at 0x1030 is row 2.
                            Restore(pool.Slots[slotIndex], (pool.AddressOf(slotIndex) - 0x1000) / 24);
                        }
                    }
                    // A weapon flagged lost in column 25 is made lost in the port as well. A
                    // weapon the port has lost is never restored here.
                    byte[] lost = System.Convert.FromHexString(steps[i].Line[25]);
                    for (int weapon = 0; weapon < 5; weapon++)
                    {
                        if ((lost[2 * weapon] & 0x80) != 0 && !run.Weapons.Slots.IsLost(weapon))
                        {
                            run.Weapons.Slots.Lose(weapon);
                        }
                    }

                    void Restore(ObjectRecord record, int objectRow)
                    {
                        if (taken.TryGetValue(objectRow, out string? bytes))
                        {
                            record.FromBytes(System.Convert.FromHexString(bytes));
                            return;
                        }
                        record.Kind = 0;
                    }
                }
            }
            string[]? extra = steps[i].Extra;
            if (extra != null)
            {
                byte[] score = System.Convert.FromHexString(extra[2]);
                // The score fields are three-byte little-endian values, so bytes 00 10 02 give
                // 0x021000. Bytes 4 to 6 of the same blob hold the next-extend value, and byte 3
                // is not read.
                run.Score.Value = score[0] | (uint)score[1] << 8 | (uint)score[2] << 16;
                run.Score.NextExtend = score[4] | (uint)score[5] << 8 | (uint)score[6] << 16;
                byte[] hiScore = System.Convert.FromHexString(extra[3]);
                run.Score.HiScore = hiScore[0] | (uint)hiScore[1] << 8 | (uint)hiScore[2] << 16;
                if (stage is "stage3" or "stage4" or "stage5" or "stage6")
                {
                    run.EnemyTileFrame = Hex(extra, 7);
                }
            }
            // Comparison uses the step Shift rows back: it runs only when that step's column 2
            // counts for the sweep and a "b" row exists for that step's frame. The port's current
            // sprites are compared with that capture.
            if (sweep != null && i >= sweep.Shift && sweep.Counts(Hex(steps[i - sweep.Shift].Line, 2))
                && oamRows!.TryGetValue(int.Parse(steps[i - sweep.Shift].Line[1]), out var capturedOam))
            {
                // Pool A kinds are offset by 0x100 so the same low byte stays distinct between the
                // pools: kind 0x23 is 0x123 in pool A and 0x23 in pool B.
                sweep.Compare(int.Parse(steps[i].Line[1]), OamSweep.Capture(capturedOam), OamSweep.Port(session.View().Sprites),
                    [.. run.Enemies.PoolA.Slots.Where(r => !r.IsFree).Select(r => (r.Kind & 0xFF) + 0x100)
                        .Concat(run.Enemies.PoolB.Slots.Where(r => !r.IsFree).Select(r => r.Kind & 0xFF)).Distinct()],
                    () => "pool A " + string.Join(" ", run.Enemies.PoolA.Slots.Where(r => !r.IsFree).Select(r => $"{r.Kind & 0xFF:X2}@{r.X >> 8},{r.Y >> 8}"))
                        + "; B " + string.Join(" ", run.Enemies.PoolB.Slots.Where(r => !r.IsFree).Select(r => $"{r.Kind & 0xFF:X2}@{r.X >> 8},{r.Y >> 8}/{r.A:X}")));
            }
        }
        sweep?.Report();
        // SYNOLOR_S6LAG applies only to stage 6 and only when it parses as an integer.
        StageFrameView view = stage == "stage6" && int.TryParse(Environment.GetEnvironmentVariable("SYNOLOR_S6LAG"), out int lag)
            ? session.ViewSteps(lag)
            : session.View();
        // Water details are printed only when the view has a side picture with water.
        WaterPicture? water = view.Side?.Water;
        if (water != null)
        {
            Console.WriteLine($"water line {water.WaterLine}, camera {water.Bg1V} / BG1 v {view.Side!.Bg1VScroll} BG2 v {view.Side.Bg2VScroll} h {view.Side.Bg2HScroll}, BG1 h {view.Side.Bg1HScroll}, ripple {(water.Ripple == null ? "-" : string.Join(" ", water.Ripple.Take(4)))}, BG1 lines {water.Bg1FirstLine}-{water.Bg1EndLine}, wave {water.Bg1Wave}, surface {water.SurfaceFrame}");
        }
        if (Environment.GetEnvironmentVariable("SYNOLOR_S6POS") == "1")
        {
            Console.WriteLine("tile loads: " + string.Join(" ", run.Script.TileLoads.Select(a => $"{a:X2}")));
        }
        // The summary line names the first stepped frame as the start row's frame, even though in
        // most stages stepping began one row later.
        Console.WriteLine($"{stage} from frame {first[1]} to {frame - 1}: mode {run.Mode}, position {run.Scroll.Bg1.Travelled}, request {run.Script.PaletteRequest:X}, $0602 {run.HScroll.Quarter}, "
            + $"enemies A {run.Enemies.PoolA.Slots.Count(r => !r.IsFree)} B {run.Enemies.PoolB.Slots.Count(r => !r.IsFree)}, "
            + $"band {view.Side?.Band?.ToString() ?? "-"}, mode 7 {view.Side?.Mode7 != null}, sprites {view.Sprites?.Count ?? 0}; pool B "
            + string.Join(" ", run.Enemies.PoolB.Slots.Where(r => !r.IsFree).Select(r => $"{r.Kind:X2}@{r.X >> 8},{r.Y >> 8}")));
        string? videoDump = Environment.GetEnvironmentVariable("SYNOLOR_S6VMEM");
        // The two video snapshots are written one after the other, each word as two bytes with the
        // low byte first. Nothing is written unless both exist and a file name is set.
        if (!string.IsNullOrEmpty(videoDump) && run.Six1Video != null && run.Six2Video != null)
        {
            File.WriteAllBytes(videoDump, run.Six1Video.Snapshot().Concat(run.Six2Video.Snapshot())
                .SelectMany(w => new[] { (byte)w, (byte)(w >> 8) }).ToArray());
        }
        if (Environment.GetEnvironmentVariable("SYNOLOR_S6MAP") == "2")
        {
            SideViewGround? ground = run.SideGround;
            if (ground != null)
            {
                for (int line = 0; line < ground.Rows; line++)
                {
                    // Each nonzero entry is printed as its low ten bits in three hex digits, and
                    // an empty entry as " . ", so the 64 columns stay aligned.
                    Console.WriteLine($"bg1 {line,2} " + string.Join("", Enumerable.Range(0, 64).Select(c =>
                    {
                        ushort tile = ground.EntryAt(c, line);
                        return tile != 0 ? $"{tile & 1023:X3}" : " . ";
                    })));
                }
            }
        }
        if (Environment.GetEnvironmentVariable("SYNOLOR_S6MAP") == "1")
        {
            SideViewGround? baseBg2 = run.BaseBg2;
            if (baseBg2 != null)
            {
                for (int line = 0; line < 32; line++)
                {
                    Console.WriteLine($"bg2 row {line}: " + string.Join(" ", Enumerable.Range(0, 64).Select(c => $"{baseBg2.EntryAt(c, line):X4}")));
                }
            }
        }
        if (Environment.GetEnvironmentVariable("SYNOLOR_BG1") == "1")
        {
            Console.WriteLine($"BG1: written {run.Bg1Written.Count} (rows {(run.Bg1Written.Count != 0 ? run.Bg1Written.Keys.Min(k => k.Item2) + ".." + run.Bg1Written.Keys.Max(k => k.Item2) : "-")}), position {run.Scroll.Bg1.Position}, table position {view.Bg1TablePosition}, fetched {view.Bg1Fetched}, flat {view.Bg1Flat}, shown {view.Bg1Shown}, h top {view.Bg1HScrollTop} ground {view.Bg1HScrollGround}, tables built {view.TablesBuilt}");
        }
        if (Environment.GetEnvironmentVariable("SYNOLOR_SPRITES") == "1")
        {
            Console.WriteLine("missing definitions: " + string.Join(" ", session.SpriteDefinitions.Missing.Select(a => $"{a:X4}")));
        }
        if (Environment.GetEnvironmentVariable("SYNOLOR_SPRITES") == "1")
        {
            foreach (OamEntry sprite in view.Sprites ?? Array.Empty<OamEntry>())
            {
                Console.WriteLine($"  {sprite.X},{sprite.Y} tile {sprite.Tile:X3} pal {sprite.Palette} pri {sprite.Priority} {(sprite.Large ? "L" : "")}");
            }
        }
        if (Environment.GetEnvironmentVariable("SYNOLOR_OAM") == "1")
        {
            // Only the last "b" row of each frame is kept. The capture's OAM for a frame is taken
            // from that row's columns 2 and 3 joined together.
            Dictionary<int, string[]> captured = rows.Where(r => r[0] == "b").GroupBy(r => int.Parse(r[1])).ToDictionary(g => g.Key, g => g.Last());
            List<int> shownSteps = steps.Where(s => int.Parse(s.Line[1]) <= frame - 1).Select(s => int.Parse(s.Line[1])).ToList();
            // The port's X (0..511) and Y are folded as the capture's are below, so both sides compare.
            HashSet<string> mine = (view.Sprites ?? Array.Empty<OamEntry>())
                .Select(s => (X: (s.X & 511) >= 256 ? (s.X & 511) - 512 : s.X & 511, Y: (s.Y & 255) >= 240 ? (s.Y & 255) - 256 : s.Y & 255, s.Word))
                .Where(s => s.Y < 224 && s.Y > -16).Select(s => $"{s.X},{s.Y},{s.Word:X4}").ToHashSet();
            // The port's sprites are compared with the capture's OAM of the four newest stepped
            // frames, newest first. Only the newest comparison also lists the sprites that only
            // the port has.
            for (int back = 0; back < 4 && back < shownSteps.Count; back++)
            {
                string[] oamRow = captured[shownSteps[shownSteps.Count - (1 + back)]];
                // The blob holds 128 four-byte entries in its first 512 bytes, followed by a table
                // with two bits per slot, four slots to a byte.
                byte[] oam = System.Convert.FromHexString(oamRow[2] + oamRow[3]);
                var theirs = new List<string>();
                for (int slot = 0; slot < 128; slot++)
                {
                    // Slot 5 reads byte 513 shifted right by 2, so its bit 0 becomes the ninth bit
                    // of X.
                    int high = oam[512 + slot / 4] >> 2 * (slot % 4);
                    int x = oam[slot * 4] | (high & 1) << 8;
                    int y = oam[slot * 4 + 1];
                    // Y values from 224 to 239 are skipped. Values from 240 to 255 become -16 to
                    // -1, and only those above -16 are kept, which matches the fold applied to the
                    // port's sprites.
                    if (y < 224 || y >= 240)
                    {
                        if (y >= 240)
                        {
                            y -= 256;
                        }
                        if (y > -16)
                        {
                            // An X of 256 or more wraps to a negative value: 300 becomes -212.
                            theirs.Add($"{(x >= 256 ? x - 512 : x)},{y},{oam[slot * 4 + 2] | oam[slot * 4 + 3] << 8:X4}");
                        }
                    }
                }
                HashSet<string> theirSet = theirs.ToHashSet();
                Console.WriteLine($"capture OAM of step {shownSteps[shownSteps.Count - (1 + back)]}: {theirSet.Count} sprites, {theirSet.Count(mine.Contains)} equal to the port's ({mine.Count}); only theirs: {string.Join(" ", theirSet.Where(s => !mine.Contains(s)).Take(24))}");
                if (back == 0)
                {
                    Console.WriteLine("  only the port's: " + string.Join(" ", mine.Where(s => !theirSet.Contains(s)).Take(24)));
                }
            }
        }
        // With "nosprites", the view is copied with an empty sprite list and everything else kept.
        return new ShotRequest(noSprites ? view with { Sprites = Array.Empty<OamEntry>() } : view, output, null);

        void PinScroll()
        {
            if (stage is "stage2" or "stage4" or "stage5" or "stage6")
            {
                return;
            }
            // Column 27 holds four bytes loaded as a little-endian word into HScroll, and column
            // 20 holds the pixel value in hexadecimal.
            byte[] scroll = System.Convert.FromHexString(steps[current].Line[27]);
            run.HScroll.Load(scroll[0] | (uint)scroll[1] << 8 | (uint)scroll[2] << 16 | (uint)scroll[3] << 24);
            run.HScroll.SetPixels((ushort)Hex(steps[current].Line, 20));
        }
    }

    /// <summary>Reads a hexadecimal column of a capture row.</summary>
    internal static int Hex(string[] r, int column)
    {
        // The cell is parsed as base 16, so "1F" gives 31.
        return System.Convert.ToInt32(r[column], 16);
    }

    /// <summary>
    /// Builds a frame view straight from log-scroll's scroll rows: the scroll position from
    /// <paramref name="lag"/> frames earlier and the horizontal scrolls of <paramref name="frame"/>.
    /// </summary>
    internal static ShotRequest ReplayShot(string csv, int frame, string output, int lag)
    {
        // Only "s" rows are kept, keyed by their frame column. A frame that appears twice makes
        // ToDictionary throw.
        Dictionary<int, string[]> rows = File.ReadLines(csv).Where(l => l.StartsWith("s,")).Select(l => l.Split(','))
            .ToDictionary(r => int.Parse(r[1]));
        // For frame 1000 and the default lag of 2, the BG1 and BG2 positions come from row 998 and
        // the horizontal scrolls from row 1000. Positions are hexadecimal and scrolls decimal.
        string[] scrolled = rows[frame - lag];
        string[] shown = rows[frame];
        ushort bg1 = System.Convert.ToUInt16(scrolled[4], 16);
        ushort bg2 = System.Convert.ToUInt16(scrolled[5], 16);
        int hScroll = int.Parse(shown[8]);
        int groundScroll = int.Parse(shown[10]);
        // The same horizontal scroll value is passed for both of the first two scroll arguments,
        // as ReplayShip also does.
        return new ShotRequest(new StageFrameView(bg1, bg2, true, 11, hScroll, hScroll, groundScroll, null, 0, null, 0, -1, null, null, null, null,
            0, true, false, true, false, false, null, -1, null, null, false, 0, null, -1, null, null), output, null);
    }

    /// <summary>
    /// Replays log-ship's pad stream through a fresh stage run and returns the frame: either the
    /// port's own sprites and scrolls (<paramref name="port"/>) or the capture's OAM, registers and colours.
    /// </summary>
    internal static ShotRequest ReplayShip(StageSession session, string csv, int frame, string output, bool noSprites, bool port, int lag)
    {
        // csv may be a single file or a folder of stage-0.csv, stage-1.csv and so on, read up to
        // the first missing number.
        List<string> files = !Directory.Exists(csv)
            ? [csv]
            : Enumerable.Range(0, 100).Select(k => Path.Combine(csv, $"stage-{k}.csv")).TakeWhile(File.Exists).ToList();
        List<string[]> rows = files.SelectMany(File.ReadLines).Select(l => l.Split(',')).ToList();
        List<string[]> steps = rows.Where(r => r[0] == "l").ToList();
        List<string[]> oamRows = rows.Where(r => r[0] == "b").ToList();
        Console.WriteLine($"parsed {rows.Count} rows, {steps.Count} steps");
        // n is the last step at or before frame - lag. For frame 900 and lag 3, stepping stops at
        // the row for frame 897.
        int n = steps.FindLastIndex(r => int.Parse(r[1]) <= frame - lag);
        string[]? header = rows.FirstOrDefault(r => r[0] == "h");
        // The "h" row's values from column 2 on are hexadecimal settings. Index 1 is the stage
        // index, indexes 2 and 3 go to StageRun, and indexes 5 to 8 build the button map. Without
        // an "h" row those fall back to 0, 2 and 1, and no enemies or button map are used.
        List<int>? settings = header?.Skip(2).Select(v => System.Convert.ToInt32(v, 16)).ToList();
        // One entry per "l" row, in the same order as steps, so hooks[current] belongs to the step
        // being replayed. A step with no "k" row before it gets null.
        var hooks = new List<(ushort, ushort)?>();
        (ushort, ushort)? hook = null;
        foreach (string[] row in rows)
        {
            if (row[0] == "k")
            {
                hook = (System.Convert.ToUInt16(row[2], 16), System.Convert.ToUInt16(row[3], 16));
            }
            else if (row[0] == "l")
            {
                hooks.Add(hook);
                hook = null;
            }
        }
        EnemyData? enemies = settings == null ? null : session.Enemies();
        ButtonMap? buttons = settings == null ? null
            : new ButtonMap((Pad)(ushort)settings[5], (Pad)(ushort)settings[6], (Pad)(ushort)settings[7], (Pad)(ushort)settings[8]);
        // The starting clock is one less than step 0's column 6.
        var run = new StageRun(session.Setup, session.ScriptRecords, session.Tables, session.SpriteDefinitions, buttons, settings?[2] ?? 2,
            null, 3, (ushort)(HexColumn(steps[0], 6) - 1), 0, enemies, settings?[3] ?? 1, null, null, null, null, null)
        {
            StageIndex = settings?[1] ?? 0
        };
        session.SetGround(run);
        int current = 0;
        if (port)
        {
            string[]? extra = rows.FirstOrDefault(r => r[0] == "e");
            if (extra != null)
            {
                run.EnemyTileFrame = HexColumn(extra, 7);
            }
        }
        // The RNG hooks are installed only when a header supplied enemy data.
        if (enemies != null)
        {
            run.AfterEnemies = () =>
            {
                if (hooks[current] is { } rng)
                    run.Rng.State = rng.Item1;
            };
            run.BeforePlayerObjects = () =>
            {
                if (hooks[current] is { } rng)
                    run.Rng.State = rng.Item2;
            };
        }
        int shipFrame = 0;
        OamSweep? sweep = OamSweep.FromEnvironment();
        Dictionary<string, string[]> scores = rows.Where(r => r[0] == "e").GroupBy(r => r[1]).ToDictionary(g => g.Key, g => g.First());
        for (int i = 0; i <= n; i++)
        {
            // shipFrame takes column 14 of the previous step when that step's columns 12 and 6 are
            // both even and column 14 is above 1. Otherwise the last value that qualified is kept.
            if (i > 0 && (HexColumn(steps[i - 1], 12) & 1) == 0 && HexColumn(steps[i - 1], 14) > 1 && (HexColumn(steps[i - 1], 6) & 1) == 0)
            {
                shipFrame = HexColumn(steps[i - 1], 14);
            }
            current = i;
            if (enemies != null)
            {
                run.Ship.Lives = 3;
            }
            run.Step((Pad)(ushort)HexColumn(steps[i], 7));
            // The first "e" row of each frame supplies the score. Scores are copied only when
            // enemies run.
            if (enemies != null && scores.TryGetValue(steps[i][1], out string[]? scoreRow))
            {
                byte[] score = System.Convert.FromHexString(scoreRow[2]);
                uint nextExtend = score[4] | (uint)score[5] << 8 | (uint)score[6] << 16;
                // After the first step, a difference between the captured next-extend value and
                // the port's is counted as one extra life and redrawn, before the capture's values
                // replace the port's.
                if (i > 0 && nextExtend != run.Score.NextExtend)
                {
                    run.Ship.Lives++;
                    run.Ship.DrawLives();
                }
                run.Score.Value = score[0] | (uint)score[1] << 8 | (uint)score[2] << 16;
                byte[] hiScore = System.Convert.FromHexString(scoreRow[3]);
                run.Score.HiScore = hiScore[0] | (uint)hiScore[1] << 8 | (uint)hiScore[2] << 16;
                run.Score.NextExtend = nextExtend;
            }
            // Here the captured OAM row is matched to the step by position in the list rather than
            // by frame, and the sweep is set from the environment.
            if (sweep != null && i >= sweep.Shift && i - sweep.Shift < oamRows.Count && sweep.Counts(HexColumn(steps[i - sweep.Shift], 2)))
            {
                sweep.Compare(int.Parse(steps[i][1]), OamSweep.Capture(oamRows[i - sweep.Shift]), OamSweep.Port(run.ShownSprites),
                    [.. (enemies != null
                        ? run.Enemies.PoolA.Slots.Where(r => !r.IsFree).Select(r => (r.Kind & 0xFF) + 0x100)
                            .Concat(run.Enemies.PoolB.Slots.Where(r => !r.IsFree).Select(r => r.Kind & 0xFF)).Distinct()
                        : Array.Empty<int>())],
                    () => "pool A " + string.Join(" ", run.Enemies.PoolA.Slots.Where(r => !r.IsFree).Select(r => $"{r.Kind & 0xFF:X2}@{r.X >> 8},{r.Y >> 8}"))
                        + "; B " + string.Join(" ", run.Enemies.PoolB.Slots.Where(r => !r.IsFree).Select(r => $"{r.Kind & 0xFF:X2}@{r.X >> 8},{r.Y >> 8}")));
            }
        }
        sweep?.Report();
        // Registers come from the "f" row two frames after step n - 1. First throws when no such
        // row exists.
        int registerFrame = int.Parse(steps[n - 1][1]) + 2;
        string[] registers = rows.First(r => r[0] == "f" && int.Parse(r[1]) == registerFrame);
        byte[] oam = System.Convert.FromHexString(oamRows[n - 1][2] + oamRows[n - 1][3]);
        // A blob of 544 bytes or more is read as 128 slots with the high table at 512. A shorter
        // one is read as 16 slots with the table at 64.
        int spriteCount = oam.Length >= 544 ? 128 : 16;
        var sprites = new List<OamEntry>();
        for (int slot = 0; slot < spriteCount; slot++)
        {
            int high = oam[spriteCount * 4 + slot / 4] >> 2 * (slot % 4);
            // Bit 0 of a slot's two table bits is the ninth X bit, and bit 1 sets the large flag.
            sprites.Add(new OamEntry(oam[slot * 4] | (high & 1) << 8, oam[slot * 4 + 1],
                (ushort)(oam[slot * 4 + 2] | oam[slot * 4 + 3] << 8), (high & 2) != 0));
        }
        // In port mode the frame is built entirely from the run's own scrolls, sprites, ship
        // frame, glow colour and tile frame.
        if (port)
        {
            (int portH, int portGround) = run.ShownHorizontalScrolls;
            return new ShotRequest(StageFrameView.From(run, portH, portH, portGround,
                noSprites ? Array.Empty<OamEntry>() : run.ShownSprites, run.StreamedShipFrame, run.ShownGlowColour, run.EnemyTileFrame), output, null);
        }
        int hScroll = int.Parse(registers[3]);
        int groundScroll = int.Parse(registers[4]);
        string[]? extraRow = rows.FirstOrDefault(r => r[0] == "e" && r[1] == steps[n][1]);
        // The tile frame is column 7 of the extra row modulo 13, so 0x1A (26) gives 0.
        int tileFrame = extraRow == null ? 0 : HexColumn(extraRow, 7) % 13;
        // With enemies the glow is the port's own. Otherwise it is derived from column 17 of step
        // n - 1.
        ushort? glow = enemies != null ? run.ShownGlowColour : Ship.ColourOfGlow(HexColumn(steps[n - 1], 17));
        StageFrameView view = StageFrameView.From(run, hScroll, hScroll, groundScroll,
            noSprites ? new List<OamEntry>() : sprites, shipFrame, glow, tileFrame);
        if (extraRow != null)
        {
            view = view with
            {
                Bg1TablePosition = (ushort)HexColumn(extraRow, 16),
                Bg2TablePosition = (ushort)HexColumn(extraRow, 17)
            };
        }
        if (enemies != null)
        {
            return new ShotRequest(view, output, null);
        }
        // The "c" rows up to the shown frame are applied in order, each holding space-separated
        // "index:hex" pairs. A later pair overwrites an earlier one, so "5:7FFF" leaves colour 5
        // at 0x7FFF until another row changes it.
        var colours = new Dictionary<int, ushort>();
        int shownFrame = int.Parse(steps[n - 1][1]);
        foreach (string[] row in rows.Where(r => r[0] == "c" && int.Parse(r[1]) <= shownFrame))
        {
            foreach (string[] pair in row[2].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':')))
            {
                colours[int.Parse(pair[0])] = System.Convert.ToUInt16(pair[1], 16);
            }
        }
        if (colours.Count > 0)
        {
            view = view with { Colours = colours };
        }
        return new ShotRequest(view, output, null);
    }

    /// <summary>Reads a hexadecimal column of a log-ship row.</summary>
    internal static int HexColumn(string[] r, int column)
    {
        return System.Convert.ToInt32(r[column], 16);
    }

    /// <summary>
    /// Resolves the pack folder and, when there is none, either the first-run window setup or a
    /// console build from the user's own ROM. Returns no pack when the player declines, when no
    /// input can be asked for, or when an outdated pack lies outside the user pack folder.
    /// </summary>
    internal static (string? packDir, FirstRunSetup? firstRun) ResolvePack(string? cliPack, string? romArg, bool window)
    {
        string userDir = PackSetup.DefaultUserPackDir;
        if (romArg is null)
        {
            // An existing pack is looked for only when --rom is absent. With --rom the method
            // always goes straight to a build into the user pack folder.
            string? found = PackSetup.Resolve(cliPack, userDir, FindPack());
            if (found is not null)
            {
                string? outdated = PackSetup.OutdatedMessage(found);
                if (outdated is null)
                {
                    return (found, null);
                }
                // An outdated pack is rebuilt only when it is the user's own pack folder.
                Console.WriteLine(outdated);
                // The paths are compared in full form, ignoring case. An outdated pack anywhere
                // else is reported but left alone.
                if (!string.Equals(Path.GetFullPath(found), Path.GetFullPath(userDir), StringComparison.OrdinalIgnoreCase))
                {
                    return (null, null);
                }
            }
            // SYNOLOR_ROM is consulted only when --rom is absent.
            romArg = Environment.GetEnvironmentVariable("SYNOLOR_ROM");
            if (string.IsNullOrWhiteSpace(romArg))
            {
                // The usual folders are searched before anyone is asked.
                IReadOnlyList<string> searched = RomSearch.DefaultFolders();
                RomSearchResult search = RomSearch.Find(searched);
                if (search.Found is not null)
                {
                    Console.WriteLine("Found your ROM: " + search.Found);
                }
                else if (search.Rejected.Count > 0)
                {
                    // A ROM the check refused is named, as the first-run window names it.
                    Console.WriteLine("Not the supported version (USA, no header): " + string.Join(", ", search.Rejected));
                }
                // The window path is taken only when window is true and either a ROM was found or
                // input is redirected, the case in which the console prompt below cannot be used.
                if (window && (search.Found is not null || Console.IsInputRedirected))
                {
                    // The window builds the pack itself, echoing the build's lines to the console.
                    return (null, new FirstRunSetup(searched, RomSearch.Find,
                        (rom, log) => BuildPack(rom, userDir, line => { Console.WriteLine(line); log(line); }), null));
                }
                romArg = search.Found;
            }
            if (string.IsNullOrWhiteSpace(romArg))
            {
                // With redirected input there is nobody to ask, so the method returns no pack.
                if (Console.IsInputRedirected)
                {
                    return (null, null);
                }
                Console.WriteLine(found is null
                    ? "No asset pack found. The game builds one once from your own copy of Synolor (SNES, USA)."
                    : "The game will rebuild it from your own copy of Synolor (SNES, USA).");
                Console.WriteLine("It looks for the ROM file in: " + string.Join(", ", RomSearch.DefaultFolders()));
                Console.Write("Path to the ROM file (.sfc/.smc, no header), or Enter to quit: ");
                // Surrounding spaces and quotes are trimmed, so a path pasted as "rom.sfc" with
                // its quotes still works. An empty answer quits.
                romArg = Console.ReadLine()?.Trim().Trim('"');
                if (string.IsNullOrEmpty(romArg))
                {
                    return (null, null);
                }
            }
        }

        // The build is reached with a path from --rom, SYNOLOR_ROM, the folder search or the
        // prompt, and always writes into the user pack folder.
        BuildPack(romArg, userDir, Console.WriteLine);
        return (userDir, null);
    }

    /// <summary>
    /// Reads the reference ROM and builds the pack into <paramref name="packDir"/>, together with
    /// the boot ROM file found for it. Logging is the caller's choice.
    /// </summary>
    internal static void BuildPack(string romPath, string packDir, Action<string> log)
    {
        // The same ROM path is also passed to BootRomFile.Load, whose result is handed to the
        // build together with the loaded ROM.
        PackSetup.Build(PackSetup.LoadReferenceRom(romPath), packDir, log, BootRomFile.Load(null, romPath));
    }
}
