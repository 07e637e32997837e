/*
 * Runs one stage-based game session over an extracted pack: the constructor loads the motion
 * tables, sprite pieces, enemy sheet and HUD layout once, then builds a GameFlow and gives it
 * MakeRun as the callback that creates each StageRun. Per-stage files are parsed on demand by Data
 * and cached by name, and _current names the stage whose data the public stage properties and
 * MakeRun's helpers read. Step advances the flow one step, buffers its sound events for
 * TakeSoundEvents, tops up held lives and, on side-view stages, records a frame in a short
 * history. View and ViewSteps return frames from that history at fixed step lags, always with the
 * newest stars, while vertical stages are drawn straight from the live run.
 */
using System.Text.Json;
using Synolor.Assets.Pack;
using Synolor.Convert;
using Synolor.Core.Objects;
using Synolor.Core.Enemies;
using static Synolor.Core.Flow.FlowMode;
using Synolor.Core.Flow;
using Synolor.Core.Player;
using Synolor.Core.Sound;
using Synolor.Core.Stage;

namespace Synolor.Game;

/// <summary>One stage's run from its extracted pack.</summary>
public sealed class StageSession
{
    public Pack Pack { get; }
    private readonly MotionTables _tables;
    private readonly SpriteDefinitions _sprites;
    private readonly EnemyData? _enemies;
    /// <summary>
    /// These read through _current, so they follow whichever stage MakeRun last switched to, not
    /// necessarily the stage named at construction.
    /// </summary>
    public string Name => _current.Name;
    public StageFile Stage => _current.Stage;
    public ScrollFile ScrollData => _current.Scroll;
    public SideScrollFile SideScroll => _current.Side;
    public bool SideView => _current.Side != null;
    public StageGrid[] Layers => _current.Layers;

    /// <summary>
    /// Parsed stage data keyed by stage name; Data fills an entry once, so revisiting a stage
    /// reuses it.
    /// </summary>
    private readonly Dictionary<string, StageData> _stages = [];
    private readonly string _firstStage;
    private StageData _current;
    private readonly GameFlow _flow;
    /// <summary>
    /// Run is null until the flow builds a run; Scroll and Script dereference it, so callers check
    /// HasRun before using them.
    /// </summary>
    public StageRun? Run => _flow.Run;
    public bool HasRun => _flow.Run is not null;
    public StageScroll Scroll => Run!.Scroll;
    public ScriptReader Script => Run!.Script;
    public long Steps => _flow.StepCount;
    public GameFlow Flow => _flow;
    /// <summary>
    /// True only with a run present and the flow in play, at stage clear, in demo setup, or in
    /// DemoEnd while its sub-step is 3 or lower.
    /// </summary>
    public bool ShowsStage => HasRun && (_flow.InPlay || (_flow.Mode == DemoEnd && _flow.Sub <= 3) || _flow.Mode == StageClear || _flow.Mode == DemoSetup);
    public ScrollSetup Setup => _current.Setup;
    public IReadOnlyList<ScriptRecord> ScriptRecords => _current.Records;
    public MotionTables Tables => _tables;
    public SpriteDefinitions SpriteDefinitions => _sprites;

    public HudLayout HudLayout { get; }
    public int StageVersion { get; private set; }

