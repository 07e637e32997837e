using System;
using System.Collections.Generic;
using System.Linq;
using Synolor.Core.Player;
using Synolor.Core.Stage;

namespace Synolor.Core.Flow;

/// <summary>The title-flow state machine.  Each <see cref="Step"/> is one pass;
/// inside play it runs the stage machine instead.</summary>
public sealed class GameFlow
{
    /// <summary>Title-screen steps before the demo takes over.</summary>
    public const int TitleIdleSteps = 1024;

    /// <summary>Steps the continue screen waits before playing <c>mus_game_over</c>.</summary>
    public const int ContinueMusicSteps = 26;

    /// <summary>Steps the continue screen waits after uploading the tiles.</summary>
    public const int ContinueUploadSteps = 15;

    /// <summary>Steps the continue screen waits before showing its text.</summary>
    public const int ContinueTextSteps = 4;

    /// <summary>Stages in a loop.</summary>
    public const int StageCount = 6;

    /// <summary>Steps the ending waits before looping when it has no tables.</summary>
    public const int EndingStandInSteps = 120;

    private readonly Func<StageStart, StageRun> _newRun;

    public FlowSettings Settings { get; }

    /// <summary>The title screen's state, present when the tables were given.</summary>
    public TitleView? Title => _title?.View(_credits, Brightness);

    /// <summary>The intro's picture, present when its tables were given.</summary>
    public IntroView? Intro => _intro?.View(Brightness);

    /// <summary>The intro screen's own state, for the machines beneath it.</summary>
    public IntroScreen? IntroLogic => _intro;

    /// <summary>The ending's picture, present when its tables were given.</summary>
    public EndingView? Ending => _ending?.View(Brightness);

    /// <summary>The ending screen's own state, for the machines beneath it.</summary>
    public EndingScreen? EndingLogic => _ending;

    /// <summary>The game difficulty used for the next run.</summary>
    public int Difficulty
    {
        get => _difficulty;
        set => _difficulty = value;
    }

    /// <summary>The game mode the title's cursor has chosen — applied at the next
    /// start.</summary>
    public GameMode SelectedMode { get; set; }

    /// <summary>The game mode of the run now under way.</summary>
    public GameMode PlayMode { get; private set; }

    /// <summary><see cref="PlayMode"/> is Boss Rush (and the run is not the
    /// attract demo).</summary>
    public bool InBossRush => PlayMode == GameMode.New && _demo == null;

    /// <summary>Sets up a practice start at the given level (0-3).</summary>
    public void SetPracticeLevel(int level)
    {
        if (level is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(level));
        // Options keep at most 2, so practice level 3 is stored as 2. Starting continues come from
        // that clamped level.
        Options.Level = Math.Min(level, 2);
        _credits = (ushort)GameProgress.StartingContinues(Options.Level);
        // Only level 3 is remembered. NewGame uses it to override the difficulty taken from the
        // options.
        _practiceLevel = level == 3 ? 3 : null;
        _difficulty = level;
    }

    private int? _practiceLevel;

    /// <summary>The set-up screen.</summary>
    public SetupView Setup => _setup.View(Brightness);

    /// <summary>The logo's next picture.</summary>
    public LogoView Logo => _logo.View();

    /// <summary>The options the set-up screen works on — edited there,
    /// saved into the next run.</summary>
    public GameOptions Options { get; }

    /// <summary>Whether the attract demo is playing.</summary>
    public bool InDemo => _demo != null;

    /// <summary>The recording the title screen will demo next (cycled over six).</summary>
    public int DemoIndex
    {
        get => _demoIndex;
        // The index wraps modulo the six stages.
        set => _demoIndex = value % StageCount;
    }

    private int _demoIndex;

    /// <summary>Sound table data (<see cref="Synolor.Core.Sound.SoundTables"/>).
    /// Empty until a loader supplies tables.</summary>
    public Synolor.Core.Sound.SoundTables SoundTables { get; }

    /// <summary>Where in the flow.</summary>
    public FlowMode Mode { get; private set; } = FlowMode.Logo;

    /// <summary>Which step of the mode.</summary>
    public int Sub { get; private set; }

    /// <summary>The step counter.</summary>
    public ushort StepCount { get; private set; }

    /// <summary>The mode's frame count.</summary>
    public ushort Timer { get; private set; }

    /// <summary>The mode's second counter.</summary>
    public ushort Slot { get; private set; }

    /// <summary>The mode's fade counter.</summary>
    public ushort Fade { get; private set; }

    /// <summary>The colour-fade level (0 dark .. <c>screen_bright</c> full).</summary>
    public int Brightness { get; private set; }

    // ---------------------------------------------------------- title screen

    private readonly TitleScreen? _title;
    private readonly IntroScreen? _intro;
    private readonly EndingScreen? _ending;
    private readonly LogoScreen _logo;
    private readonly SetupScreen _setup;
    private readonly IReadOnlyList<DemoRecording>? _demos;
    private DemoPlayer? _demo;