    public StageSession(Pack pack, string name, bool skipToBoss = false,
        int? lives = null, bool holdLives = false, bool powerOn = false, int skipSteps = 0)
    {
        Pack = pack;
        SkipToBoss = skipToBoss;
        SkipSteps = skipSteps;
        StartLives = lives;
        HoldLives = holdLives;
        // Without a HUD in the pack HudLayout is left unset.
        var hud = pack.Hud();
        if (hud is not null)
        {
            var blank = hud.Blank;
            var fixedCells = hud.Fixed.Select(e => (e.Row, e.Column, e.Entry)).ToList();
            var number = new Synolor.Core.Stage.HudNumber(hud.Score.Row, hud.Score.Column, hud.Score.Digits, hud.Score.DigitBase);
            var hi = new Synolor.Core.Stage.HudNumber(hud.HiScore.Row, hud.HiScore.Column, hud.HiScore.Digits, hud.HiScore.DigitBase);
            var meter = (hud.Lives.Row, hud.Lives.Column, hud.Lives.Entry, hud.Lives.Max);
            var icon = (hud.Icons.Row, hud.Icons.Column, hud.Icons.Width);
            // For each weapon id, a list of states, each state a list of ints, recast level by
            // level to read-only lists.
            var weapons = hud.Icons.ById.Select(states => (IReadOnlyList<IReadOnlyList<int>>)states.Select(e => (IReadOnlyList<int>)e).ToList()).ToList();
            HudLayout = new HudLayout(blank, fixedCells, number, hi, meter, icon, weapons)
            {
                // The attract's scrolling "PUSH START BUTTON" line.
                PushStartText = pack.Texts()?.Tables.FirstOrDefault(t => t.Name == "demoPushStart")?.Entries?[0] ?? [],
            };
        }
        // Tables are required; a pack without them fails here with InvalidDataException.
        var tables = pack.Tables() ?? throw new InvalidDataException("The pack has no tables.json (regenerate it with the M3 converter).");
        // WindLaser is stored as a hex string and decoded to bytes; when absent it stays null.
        _tables = new MotionTables(tables.SineE129, tables.SineE329, tables.SineE529, tables.Perspective)
        {
            WindLaser = tables.WindLaser is null ? null : System.Convert.FromHexString(tables.WindLaser),
        };
        _sprites = Sprites(pack);
        _enemies = Enemies();

        // Kept as MakeRun's fallback and as the starting index when skipping ahead.
        _firstStage = name;
        // Set before the flow exists so the stage properties have a stage to read before the first
        // run is built.
        _current = Data(name);
        // StartStage is the name's index in StageNames, with an unknown name clamped from -1 to 0;
        // "stage3" gives 2, "custom" gives 0.
        _flow = new GameFlow(MakeRun, WeaponSelectData.Tables(pack.WeaponSelection()),
            ContinueData.Tables(pack.ContinueCountdown()), new FlowSettings(Level: 1, Brightness: 2, StartStage: Math.Max(0, Array.IndexOf(StageNames, name))),
            title: FlowData.Title(pack), demos: FlowData.Demos(pack), logoPalette: FlowData.LogoPalette(pack),
            logoLoads: FlowData.LogoLoads(pack), intro: IntroData.Tables(pack),
            ending: EndingData.Tables(pack, _tables),
            sound: SoundTablesOf(pack));
        // With powerOn the flow is left as constructed instead of starting a new game or skipping
        // ahead.
        if (!powerOn) Restart();
    }

    private StageData Data(string name)
    {
        // A cached name returns at once; everything below runs once per stage name.
        if (_stages.TryGetValue(name, out var cached)) return cached;
        var stageFile = Pack.Stage(name);
        var side = Pack.SideScroll(name, stageFile);
        // Side-scrolling stages have no scroll file, so Scroll stays null for them; a vertical
        // stage without one throws.
        var scroll = side is not null ? null : Pack.Scroll(name, stageFile)
            ?? throw new InvalidDataException($"Stage {name} has no scroll data (scroll.json).");
        // A side stage has no BG2 start speed, triggers on BG1 only when it has a camera start,
        // has no horizontal range, and gets Stage6 phases only when its file has them; a vertical
        // stage triggers on BG1 only when its trigger layer is "bg1".
        var setup = side is not null
            ? new ScrollSetup(side.Layers[0].StartSpeed, side.Layers[0].SpeedAfterTrigger,
                side.Layers[1].SpeedAfterTrigger, side.TriggerDistance,
                side.Ramps.Select(r => new SpeedRamp(r.Target, r.Step)).ToList(), side.Brightness, side.FadeStepsPerLevel, true,
                null, TriggerOnBg1: side.CameraStart is not null,
                HorizontalRange: 0, HorizontalBase: 0,
                FetchShift: side.FetchShift,
                Bg2StopDistance: side.Bg2StopDistance, Stage6: side.Phases is { } p ? new Stage6Phases(p.BaseStart, p.BaseBg1Speed, p.BaseBg2Speed, p.BaseTrigger, p.BaseBg2SpeedAfter,
                    p.MainOffSpeed, p.MainOnSpeed, p.Bg2StopPosition, p.Bg2Creep) : null)
            : new ScrollSetup(scroll!.Layers[0].StartSpeed, scroll.Layers[0].SpeedAfterTrigger,
                scroll.Layers[1].SpeedAfterTrigger, scroll.TriggerDistance,
                scroll.Ramps.Select(r => new SpeedRamp(r.Target, r.Step)).ToList(), scroll.Brightness, scroll.FadeStepsPerLevel, false,
                scroll.Layers[1].StartSpeed, TriggerOnBg1: scroll.TriggerLayer == "bg1",
                HorizontalRange: scroll.HorizontalRange, HorizontalBase: scroll.HorizontalBase);
        // Ground data is optional; without it Ground and GroundLoads stay null and SetGround does
        // no ground setup.
        var ground = Pack.Ground(name, stageFile);
        // Records mark command rows by Kind == "command", ground tiles are narrowed to bytes, and
        // ground loads are keyed by argument, so a duplicate argument makes ToDictionary throw.
        _stages[name] = new StageData
        {
            Name = name, Stage = stageFile, Scroll = scroll!, Side = side, Layers = stageFile.Layers.Select(l => Pack.Layer(name, l)).ToArray(), Setup = setup,
            Records = Pack.ReadJson<ScriptFile>($"stages/{name}/{stageFile.Script}").Records.Select(r => new ScriptRecord(r.Position, r.LevelFlags, r.Kind == "command", r.Type, r.Argument)).ToList(),
            Ground = ground?.Tiles.Select(b => (byte)b).ToArray(),
            GroundLoads = ground?.Loads?.ToDictionary(l => l.Argument, l => (l.FirstTile, l.Tiles.Select(b => (byte)b).ToArray())),
        };
        return _stages[name];
    }

    public static SpriteDefinitions Sprites(Pack pack)
    {
        // Definitions are keyed by SpriteDefinitions.Key of their address.
        var file = pack.ReadJson<FramesFile>("frames.json");
        return new SpriteDefinitions(file.Definitions.ToDictionary(
            d => SpriteDefinitions.Key(d.Address),
            d => (IReadOnlyList<SpritePiece>)d.Pieces.Select(p => new SpritePiece((sbyte)p.Dy, (sbyte)p.Dx,
                (ushort)((p.Tile & 0xFF) | (((p.FlipY ? 0x80 : 0) | (p.FlipX ? 0x40 : 0) | (p.Priority << 4) | (p.Palette << 1) | (p.Tile >> 8)) << 8)))).ToList()));
    }

    /// <summary>The generated enemy movement sheet's data, or null when the
    /// pack has not converted it.</summary>
    public EnemyData? Enemies()
    {
        var sheet = Pack.Enemies();
        // A pack without the enemy sheet gives null, and runs are then built without enemy data.
        if (sheet is null) return null;
        var kinds = sheet.Kinds.Select(k => new EnemyKind(k.HalfWidth, k.HalfHeight, k.HitPoints, k.Placement)).ToList();
        var firstType = sheet.FirstType;
        var deaths = sheet.Deaths.Select(d => new EnemyDeath(d.Score, d.Sound, d.Explosion)).ToList();
        var sounds = sheet.DeathSounds;
        var angles = sheet.Angles;
        // Optional named tables, null when the sheet has none; NewStage6 reads its colours from
        // them.
        var tables = sheet.Tables?.ToDictionary(t => t.Key, t => (IReadOnlyList<int>)t.Value.Values);
        return new EnemyData(kinds, firstType, deaths, sounds, angles, tables);
    }

    public GameProgress Progress => _flow.Progress;

    /// <summary>Starts the game over, or starts straight at play when skipping ahead.</summary>
    public void Restart()
    {
        // Either skip option starts play at the first stage directly, so the title and menus are
        // never entered and NewGame is not called.
        if (SkipToBoss || SkipSteps > 0)
        {
            _flow.StartAtPlay(Array.IndexOf(StageNames, _firstStage));
            if (SkipToBoss) RunToBoss();
            else RunAhead(SkipSteps);
            return;
        }
        _flow.NewGame();
    }

    public int? StartLives { get; }
    public bool HoldLives { get; }
    /// <summary>
    /// HoldLives forces HeldLives; otherwise StartLives is used, defaulting to HeldLives. Lives 5
    /// without hold gives 5, with hold 3.
    /// </summary>
    private ushort FirstLives => HoldLives ? HeldLives : (ushort)(StartLives ?? HeldLives);