    // ------------------------------------------------------- weapon select

    private readonly WeaponSelectScreen _select;

    /// <summary>The weapon-select screen at its current frame.</summary>
    public WeaponSelectView? WeaponSelect => _select.View(Brightness);

    /// <summary>Continues carried into a restart (<c>swc_credit_number</c>).</summary>
    private ushort _credits;

    private Synolor.Core.Player.Pad _lastPad;
    private StageCarry? _carry;   // a restart keeps these
    private readonly ContinueScreen _continue;

    /// <summary>The continue screen at its current frame.</summary>
    public ContinueView? ContinueScreen => _continue.View(FadeTop);

    /// <summary>The loadout the next stage starts with.</summary>
    public IReadOnlyList<ushort> Loadout => _loadout;

    private int _rapidFire = 2;
    private int _difficulty = 1;
    private ButtonMap _map = new();
    private ushort[] _loadout = WeaponSlots.Stage1Loadout.ToArray();
    private readonly Rng _rng = new(0);           // swc_random.

    /// <summary>Boss Rush mode's per-run state, reset at each run.</summary>
    public BossRush Rush { get; } = new();

    /// <summary>The flow's sound queue, shared with the screens and the stage runs.</summary>
    public Synolor.Core.Sound.SoundQueue Sound { get; } = new();

    /// <summary>The frames the last step lasts — 1 unless a screen waits.</summary>
    public int StepFrames { get; private set; } = 1;
    private ushort _clock;   // swc_game_time, while no stage run is playing.

    /// <summary>Builds the flow over the given tables; <paramref name="at"/>
    /// resumes a recorded state.</summary>
    public GameFlow(Func<StageStart, StageRun> newRun, WeaponSelectTables weaponTables,
                    ContinueTables continueTables, FlowSettings? settings = null,
                    FlowState? at = null, GameProgress? progress = null,
                    StageCarry? carry = null, Pad lastPad = Pad.None,
                    TitleTables? title = null,
                    IReadOnlyList<DemoRecording>? demos = null,
                    IReadOnlyList<ushort>? logoPalette = null,
                    IReadOnlyList<LogoLoad>? logoLoads = null,
                    IntroTables? intro = null,
                    EndingTables? ending = null,
                    Synolor.Core.Sound.SoundTables? sound = null)
    {
        _newRun = newRun;
        SoundTables = sound ?? Synolor.Core.Sound.SoundTables.None;
        _select = new WeaponSelectScreen(weaponTables);
        _continue = new ContinueScreen(continueTables);
        _title = title is null ? null : new TitleScreen(title);
        _intro = intro is null ? null : new IntroScreen(intro) { Sound = Sound };
        _ending = ending is null ? null : new EndingScreen(ending) { Sound = Sound };
        _demos = demos;
        _logo = new LogoScreen(logoPalette, logoLoads) { Sound = Sound };
        if (carry is not null) _loadout = carry.Loadout.ToArray();
        _lastPad = lastPad;
        Settings = settings ?? new(1, 2, 0);
        Options = GameOptions.From(Settings);
        _setup = new SetupScreen(Options);
        _map = Options.Map;
        _rapidFire = Options.TriggerSpeed;
        _difficulty = Options.Level;
        // Continues come from a given progress, else from the level's starting count. This must
        // precede NewProgress, which reads _credits.
        _credits = (ushort)(progress?.Continues
            ?? GameProgress.StartingContinues(Options.Level));
        Brightness = Options.ScreenBrightness;
        Progress = progress ?? NewProgress();
        _carry = carry;
        // A recorded state is applied last, so its counters override the defaults set above.
        if (at is not null) Load(at);
    }

    /// <summary>The machine's counters, gathered for recording.</summary>
    public FlowState State => new(Mode, Sub, StepCount, Clock, Random,
                                  Timer, Slot, Fade);

    /// <summary>Resumes a recorded unit at the captured frame.</summary>
    private void Load(FlowState s)
    {
        Mode = s.Mode;
        Sub = s.Sub;
        StepCount = s.StepCount;
        _clock = s.Clock;
        Timer = s.Timer;
        Slot = s.Slot;
        Fade = s.Fade;
        _rng.State = s.Random;
    }

    private GameProgress NewProgress(uint hiScore = 0) =>
        new(_credits, Settings.StartStage) { HiScore = hiScore };

    /// <summary>The progress of the current game.</summary>
    public GameProgress? Progress { get; private set; }

    /// <summary>The stage run in progress (<c>null</c> before one starts).</summary>
    public StageRun? Run { get; private set; }

    /// <summary>The run's version — bumped each time the flow starts a new stage.</summary>
    public int RunVersion { get; private set; }

    /// <summary>Whether play is under way — a stage run is on screen, in play or
    /// just set up.</summary>
    public bool InPlay =>
        Run != null && (Mode == FlowMode.Play ||
                        (Mode == FlowMode.StageSetup && Sub == 1));