    public const ushort HeldLives = 3;
    public bool SkipToBoss { get; }
    public int SkipSteps { get; }

    /// <summary>
    /// Caps the boss search so a stage whose boss never appears still ends the loop.
    /// </summary>
    public const int BossSearchSteps = 30_000;

    /// <summary>Plays up to the requested flow steps, holding the lives.</summary>
    private void RunAhead(int steps)
    {
        // The loop also ends early when the flow leaves play; lives are reset to 3 before every
        // step so the skip cannot run out of ships.
        for (var step = 0; step < steps && _flow.InPlay; step++)
        {
            Run!.Ship.Lives = HeldLives;
            Step();
        }
        // After skipping, the ship gets the requested starting lives and the meter is redrawn to
        // match.
        Run!.Ship.Lives = FirstLives;
        Run.Ship.DrawLives();
    }

    /// <summary>Plays until the stage's boss appears, holding the lives.</summary>
    private void RunToBoss()
    {
        // The enemy kind whose appearance ends the search; other names give -1, which skips the
        // loop.
        var boss = Name switch
        {
            "stage2" => 113, "stage3" => 65, "stage4" => 126, "stage5" => 91, "stage6" => 186, _ => -1,
        };
        // Runs until any occupied slot in either enemy pool holds the boss kind, the cap is
        // reached, or play ends.
        for (var step = 0; step < BossSearchSteps && boss >= 0
             && !Run!.Enemies.PoolA.Slots.Concat(Run.Enemies.PoolB.Slots).Any(r => !r.IsFree && r.Kind == boss)
             && _flow.InPlay; step++)
        {
            Run!.Ship.Lives = HeldLives;
            Step();
        }
        Run!.Ship.Lives = FirstLives;
        Run.Ship.DrawLives();
    }
    /// <summary>
    /// Called by GameFlow whenever it starts a stage; it switches _current and builds the run from
    /// that stage's data.
    /// </summary>
    private StageRun MakeRun(StageStart start)
    {
        // Chapter advances move to the next built stage; otherwise the session's first stage runs.
        var name = start.StageIndex < StageNames.Length && Pack.StageExists(StageNames[start.StageIndex])
            ? StageNames[start.StageIndex] : _firstStage;
        // Must precede the run's construction, since Setup, ScriptRecords and the NewWater,
        // NewLava and NewStage6 helpers all read _current.
        _current = Data(name);
        // With a carry the ship's leftover animation, explosion and recoil state are loaded before
        // spawning; lives start at 3 either way.
        var carry = start.Carry;
        var run = new StageRun(Setup, ScriptRecords, _tables, _sprites,
            start.Map, start.RapidFire, start.Loadout, lives: carry is null ? HeldLives : (ushort)3,
            clock: start.Clock, random: start.Random, enemies: _enemies, difficulty: start.Difficulty,
            beforeSpawn: carry is null ? null : ship =>
            {
                ship.LoadLeftovers(carry.ShipAnim, carry.ExplosionStep, carry.ExplosionRound, carry.RecoilTimer);
            },
            paletteRequest: SetupRequest, water: NewWater(), lava: NewLava(), NewStage6());
        // A stage with a horizontal range starts its horizontal scroll loaded with 0x8000.
        SetUpSideways(run);
        SetGround(run);
        // The band's map loads: the script's tile loads that target the BG2 map.
        run.Band.Maps = (_current.Stage.TileLoads ?? []).Where(l => l.Target == TileLoadInfo.Bg2Map && l.Entries is not null)
            .ToDictionary(l => l.Argument, l => (l.FirstTile, (IReadOnlyList<int>)l.Entries!));
        // A carry also continues the pad state, the auto-fire counter and the enemy tile frame.
        if (carry is not null)
        {
            run.Input.Carry(carry.PadWord, carry.PadHeld, carry.AutoFireCounter);
            run.EnemyTileFrame = carry.EnemyTileFrame;
        }
        start.Progress.Start(run);
        // A fresh ship takes the held or requested lives, and the meter to match.
        if (carry is null && (HoldLives || StartLives is not null))
        {
            run.Ship.Lives = FirstLives;
            run.Ship.DrawLives();
        }
        // Cleared so lagged side views never show frames of the previous run.
        _sideHistory.Clear();
        // Rises once per run built, letting readers tell that the stage data or run has changed.
        StageVersion++;
        return run;
    }