    /// <summary>The game clock — the stage's own while a run plays, <c>swc_game_time</c>
    /// otherwise.</summary>
    public ushort Clock => InPlay ? Run!.Clock : _clock;

    /// <summary>The program's random word.</summary>
    public ushort Random => InPlay ? Run!.Rng.State : _rng.State;

    // -------------------------------------------------------------- pressing

    /// <summary>Starts the game from the title.</summary>
    public void NewGame()
    {
        // The high score survives the reset.
        Progress = NewProgress(Progress!.HiScore);
        PlayMode = SelectedMode;
        Rush.Reset();
        _carry = null;
        _demo = null;
        // Options are copied only at the start of a run, so set-up edits take effect at the next
        // start.
        (_map, _rapidFire, _difficulty) = (Options.Map, Options.TriggerSpeed, Options.Level);
        // A practice start takes over the difficulty.
        if (_practiceLevel is { } practice) _difficulty = practice;
        _loadout = WeaponSlots.Stage1Loadout.ToArray();
        // StepNewGame's first sub-step sets 32 again.
        Timer = 32;
        SetMode(FlowMode.NewGame);
    }


    /// <summary>Begins play at a stage directly.
    /// <paramref name="stageIndex"/> is 0-based (stage 1 = 0); the <paramref name="progress"/>
    /// run is new unless supplied.</summary>
    public void StartAtPlay(int stageIndex, StageCarry? carry = null,
                            GameProgress? progress = null)
    {
        PlayMode = SelectedMode;
        Rush.Reset();
        Progress = progress ?? new(_credits, stageIndex) { HiScore = Progress!.HiScore };
        _carry = carry;
        _loadout = (carry?.Loadout ?? WeaponSlots.Stage1Loadout).ToArray();
        if (carry is not null) { _clock = carry.Clock; _rng.State = carry.Random; }
        SetMode(FlowMode.StageSetup);
        // The run is built at once, so InPlay already holds before the first Step.
        SetUpStage();
    }

    /// <summary>Jumps to the clear of the final stage, which leads into the ending.</summary>
    public void StartAtEnding()
    {
        // Index 5 is the last of the six stages, so the stage-clear pass moves on to the ending.
        Progress = new(_credits, 5) { HiScore = Progress!.HiScore };
        _carry = null;
        _demo = null;
        (_map, _rapidFire, _difficulty) = (Options.Map, Options.TriggerSpeed, Options.Level);
        // Brightness is set to full so the ending does not begin black.
        Brightness = FadeTop;    // the ending begins bright
        SetMode(FlowMode.StageClear);
    }

    /// <summary>One step of the flow.  <paramref name="pad"/> holds the buttons
    /// held down.</summary>
    public void Step(Pad pad)
    {
        // Only buttons that are down now and were up last step count as pressed. _lastPad is
        // updated on play steps too, so a button held across the change out of play does not count
        // as a new press.
        var pressed = pad & ~_lastPad;
        _lastPad = pad;
        Sound.BeginStep();
        StepCount++;
        StepFrames = 1;
        // During play the frame-count table below is never reached, so every play step lasts
        // exactly one frame.
        if (InPlay) { StepPlay(pad); return; }

        // Mode, Sub and the logo state are captured before the pass runs, because the frame table
        // is keyed by the state that ran, not the one it moved to.
        var before = Mode;
        var beforeSub = Sub;
        var logoAt = _logo.State;
        StepScreens(pressed);
        // What the pass just run waits, by the state it ran in.
        StepFrames = (before, beforeSub) switch
        {
            (FlowMode.WeaponSelect, 0) => 3,
            (FlowMode.WeaponSelect, 1) => 55,
            (FlowMode.WeaponSelect, 2) => 73,
            (FlowMode.WeaponSelect, 6) => 60,
            (FlowMode.NewGame, 1) => Sub == 2 ? 22 : 1,
            (FlowMode.NewGame, 2) => 72,
            (FlowMode.NewGame, 3) => 3,
            (FlowMode.NewGame, 4) => 55,
            (FlowMode.StageSetup, 0) => StageSetupFrames[Progress!.StageIndex
                                                           % StageCount],
            (FlowMode.Continue, 3) => Sub == 3 ? 2 : 1,
            (FlowMode.Continue, 4) => ContinueMusicSteps,
            (FlowMode.Continue, 7) => Sub == 7 ? 2 : 1,
            (FlowMode.Continue, 8) => Mode == FlowMode.Logo ? 9 : 1,
            (FlowMode.Logo, 1) when logoAt == 0 => 39,
            (FlowMode.Title, 0) => 79,            // title_step_0
            (FlowMode.Options, 0) => 52,          // option_0
            (FlowMode.DemoSetup, 0) => 32,
            (FlowMode.DemoEnd, 1) => Mode == FlowMode.Logo ? 11 : 1,
            (FlowMode.Intro, _) => IntroStepFrames(beforeSub),
            (FlowMode.Ending, _) => EndingStepFrames(beforeSub),
            _ => 1,
        };
    }

    /// <summary>Whether the current step is blanked: a wait on the logo, title or
    /// option screens, on the weapon select of the attract demo, or while the
    /// intro or the ending is setting up a scene.</summary>
    public bool StepBlanks =>
        StepFrames > 1 && (Mode is FlowMode.Logo or FlowMode.Title or FlowMode.Options
            || (Mode == FlowMode.WeaponSelect && InDemo)
            || (Mode == FlowMode.Intro && _intro?.SetUpScene >= 0)
            || (Mode == FlowMode.Ending && _ending?.SetUpScene >= 0));

    /// <summary>One frame of a screen the flow itself is on.</summary>
    private void StepScreens(Pad pressed)
    {
        // The flow's own clock advances only while no run is in play.
        _clock++;
        switch (Mode)
        {
            case FlowMode.Logo: StepLogo(pressed); break;
            case FlowMode.Intro: StepIntro(pressed); break;
            case FlowMode.Title: StepTitle(pressed); break;
            case FlowMode.NewGame: StepNewGame(); break;
            case FlowMode.WeaponSelect: StepWeaponSelect(pressed); break;
            case FlowMode.StageSetup:
                SetUpStage();
                break;
            case FlowMode.Continue: StepContinue(pressed); break;
            case FlowMode.StageClear: StepStageClear(); break;
            case FlowMode.Ending: StepEnding(); break;
            case FlowMode.Options: StepOptions(pressed); break;
            case FlowMode.DemoSetup: StepDemoSetup(); break;
            case FlowMode.DemoEnd: StepDemoEnd(); break;
            case FlowMode.Play:
                break;
            default: SetMode(FlowMode.Logo); break;
        }
    }

    /// <summary>Changes mode and resets the sub-state counter.</summary>
    private void SetMode(FlowMode mode, int sub = 0) { Mode = mode; Sub = sub; }

    /// <summary>One frame while a stage run owns the machine.</summary>
    private void StepPlay(Pad pad)
    {
        var run = Run!;
        // The attract demo: the recording stands in for the pad, and any
        // button abandons it.
        if (_demo != null && Mode == FlowMode.Play)
        {
            // This tests the held pad, not the edges, so any button held during the demo leaves
            // it.
            if (pad != Pad.None)
            {
                LeaveDemo();
                SetMode(FlowMode.Title);
                return;
            }
            // The recording replaces the player's input. The finished test comes before the run
            // steps, so the last recorded step is not replayed.
            pad = _demo.Next();
            if (_demo.Finished) { LeavePlay(run); SetMode(FlowMode.DemoEnd); return; }
        }
        if (InBossRush) Rush.BeforeStep(run, Progress!.StageIndex, Sound);
        // Captured to spot the FlyIn-to-Play change below.
        var before = run.Mode;
        // Boss Rush steps the run only while it flies in or plays.
        if (!InBossRush || run.Mode is StageMode.FlyIn or StageMode.Play)
            run.Step(pad);
        switch (run.Mode)
        {
            case StageMode.Play:
                // When a demo reaches play, its clock is set to the recording's, so the recorded
                // input lines up.
                if (_demo != null && before == StageMode.FlyIn)
                    run.SetClock(_demo.Recording.Clock);
                // This also moves StageSetup sub-step 1 into Play once the run is playing.
                SetMode(FlowMode.Play);
                break;
            case StageMode.DemoEnd:
                LeavePlay(run);
                SetMode(FlowMode.DemoEnd);
                break;
            case StageMode.GameOver:
                // EndRun is given the run before the clocks are copied out of it.
                Progress!.EndRun(run);
                LeavePlay(run);
                SetMode(FlowMode.Continue);
                break;
            case StageMode.StageClear:
                Progress!.EndRun(run);
                LeavePlay(run);
                // The carry is built from the run first. Boss Rush then replaces only its loadout.
                _carry = StageCarry.From(run);
                if (InBossRush)
                {
                    // Boss Rush carries the run's five weapon slots as they stand.
                    _carry = _carry with { Loadout = [.. Enumerable.Range(0, 5)
                        .Select(k => run.Weapons.Slots[k])] };
                }
                _loadout = _carry.Loadout.ToArray();
                SetMode(FlowMode.StageClear);
                break;
        }
    }

    /// <summary>Captures the clocks of the stage run leaving play.</summary>
    private void LeavePlay(StageRun run)
    {
        // Clock and Random read from the run while InPlay holds. Copying them back here lets the
        // flow's own clock and random word carry on from where the run left them, rather than
        // jumping back.
        _clock = run.Clock;
        _rng.State = run.Rng.State;
    }