    /// <summary>Starts play directly at the named stage with the given carried state.</summary>
    public void StartStage(string name, StageCarry? carry)
        => _flow.StartAtPlay(Array.IndexOf(StageNames, name), carry);

    /// <summary>
    /// A per-stage value handed to the run as its palette request; other stages pass null.
    /// </summary>
    private int? SetupRequest => Name switch { "stage3" => 9, "stage4" => 6, "stage5" => 10, _ => null };

    /// <summary>
    /// Water exists only on side stages with a camera start, and the water's presence changes the
    /// ground and the view lags elsewhere.
    /// </summary>
    private Stage4Water? NewWater() => SideScroll?.CameraStart is int cameraStart
        ? new Stage4Water(cameraStart, Pack.Tables().SineE129, SideScroll.WaterColours) : null;

    private Stage5Lava? NewLava() => ScrollData?.Lava is { } lava
        ? new Stage5Lava(Pack.Tables().SineE129, lava.Pulse, lava.Forward, lava.Reverse, lava.FlatLines,
            lava.StartPhase, lava.StartPulseClock, lava.StartLavaClock) : null;

    /// <summary>
    /// The stage 6 picture needs the enemy sheet, since its colours come from two of the sheet's
    /// tables.
    /// </summary>
    private Stage6Picture? NewStage6() => Name == "stage6" && _enemies is not null
        ? new Stage6Picture(new Stage6Colours(_enemies.Table("colours6lo"), _enemies.Table("colours6hi")))
        : null;

    private void SetUpSideways(StageRun run)
    {
        if (run.HScroll.Range != 0)
            run.HScroll.Load(0x8000);
    }

    public void SetGround(StageRun run)
    {
        // Water and stage 6 both set the alternate offset to 8, even when the stage has no ground
        // data.
        if (run.Water is not null) run.Offsets.Alternate = 8;
        if (run.Six is not null) run.Offsets.Alternate = 8;
        var ground = _current.Ground;
        if (ground is null) return;
        var bg1 = Layers[0];
        // Stage 6 side view feeds BG1 and BG2 as hull ground and adds a base ground whose far
        // layers start 480 columns in.
        if (SideView && run.Six is not null)
        {
            // BG2 past its width repeats columns 56 to 79 through BaseBg2Column: with width 100,
            // column 99 stays 99, 100 becomes 56, 123 becomes 79 and 124 wraps back to 56.
            var bg2 = Layers[1];
            run.SetSideViewGround(
                (x, y) => (ushort)bg1.EntryAt(x, y),
                bg1.WidthInTiles, ground, 16, _current.GroundLoads,
                Synolor.Core.Stage.HullGround.Bg2Map((x, y) => bg2.EntryAt(x, y), (x, y) => bg2.MetatileEntry(0, x, y)),
                bg2.WidthInTiles + 64);
            // The base level's far layers begin 480 columns in; before that they read empty.
            run.SetBaseGround(
                (x, y) => x < 480 ? (ushort)0 : (ushort)Layers[2].EntryAt(x - 480, y),
                480 + Layers[2].WidthInTiles,
                (x, y) => x < 480 ? (ushort)0 : (ushort)Layers[3].EntryAt(BaseBg2Column(x - 480, Layers[3].WidthInTiles), y),
                0x4000);
            // Returns so the plain side-view setup below is not applied as well.
            return;
        }
        // Plain side views use 16 and the ground loads with water, otherwise 8 and no loads;
        // vertical stages pass the first row read and the layer height instead.
        if (SideView)
            run.SetSideViewGround((x, y) => (ushort)bg1.EntryAt(x, y), bg1.WidthInTiles, ground,
                run.Water is not null ? 16 : 8, run.Water is not null ? _current.GroundLoads : null);
        else
            run.SetGround((c, r) => (ushort)bg1.EntryAt(c, r), Stage.Layers[0].FirstRowRead, bg1.HeightInTiles, ground, _current.GroundLoads);
    }