    /// <summary>Runs each time the stage-setup screen comes up.  A demo run starts
    /// from its capture: the clock and random word set to the recording's values
    /// and its loadout and level carried across.</summary>
    private void SetUpStage()
    {
        if (_demo is { } demo)
        {
            var r = demo.Recording;
            (_rng.State, _clock) = (r.Random, r.Clock);
            // A demo rebuilds its run from the recording alone: stage, clock, random word,
            // loadout, level and the default button map.
            Run = _newRun(new(r.Stage, Progress!, r.Clock, r.Random)
            {
                Loadout = r.Loadout,
                RapidFire = r.RapidFire,
                Difficulty = r.Difficulty,
                Map = new ButtonMap(),
                Demo = true,
            });
            Run.Ship.Demo = true;
        }
        else
        {
            // Weapon ids are passed without the 0x80 bit. Boss Rush reads that bit from the carry,
            // just below, to drop slots.
            Run = _newRun(new(Progress!.StageIndex, Progress, _clock, _rng.State, _carry)
            {
                Loadout = _loadout.Select(w => (ushort)(w & ~0x80)).ToArray(),
                RapidFire = _rapidFire,
                Difficulty = _difficulty,
                Map = _map,
            });
        }
        // The run's stage builds the stage's own enemy types (3 and 5) and steers the shared ones.
        Run.StageIndex = _demo?.Recording.Stage ?? Progress!.StageIndex;
        // In Boss Rush the slots the carry marked with the 0x80 bit are dropped.
        if (InBossRush && _carry is not null)
            for (var k = 0; k < 5; k++)
                if ((_carry.Loadout[k] & 0x80) != 0)
                    Run.Weapons.Slots.Lose(k);
        // The run pushes into the flow's queue. Step already calls BeginStep once per step, so the
        // run is marked as not owning it.
        Run.Sound = Sound;        // the run's switches retarget its own queue
        Run.OwnsSoundStep = false;
        Run.SoundTables = SoundTables;
        // Bumped on every new run, demo runs included.
        RunVersion++;
        if (InBossRush) Rush.NewRun();
        // Setting Sub to 1 makes InPlay true (StageSetup with Sub 1 and a run), so the very next
        // Step goes to StepPlay instead of the screen switch.
        Sub = 1;       // stage_setup_end
    }

    private void StepTitle(Pad pressed)
    {
        // With no title tables, only a Start press leaves this screen.
        if (_title is null)            // data-free rig: start on a press
        {
            if ((pressed & Pad.Start) != 0) NewGame();
            return;
        }
        if (Sub == 0)                  // title_step_0
        {
            _title.Reset();
            Brightness = FadeTop;
            _title.Step(pressed, StepCount, _rng);
            Take(_title.Sounds);
            Sound.Push(118);           // mus_title
            Sub = 1;
            SyncTitle();
            return;
        }
        // Start is taken only once FlyIn has reached 5.
        if (_title.FlyIn == 5 && (pressed & Pad.Start) != 0)       // title_step
        {
            _title.Chosen();
            // Cursor position 1 opens the options. Any other position starts a game.
            if (_title.Cursor == 1)
            {
                SetMode(FlowMode.Options);
                return;
            }
            Sound.Push(120);
            Sound.Push(63);            // mus_start
            NewGame();
            return;
        }
        _title.Step(pressed, StepCount, _rng);
        Take(_title.Sounds);
        _title.Idle++;
        SyncTitle();
        // The demo starts only when recordings exist. The equality test fires once, at exactly
        // 1024 idle steps.
        if (_title.Idle == TitleIdleSteps && _demos is not null)   // new_demo_goto
        {
            Sound.Reset();
            SetMode(FlowMode.DemoSetup);
        }
    }

    /// <summary>Mirrors the title state in the counters — the cursor in
    /// <see cref="Timer"/>, the idle count in <see cref="Slot"/>.</summary>
    private void SyncTitle()
    {
        if (_title!.FlyIn == 5) Timer = (ushort)_title.Cursor;
        Slot = (ushort)_title.Idle;
    }

    /// <summary>The option menu.</summary>
    private void StepOptions(Pad pressed)
    {
        switch (Sub)
        {
            case 0:                            // option_0
                _setup.SetUp();
                Brightness = FadeTop;
                Timer = 0;
                Slot = 0;
                Sub = 1;
                break;
            case 1:                            // option_1
                Sub = 2;
                break;
            default:
                var leave = _setup.Step(pressed);
                Take(_setup.Sounds);
                (Timer, Slot) = ((ushort)_setup.Cursor, (ushort)_setup.SoundTest);
                Brightness = FadeTop;
                if (leave)                     // option_2
                {
                    Sound.Reset();
                    // Leaving options rebuilds continues and progress for a level that may have
                    // changed. The high score is kept.
                    _credits = (ushort)GameProgress.StartingContinues(Options.Level);
                    Progress = NewProgress(Progress!.HiScore);
                    SetMode(FlowMode.Title);
                }
                break;
        }
    }

    /// <summary>The logo.  Start or Select cuts it short.</summary>
    private void StepLogo(Pad pressed)
    {
        if (Sub == 0) { _logo.Reset(); Sub = 1; return; }
        // Start or Select jumps straight to the intro.
        if ((pressed & (Pad.Start | Pad.Select)) == 0)
        {
            _logo.Step(StepCount, pressed);
            Brightness = _logo.Brightness;
            if (!_logo.Done) return;
        }
        Brightness = 0;
        _intro?.Reset();
        SetMode(FlowMode.Intro);
    }

    /// <summary>The opening cut-scene.  Without its tables it goes straight to
    /// the title.</summary>
    private void StepIntro(Pad pressed)
    {
        if (_intro is null) { SetMode(FlowMode.Title); return; }
        // Any new press skips the intro instead of stepping it.
        if (pressed != Pad.None) _intro.Skip(); else _intro.Step(_clock, _rng);
        if (_intro.SetUpScene == 0) Brightness = FadeTop;
        (Sub, Timer, Slot, Fade) =
            (_intro.Sub, (ushort)_intro.Timer, (ushort)_intro.Fade, (ushort)_intro.Counters.Item7);
        if (!_intro.Done) return;
        Brightness = 0;
        SetMode(FlowMode.Title);
    }

    /// <summary>The frames each intro pass waits, by the step it ran.</summary>
    private int IntroStepFrames(int sub) => sub switch
    {
        0 => 21,
        5 => 22,
        9 => 33,
        11 => 26,
        19 => 15,
        23 => 83,
        28 => 2,
        25 => Sub == 26 ? 6 : 1,
        _ => 1,
    };

    private void StepDemoSetup()
    {
        // The index advances first, and the recording taken is the one before it. From DemoIndex 0
        // it becomes 1 and plays recording 0. The list needs six entries.
        DemoIndex = (DemoIndex + 1) % StageCount;
        var recording = _demos![(DemoIndex + 5) % StageCount];
        _demo = new DemoPlayer(recording);
        // The demo's progress starts at the recording's stage. The high score is kept.
        Progress = new GameProgress(_credits, recording.Stage)
        { HiScore = Progress!.HiScore };
        _carry = null;
        Brightness = 0;                     // the fade colours start black...
        // The fade counter holds four steps per brightness level, so the top level is FadeTop
        // times 4.
        Fade = (ushort)(FadeTop << 2);      // ...and the fade counter starts at the top
        SetMode(FlowMode.WeaponSelect, 6);
    }

    private void StepDemoEnd()
    {
        // Fade-down: with a full level of 15 the timer starts at 60. Brightness hits 0 when the
        // timer drops to 3, 57 steps later.
        if (Sub == 0) { Timer = (ushort)(FadeTop << 2); Brightness = FadeTop; Sub = 1; return; }
        Timer--;
        Brightness = Timer >> 2;
        if (Brightness != 0) return;
        Sound.Reset();
        LeaveDemo();
        (StepCount, _clock, _rng.State) = (0, 0, 0);
        (Fade, Slot, Timer) = (0, 0, 0);
        SetMode(FlowMode.Logo);
    }

    /// <summary>Resets what a demo run borrowed: the fade level back to black and
    /// a fresh progress.</summary>
    private void LeaveDemo()
    {
        _demo = null;
        Brightness = 0;
        Progress = NewProgress(Progress!.HiScore);
    }

    /// <summary>The new-game beats ahead of the weapon-selection screen —
    /// 32 frames of black, the music, the screen's set-up, then fade 0.</summary>
    private void StepNewGame()
    {
        switch (Sub)
        {
            case 0:
                Timer = 32;
                Sub = 1;
                break;
            case 1:                       // the 32-frame black
                // Masking to 7 bits keeps the timer in 0..127. Starting from 32 it reaches 0 after
                // 32 steps.
                Timer = (ushort)((Timer - 1) & 127);
                if (Timer == 0) { Sound.Reset(); Sub = 2; }
                break;
            case 2:
                WeaponSelectMusic();
                Sub = 3;
                break;
            case 3:
                SetUpWeaponSelect();
                Sub = 4;
                break;
            case 4:
                Fade = 0;
                Sub = 5;
                break;
            default:
                // NewGame's sub-steps 2-4 already did the music, set-up and fade, so weapon select
                // resumes at its sub-step 3.
                SetMode(FlowMode.WeaponSelect, 3);
                break;
        }
    }