    /// <summary>BG2's fetch column for a base column: within the layer's width it is the
    /// column itself, past it the fetch repeats 24 columns from column 56.</summary>
    public static int BaseBg2Column(int tileColumn, int widthInTiles)
        => tileColumn < widthInTiles ? tileColumn : 56 + (tileColumn - widthInTiles) % 24;

    /// <summary>Sound events raised since the last take, the steps taken, and the
    /// last sheet load among them.</summary>
    private readonly List<SoundEvent> _soundEvents = [];
    /// <summary>
    /// Counts Step calls since the last TakeSoundEvents.
    /// </summary>
    private int _soundSteps;
    private SoundEvent? _lastSoundLoad;

    /// <summary>The sound events since the last call; after several steps, only
    /// the last sheet load.</summary>
    public IReadOnlyList<SoundEvent> TakeSoundEvents()
    {
        // After more than one step only the last sheet load is returned, or nothing if there was
        // none; after one step every event is copied. Three steps with two loads give just the
        // second load.
        IReadOnlyList<SoundEvent> events = _soundSteps > 1
            ? (_lastSoundLoad is { } load ? [load] : Array.Empty<SoundEvent>())
            : (IReadOnlyList<SoundEvent>)[.. _soundEvents];
        // Resetting the buffer, count and last load together starts the next take fresh.
        _soundEvents.Clear();
        _soundSteps = 0;
        _lastSoundLoad = null;
        return events;
    }

    public static SoundTables SoundTablesOf(Pack pack)
    {
        var bank = pack.Sound();
        if (bank is null) return SoundTables.None;
        var sound = bank.File;
        // Stages are ordered by index so the list position matches the stage's index.
        var description = sound.Stages.OrderBy(t => t.Index)
            .Select(t => (System.Convert.ToInt32(t.Set[^4..], 16), t.Music, t.Fourth)).ToList();
        // Keyed by argument, so duplicate arguments make ToDictionary throw.
        var script = sound.Script.ToDictionary(t => t.Argument, t => System.Convert.ToInt32(t.Set[^4..], 16));
        var songs = sound.Songs
            .Select(t => (t.Id, t.Music, System.Convert.ToInt32(t.Set[^4..], 16))).ToList();
        return new SoundTables(description, script, songs);
    }

    public void Step(Pad pad = 0)
    {
        // Captured before stepping, so the life top-up and frame recording happen only for steps
        // that began in play.
        var wasInPlay = _flow.InPlay;
        _flow.Step(pad);
        _soundSteps++;
        // Every event is kept, and the last sheet load is remembered.
        foreach (var e in _flow.Sound.Events)
        {
            _soundEvents.Add(e);
            // Every event is buffered, but only the last Load or LoadDeferred event is remembered
            // for multi-step takes.
            if (e.Kind is SoundEventKind.Load or SoundEventKind.LoadDeferred) _lastSoundLoad = e;
        }
        if (!wasInPlay) return;
        // Held lives are restored after any loss, except on a demo ship.
        if (HoldLives && Run!.Ship.Lives < HeldLives && !Run.Ship.Demo)
        {
            Run.Ship.Lives = HeldLives;
            Run.Ship.DrawLives();
        }
        if (SideView) KeepSideFrame();
    }

    /// <summary>Records this step's frame view with its side view.</summary>
    private void KeepSideFrame()
    {
        // Steps without a side view frame add nothing to the history.
        if (Run!.SideViewFrame() is not { } side) return;
        var (x, y) = Run.ShownHorizontalScrolls;
        // The same horizontal scroll is passed for both horizontal positions. The history is then
        // trimmed to the longest lag plus one, which is 5 entries with the current constants,
        // dropping the oldest entry first.
        _sideHistory.Add((StageFrameView.From(Run, x, x, y, Run.ShownSprites, Run.StreamedShipFrame, Run.ShownGlowColour, Run.EnemyTileFrame), side));
        // The history keeps enough steps for the longest lag.
        if (_sideHistory.Count > Math.Max(Math.Max(LayerLag, ViewLag), MaxPictureLag) + 1)
                _sideHistory.RemoveAt(0);
    }