    private void StepWeaponSelect(Pad pressed)
    {
        switch (Sub)
        {
            case 0:                      // fresh entry
                SetUpWeaponSelect();
                Sub = 1;
                break;
            case 1:
                Fade = 0;
                Sub = 2;
                break;
            case 2:
                WeaponSelectMusic();
                Sub = 3;
                break;
            case 3:
                Sub = 4;
                break;
            case 4:                      // the choice itself
                // Fade in, four steps per level.
                if (Fade >> 2 <= FadeTop)
                {
                    Brightness = Fade >> 2;
                    Fade++;
                }
                var chosen = Choose(pressed);
                Take(_select.Sounds);
                if (chosen)
                {
                    _loadout = _select.Loadout(_loadout);
                    Timer = 144;
                    Sound.Push(116);      // mus_select_cont
                    Sub = 5;
                }
                break;
            case 5:
                // mus_select_cont plays for 144 steps before the sound is reset.
                if (--Timer == 0) { Sound.Reset(); Sub = 6; }
                break;
            case 6:
                // The stage's patch is loaded one step before its jingle and song are pushed.
                if (StageSound() is (var load, _, _)) Sound.Load(load);
                Sub = 7;
                break;
            case 7:
                if (StageSound() is (_, var jingle, var song))
                {
                    Sound.Push(jingle);
                    Sound.Push(song);
                }
                Timer = 32;
                Sub = 8;
                break;
            default:                      // fade out into the stage
                // From 32 the timer leaves on the 32nd pass, when it reads 1.
                if (Timer - 1 == 0) { SetMode(FlowMode.StageSetup); return; }
                Timer--;
                // The demo has no fade-out, so its brightness stays where it was.
                if (_demo is null)
                {
                    // Entering from Boss Rush or the demo with Fade 0 makes this wrap. The test
                    // below then leaves brightness untouched.
                    Fade--;
                    if (Fade >> 2 <= FadeTop) Brightness = Fade >> 2;
                }
                break;
        }
    }

    /// <summary>Moves a pass's queued sounds into the machine's queue.</summary>
    private void Take(List<int> sounds)
    {
        foreach (var s in sounds) Sound.Push(s);
        // Cleared so the same sounds are not pushed again on the next pass.
        sounds.Clear();
    }

    /// <summary>The weapon-select music.</summary>
    private void WeaponSelectMusic()
    {
        Sound.Load(0x80e1);              // mus_select's patch
        Sound.Push(109);                 // mus_select
        Sound.Push(85);
    }

    /// <summary>The current stage's (music patch, jingle, music) — or <c>null</c>
    /// for a stage past the sound tables.</summary>
    private (int Load, int Jingle, int Song)? StageSound()
    {
        var ix = Progress!.StageIndex;
        // Stages past the table give null, and callers then queue nothing.
        return ix < SoundTables.Stages.Count ? SoundTables.Stages[ix] : null;
    }

    /// <summary><c>screen_bright</c> — the full brightness level.</summary>
    private int FadeTop => Options.ScreenBrightness;

    private void SetUpWeaponSelect()
    {
        Timer = 0;
        Slot = 0;
        Brightness = 0;
        // Boss Rush passes 4 to the set-up; other modes pass null.
        _select.SetUp(Progress!.StageIndex, InBossRush ? 4 : null);
    }

    /// <summary>One pass of the weapon choice; true once a choice is made.</summary>
    private bool Choose(Pad pressed)
    {
        // Whether the screen was still opening is read before Step moves the slot, so the jump to
        // full brightness happens once, on reaching slot 3.
        var opening = Slot < 3;
        var done = _select.Step(pressed, _clock, _map);
        // Full brightness as the screen reaches its third slot.
        if (opening && _select.Slot == 3)
            Fade = (ushort)(FadeTop << 2);
        (Slot, Timer) = ((ushort)_select.Slot, (ushort)_select.Cursor);
        return done;
    }


    // -------------------------------------------------------- continue menu

    private int _wait;   // reused

    private void StepContinue(Pad pressed)
    {
        switch (Sub)
        {
            case 0:
                _wait = 0;
                Sound.LoadDeferred(0x817a);
                Sub++;
                break;
            case 1:
                if (++_wait == ContinueMusicSteps)
                {
                    // This reads Continues before TakeContinue in the next sub-step changes it.
                    if (Progress!.Continues != 1) Sound.Push(93);   // mus_game_over
                    Sub++;
                }
                break;
            case 2:
                // Tiles out: 256 minus 4 a step reaches 0 in 64 steps, and the fade factor goes
                // from 252 down to 4.
                Timer = 256;
                _continue.FadeFactor = 256;
                // TakeContinue comes after the game-over music check in the sub-step before.
                _continue.Hide();
                Progress!.TakeContinue();
                Sub++;
                break;
            case 3:                      // tiles out
                Timer -= 4;
                if (Timer == 0) { Sub++; break; }
                _continue.FadeFactor = Timer & 255;
                break;
            case 4:                      // copy the tiles
                // This shows the count as it stands after TakeContinue.
                _continue.SetUp(Progress!.Continues, Progress.Score, Progress.HiScore);
                _wait = 0;
                Sub++;
                break;
            case 5:
                if (++_wait == ContinueUploadSteps) { _wait = 0;Sub++; }
                break;
            case 6:
                if (++_wait == ContinueTextSteps) Sub++;
                break;
            case 7:                      // tiles in
                // Tiles in: the same 64 steps back up to 256, and the fade factor stays below 256
                // until the last step.
                Timer += 4;
                if (Timer != 256) { _continue.FadeFactor = Timer & 255; break; }
                // Countdown with continues: 0x0a08 minus 4 a step reaches 0x0a00 after 2 steps and
                // shows digit 9. Each further 64 steps shows the next digit, down to 0 at 0x0100.
                // At 0x0000 the game starts over, so the countdown lasts 642 steps in all.
                if (Progress!.Continues != 0) Timer = 0x0a08;
                else
                {
                    // With no continues, 0x300 runs out after 192 steps with no digits or Start.
                    // Slot starts the spark cycle mid-range.
                    Slot = 0x300;
                    Timer = 0x300;
                }
                Sub++;
                break;
            default:                     // the countdown
                StepCountdown(pressed);
                break;
        }
    }

    /// <summary>The continue countdown: with no continues left it only runs out;
    /// otherwise each whole count sounds and shows its digit, and Start continues
    /// the game.</summary>
    private void StepCountdown(Pad pressed)
    {
        // The spark phase cycles 0..76.
        Slot = (ushort)(Slot + 1 >= 77 ? 0 : Slot + 1);
        _continue.StepSparks(Progress!.Continues != 0, Slot);
        _continue.Spark(_rng.Next());
        Timer -= 4;
        // The run-out test comes before the no-continues return, so both countdowns end in
        // StartOver.
        if (Timer == 0) { StartOver(); return; }
        if (Progress!.Continues == 0) return;
        if ((Timer & 255) == 0)
        {
            Sound.Push(22);
            _continue.Digit((Timer >> 8) - 1);
        }
        if ((pressed & Pad.Start) == 0) return;
        Sound.Push(63);              // mus_start
        // A continue drops the carry, so the restart does not keep the run's carried state.
        _continue.TakeCredit();
        Progress!.Continue();
        _carry = null;
        // A continue skips the 32-frame black and picks up at the music in sub-step 2.
        SetMode(FlowMode.NewGame, 2);
    }

    /// <summary>Back to the logo with a fresh game when the countdown runs out.</summary>
    private void StartOver()
    {
        // The high score survives the start-over. Counters go back to zero as in a demo end.
        Progress = NewProgress(Progress!.HiScore);
        _carry = null;
        (StepCount, _clock, _rng.State) = (0, 0, 0);
        (Fade, Slot, Timer) = (0, 0, 0);
        SetMode(FlowMode.Logo);
    }

    // ------------------------------------------------------------ stage clear

    private void StepStageClear()
    {
        Progress!.NextStage();
        _wait = 0;
        // After NextStage, an index of 6 means the sixth stage was just cleared.
        var finalClear = Progress.StageIndex == 6;
        if (finalClear) _ending?.Start(_difficulty, FadeTop, 14, 0xbf20);
        // Boss Rush goes straight on to the next fight's music.
        if (!finalClear && InBossRush)
        {
            // Boss Rush skips the set-up beats and enters weapon select at sub-step 6, which loads
            // the next stage's music.
            Brightness = 0;
            Fade = 0;
            SetMode(FlowMode.WeaponSelect, 6);
            return;
        }
        SetMode(finalClear ? FlowMode.Ending : FlowMode.StageSetup);
    }

    /// <summary>The ending.  Without its tables it waits
    /// <see cref="EndingStandInSteps"/> steps; either way it ends in the next loop.</summary>
    private void StepEnding()
    {
        // With no ending tables, _wait counts 120 steps. It was zeroed on the stage clear.
        if (_ending is null) { if (++_wait >= EndingStandInSteps) { _wait = 0; NextLoop(); } return; }
        _ending.Step(_clock, _rng);
        // Brightness goes to black when a scene is set up, unless the ending supplies its own
        // level.
        if (_ending.SetUpScene == 0) Brightness = 0;
        if (_ending.Brightness is { } b) Brightness = b;
        (Sub, Timer, Slot, Fade) =
            (_ending.Sub, (ushort)_ending.Timer, (ushort)_ending.Fade, (ushort)_ending.View(0).CentreX);
        if (_ending.Done) NextLoop();
    }

    /// <summary>The next loop: the difficulty steps up (kept at 2 in the options)
    /// and play restarts at the weapon select with an empty loadout.</summary>
    private void NextLoop()
    {
        // Options.Level never stores 3, but the difficulty does. From options level 2 each loop
        // plays at 3. From level 1 both become 2.
        var level = Options.Level + 1;
        if (level != 3) Options.Level = level;
        _difficulty = level;
        _carry = null;
        // The next loop starts with all slots zero, the same length as the stage-1 loadout.
        _loadout = new ushort[WeaponSlots.Stage1Loadout.Count];
        Progress!.NextLoop();
        Sound.Reset();
        SetMode(FlowMode.WeaponSelect);
    }

    /// <summary>The frames each ending pass waits, by the step it ran.</summary>
    private int EndingStepFrames(int sub) => sub switch
    {
        0 => 112,
        5 => 17,
        8 => 11,
        12 => 51,
        7 => Sub == 8 ? 28 : 1,
        17 or 19 or 21 => Mode == FlowMode.WeaponSelect ? 22 : 1,
        _ => 1,
    };

    /// <summary>The frames the stage-setup pass waits, by stage.</summary>
    public static readonly IReadOnlyList<int> StageSetupFrames =
        new int[] { 114, 101, 91, 108, 102, 76 };
}