    /// <summary>
    /// Oldest entry first, newest last; HistoryAt counts lags back from the end.
    /// </summary>
    private readonly List<(StageFrameView Layers, SideViewFrame Side)> _sideHistory = [];
    /// <summary>
    /// Flooded stages lag both layers and view by 3 steps; other side stages use 2.
    /// </summary>
    private int LayerLag => Run!.Water is null ? SideLayerLag : 3;
    private int ViewLag => Run!.Water is null ? SideViewLag : FloodedLag;

    /// <summary>Step lags of the side view's layers and pictures, and the longest
    /// lag a picture may ask for.</summary>
    public const int SideLayerLag = 2, SideMode7Lag = 1, SideViewLag = 2, FloodedLag = 3, MaxPictureLag = 4;
    /// <summary>
    /// The lag is capped at MaxPictureLag and at the oldest entry: lag 7 with 3 entries reads index
    /// max(0, 3 - 1 - 4) = 0.
    /// </summary>
    public StageFrameView ViewSteps(int lag)
    {
        // An empty history first tries to record the current step.
        if (_sideHistory.Count == 0) KeepSideFrame();
        var (layers, side) = _sideHistory[Math.Max(0, _sideHistory.Count - 1 - Math.Min(lag, MaxPictureLag))];
        return layers with { Side = WithNewestStars(side) };
    }

    /// <summary>The side view with the newest step's stars.</summary>
    private SideViewFrame WithNewestStars(SideViewFrame side)
    {
        // Stars always come from the newest step, including the stage 6 stars when both frames
        // have a stage 6 part.
        var newest = _sideHistory[^1].Side;
        return side with { Stars = newest.Stars, Six = side.Six is { } six && newest.Six is { } six2 ? six with { Stars = six2.Stars } : side.Six };
    }

    /// <summary>
    /// During a boss rush in play the rush brightness caps the frame: frame 15 and rush 8 show 8.
    /// </summary>
    public StageFrameView View()
    {
        var frame = RawView();
        return Flow.InBossRush && Flow.InPlay && Flow.Rush.Brightness is { } b
            ? frame with { Brightness = Math.Min(frame.Brightness, b) }
            : frame;
    }

    private StageFrameView RawView()
    {
        if (SideView)
        {
            if (_sideHistory.Count == 0) KeepSideFrame();
            // The layers at the view lag, the side view at the layer lag, Mode 7 one step back.
            var (layers, _) = HistoryAt(ViewLag);
            // With entries a to e, e newest and no water, layers and side view come from c and
            // Mode 7 from d; with water the layers and side view come from b.
            return layers with { Side = WithNewestStars(HistoryAt(LayerLag).Side) with { Mode7 = HistoryAt(SideMode7Lag).Side.Mode7 } };
        }
        // Vertical stages read the live run, with no lag and no history.
        var (h1, v) = Run!.ShownHorizontalScrolls;
        return StageFrameView.From(Run, h1, h1, v, Run.ShownSprites, Run.StreamedShipFrame, Run.ShownGlowColour, Run.EnemyTileFrame);
    }

    /// <summary>
    /// Lags beyond the history's length fall back to the oldest entry.
    /// </summary>
    private (StageFrameView Layers, SideViewFrame Side) HistoryAt(int lag)
        => _sideHistory[Math.Max(0, _sideHistory.Count - 1 - lag)];

    /// <summary>
    /// The array order defines the stage index used by the flow, StartStage and the skip options.
    /// </summary>
    public static readonly string[] StageNames = ["stage1", "stage2", "stage3", "stage4", "stage5", "stage6"];

    /// <summary>
    /// One stage's parsed files and derived setup, built once by Data and shared by every run of
    /// that stage.
    /// </summary>
    private sealed class StageData
    {
        public required string Name { get; init; }
        public required StageFile Stage { get; init; }
        /// <summary>
        /// Null for side-scrolling stages, which carry their scroll data in Side.
        /// </summary>
        public ScrollFile Scroll { get; init; } = null!;
        public SideScrollFile? Side { get; init; }
        public required StageGrid[] Layers { get; init; }
        public required ScrollSetup Setup { get; init; }
        public required List<ScriptRecord> Records { get; init; }
        /// <summary>
        /// Tile loads keyed by script argument: each gives its first tile and the bytes to write
        /// there.
        /// </summary>
        public Dictionary<int, (int FirstTile, byte[] Tiles)>? GroundLoads { get; init; }
        public byte[]? Ground { get; init; }
    }
}
