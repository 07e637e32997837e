/*
 * Runs one stage a loop iteration at a time. Step first publishes what the previous iteration left
 * for display (scroll words, sprites, palette, glow). In play it then advances, in a fixed order,
 * the scroll and ground, the stage's own picture routine, the enemy bullets, ship, weapons, player
 * objects, enemies, script, palette loads, tile bookkeeping, collisions, effects and rank, and
 * sends sounds to the queue between these stages. During the fly-in only the scroll, ground, video
 * copies and script advance. The constructor hands one Rng, Offsets, Score, Ship, Sprites and
 * Effects to the player objects, enemy system and collisions, so all of them share that state.
 * Frame methods build renderer data from snapshots that are fetched again only when a version
 * counter moves.
 */
using Synolor.Core.Enemies;
using Synolor.Core.Objects;
using Synolor.Core.Player;
using Synolor.Core.Sound;

namespace Synolor.Core.Stage;

/// <summary>
/// One run through a stage, from the fade-in to GAME OVER: the background
/// scroll, the stage script and the routines that go with it.
/// </summary>
public sealed class StageRun
{
    /// <summary>
    /// Default palette request passed to the script reader on stages that are not side-view, when
    /// the caller gives none.
    /// </summary>
    public const int Stage1PaletteRequest = 8;
    /// <summary>
    /// Modulus for EnemyTileFrame, so the frame counts 0 to 12 and then wraps from 12 back to 0.
    /// </summary>
    public const int EnemyTileFrames = 13;
    /// <summary>
    /// Cap on the resolved sprite list and its owner list; any entries past 128 are dropped at the
    /// end of a play step.
    /// </summary>
    private const int HardwareSprites = 128;
    /// <summary>
    /// In deep water a random byte below 15 adds a drift effect, so roughly 15 steps in 256 get
    /// one.
    /// </summary>
    private const int DeepWaterChance = 15;
    /// <summary>
    /// Base angle of a deep-water drift; adding the random byte below 15 gives angles 188 to 202.
    /// </summary>
    private const int DeepWaterAngle = 188;
    /// <summary>
    /// Palette request under which Stage6Frame takes the hull's scroll values instead of the
    /// camera's.
    /// </summary>
    public const int Stage6HullRequest = 23;
    /// <summary>
    /// Palette request under which HorizontalScrolls uses half the half-word plus 256 for BG1 on
    /// stage 3.
    /// </summary>
    public const int Stage3SplitRequest = 25;

    private int _stageIndex;
    /// <summary>
    /// Count of palette glow-entry writes, taken right after the ship steps; GlowCovered compares
    /// against it to tell whether a later routine overwrote the ship's glow.
    /// </summary>
    private int _glowMark;
    /// <summary>
    /// Palette version of the last snapshot in ShownColours, so the palette is copied only when it
    /// has changed.
    /// </summary>
    private int _shownPaletteVersion;
    /// <summary>
    /// One-shot latch, so the HUD is cleared and redrawn only the first time the arena reports it
    /// moved.
    /// </summary>
    private bool _hudMoved;
    /// <summary>
    /// Number of the script's tile loads already applied to the band. It restarts at zero if the
    /// script's list becomes shorter.
    /// </summary>
    private int _bandLoads;
    /// <summary>
    /// Sprites resolved at the end of a play step. They become ShownSprites at the start of the
    /// next step.
    /// </summary>
    private IReadOnlyList<OamEntry> _drawn = Array.Empty<OamEntry>();
    private IReadOnlyList<SpriteOwner> _drawnOwners = Array.Empty<SpriteOwner>();
    /// <summary>
    /// Ship.Spawns as last seen; a change means a replacement ship appeared and the rank timer
    /// restarts.
    /// </summary>
    private int _spawns;
    /// <summary>
    /// Set when the ship reports game over, stage clear or demo end. From then on Mode returns it
    /// and Step does nothing beyond opening the sound frame.
    /// </summary>
    private StageMode? _ended;
    /// <summary>
    /// Pad as of the previous step, used to find buttons newly pressed this step.
    /// </summary>
    private Pad _lastPad;
    /// <summary>
    /// This run's own copy of the block table. LoadGround patches it in place, and the player
    /// objects and enemies hold the same array, so they see the patches.
    /// </summary>
    private byte[]? _groundTable;
    private readonly Stage3Colours? _colours3;
    /// <summary>
    /// Patches by script ground-load id: the offset into the block table and the bytes to copy
    /// there.
    /// </summary>
    private IReadOnlyDictionary<int, (int offset, byte[] data)>? _groundLoads;
    /// <summary>
    /// Built on the first lava routine call that has enemy tables, then reused.
    /// </summary>
    private BossRings? _bossRings;
    /// <summary>
    /// One-shot latch for re-seeding stage 6's camera when the scroll enters base phase 1.
    /// </summary>
    private bool _baseSwitched;
    /// <summary>
    /// Band snapshot cached with the band version it was taken at; see BandShown.
    /// </summary>
    private ushort[]? _bandShown;
    private int _bandShownVersion;
    /// <summary>
    /// BG1 map reader and width that SetBaseGround stores, for CatchUpGround to switch to in base
    /// phase 2.
    /// </summary>
    private (Func<int, int, ushort> mapEntry, int widthInTiles)? _baseGround;
    /// <summary>
    /// Set when the switch to the base ground has happened, so it happens once.
    /// </summary>
    private bool _onBaseGround;
    private (Func<int, int, ushort> mapEntry, int widthInTiles)? _baseBg2;
    /// <summary>
    /// Stage 6's cached plane snapshots. Each is tied to the ground object and version it came
    /// from, and the BG1 copy also to the patch version applied to it.
    /// </summary>
    private ushort[]? _six1;
    private ushort[]? _six2;
    private int _six1Version;
    private int _six2Version;
    private int _six1Patches;
    private SideViewGround? _six1Source;
    private SideViewGround? _six2Source;
    /// <summary>
    /// The SideGround change list seen when the stage 6 video copies started. If the ground's list
    /// is no longer this one, the copies are dropped.
    /// </summary>
    private List<(int, int)>? _six1Changes;
    /// <summary>
    /// Stage 6 window table cached with the version of the window it was built from.
    /// </summary>
    private byte[]? _six6Window;
    private int _six6WindowVersion;
    /// <summary>
    /// Cells erased by routines, keyed by map column and row. A value of 0 means the whole word was
    /// erased, and 0xFF00 means only the low byte was.
    /// </summary>
    private readonly Dictionary<(int x, int y), ushort> _bg1Cleared = new();
    /// <summary>
    /// Ground version last folded into the two cell dictionaries by ClearTiles.
    /// </summary>
    private int _groundVersionShown;
    /// <summary>
    /// Cells routines have painted, with the word written. A later erase removes or masks them.
    /// </summary>
    private readonly Dictionary<(int x, int y), ushort> _bg1Written = new();

    public StageScroll Scroll { get; }
    public ScriptReader Script { get; }
    public PadInput Input { get; }
    public Ship Ship { get; }
    public Player.Weapons Weapons { get; }
    /// <summary>
    /// One instance is handed to the player objects and the enemy system, and it is stepped once
    /// per play step before either of them moves.
    /// </summary>
    public SceneryOffsets Offsets { get; } = new();
    public HorizontalScroll HScroll { get; }
    public PlayerObjects Objects { get; }
    public EnemySystem Enemies { get; }
    public Stage1Types? Types { get; }
    public Stage2Types? Types2 { get; }
    /// <summary>Null until the stage index is set to stage 3 on a horizontal stage.</summary>
    public Stage3Types? Types3 { get; private set; }
    public Stage5Types? Types5 { get; private set; }
    public EffectList Effects { get; }
    public Collisions Collisions { get; }
    public Score Score { get; } = new();
    public Rank Rank { get; } = new();
    /// <summary>
    /// The one generator shared by the picture, player objects, effects, weapons and enemies. Their
    /// call order in Step therefore fixes the random sequence each one sees.
    /// </summary>
    public Rng Rng { get; }

    public int StageIndex
    {
        get => _stageIndex;
        set
        {
            _stageIndex = value;
            if (Ground is not null) Ground.BlankPastTop = value == 2;
            // Stage types for index 2 and index 4 are created once, only on stages that are not
            // side-view and have enemy tables, the first time the index is set to that value.
            if (value == 2 && !SideView && Types3 is null && Enemies.Tables is not null) Types3 = new Stage3Types(Enemies);
            if (value == 4 && !SideView && Types5 is null && Enemies.Tables is not null) Types5 = new Stage5Types(Enemies);
        }
    }
    /// <summary>
    /// Passed to the input reader and, each play step, to the rank calculation.
    /// </summary>
    public int RapidFire { get; }
    public int Difficulty { get; }
    public SpriteList Sprites { get; }

    /// <summary>The sprite lists the previous step left behind, at most 128
    /// entries.</summary>
    public IReadOnlyList<OamEntry> ShownSprites { get; private set; } = Array.Empty<OamEntry>();
    public IReadOnlyList<SpriteOwner> ShownSpriteOwners { get; private set; } = Array.Empty<SpriteOwner>();

    /// <summary>Which of the ship's flame frames sits in the streamed tile.
    /// It is taken on every other loop, once the ship has moved past its
    /// first frames.</summary>
    public int StreamedShipFrame { get; private set; }

    /// <summary>Which of the shared tile's thirteen frames the enemy sprites
    /// draw from. It advances on every other loop and holds while paused.</summary>
    public int EnemyTileFrame { get; set; }

    /// <summary>The glow colour on screen, or null while the ship has not
    /// written one.</summary>
    public ushort? ShownGlowColour { get; private set; }

    /// <summary>Whether the palette's glow entry has been written since the
    /// ship last stepped.</summary>
    public bool GlowCovered => Enemies.Palette.GlowEntryWrites != _glowMark
        && Enemies.Palette.Changed.ContainsKey(PaletteBuffer.GlowEntry);

    /// <summary>Palette RAM as the stage last uploaded it.</summary>
    public IReadOnlyDictionary<int, ushort> ShownColours { get; private set; } = new Dictionary<int, ushort>();

    /// <summary>
    /// Sprite count after the player objects step and before the enemies step, so it counts the
    /// bullet, ship and player sprites.
    /// </summary>
    public int PlayerSpriteCount { get; private set; }
    /// <summary>
    /// Sprite count after the enemy bullets have been drawn, which is where the ship's sprites
    /// begin.
    /// </summary>
    public int ShipSpriteStart { get; private set; }

    /// <summary>
    /// Copied into the enemy system before the bullets step and read back after the script step, so
    /// the script or enemies can change it during a step.
    /// </summary>
    public int SectionMode { get; set; }

    /// <summary>Runs in <see cref="Step"/> after the enemy bullets have
    /// stepped and before the ship steps.</summary>
    public Action? AfterEnemies { get; set; }

    /// <summary>Runs after every enemy has stepped.</summary>
    public Action? AfterEnemyLoop { get; set; }

    /// <summary>Runs immediately before the player's objects step, after the
    /// ship and its weapons have stepped.</summary>
    public Action? BeforePlayerObjects { get; set; }

    /// <summary>Runs before the collision checks.</summary>
    public Action? BeforeCollisions { get; set; }

    /// <summary>Determines the next step to be stepped.</summary>
    public StageMode Mode
        => _ended ?? (Scroll.Phase == ScrollPhase.Play ? StageMode.Play : StageMode.FlyIn);

    /// <summary>Whether the player has put the game on pause. A pause stops
    /// every routine; only the START press that takes it off gets through.</summary>
    public bool Paused { get; private set; }

    public SoundQueue Sound { get; set; } = new();

    /// <summary>Whether <see cref="Step"/> opens the sound queue's sound frame.</summary>
    public bool OwnsSoundStep { get; set; } = true;

    /// <summary>The sounds pushed when START puts the game on pause and takes
    /// it off.</summary>
    public const int PauseSound = 112, UnpauseSound = 113;

    /// <summary>Loop iterations since power-on.</summary>
    public long Steps { get; private set; }

    /// <summary>The loop counter.</summary>
    public ushort Clock { get; private set; }

    /// <summary>
    /// Sets the clock without stepping.
    /// </summary>
    public void SetClock(ushort clock) => Clock = clock;

    /// <summary>
    /// Wires the shared objects in dependency order. The scroll and script come first, then the
    /// side-view picture, player objects and weapons, the ship (spawned with the weapon slots), the
    /// enemy system, and last the collisions that need all of them. The per-stage type sets are
    /// built only when enemy tables are supplied.
    /// </summary>
    public StageRun(ScrollSetup scroll, IReadOnlyList<ScriptRecord> script, MotionTables tables,
        SpriteDefinitions sprites, ButtonMap? map = null, int rapidFire = 2,
        IReadOnlyList<ushort>? loadout = null, ushort lives = 3, ushort clock = 0, ushort random = 0,
        EnemyData? enemies = null, int difficulty = 1, Action<Ship>? beforeSpawn = null,
        int? paletteRequest = null, Stage4Water? water = null, Stage5Lava? lava = null,
        Stage6Picture? stage6 = null)
    {
        Six = stage6;
        Water = water;
        Lava = lava;
        Scroll = new StageScroll(scroll);
        HScroll = new HorizontalScroll { Range = scroll.HorizontalRange, Base = scroll.HorizontalBase };
        SideView = scroll.SideView;
        // Second argument worked through: difficulty 1 gives (2 << 14) − 1 = 32767, and difficulty
        // 0 gives 16383.
        Script = new ScriptReader(script,
            ((difficulty + 1) << 14) - 1,
            paletteRequest ?? (SideView ? 0 : Stage1PaletteRequest));
        Input = new PadInput(map, rapidFire);
        Clock = clock;
        Rng = new Rng(random);
        if (SideView)
        {
            Picture = new SideViewPicture();
            // The side-view picture is set up from the generator only when the stage has no water.
            if (water is null) Picture.SetUp(Rng);
            // Stage 6's stars are seeded with two 19-word zero arrays and the picture's star
            // speeds.
            stage6?.Stars.Seed(new ushort[19], new ushort[19], Picture.StarSpeeds);
            Script.Picture = Picture;
            Script.Water = water;
        }
        Objects = new PlayerObjects(tables, Rng, Offsets) { SideView = SideView };
        Effects = new EffectList(tables, Rng);
        Objects.Effects = Effects;
        Sprites = new SpriteList(tables, sprites);
        Objects.Sprites = Sprites;
        Weapons = new Player.Weapons(Objects, Rng, tables, loadout) { SideView = SideView };
        // Each equipped weapon in slot n draws from tile offset 32(n + 1).
        for (int i = 0; i < 3; i++)
        {
            // Only types 1 to 11 get an offset. Slot 0, 1 and 2 give offsets 32, 64 and 96, and
            // type 0 or 12 and above leave the table untouched.
            var type = Weapons.Slots[i];
            if (type is > 0 and < 12) Objects.WeaponTileOffsets[Weapons.Slots[i]] = (ushort)(32 * (i + 1));
        }
        Ship = new Ship(lives) { SpeedSetting = difficulty, SideView = SideView };
        // The callback sees the ship before it spawns, so it can change the ship before Spawn
        // takes the weapon slots.
        beforeSpawn?.Invoke(Ship);
        Ship.Spawn(Weapons.Slots);
        RapidFire = rapidFire;
        Difficulty = difficulty;
        // Without enemy data the system starts from empty kind, death and index lists with a count
        // of 16 and no tables.
        Enemies = new EnemySystem(enemies ?? new EnemyData(Array.Empty<EnemyKind>(), 16,
                Array.Empty<EnemyDeath>(), Array.Empty<int>(), Array.Empty<int>(), null),
            tables, Rng, Offsets, Score, Ship) { Sprites = Sprites, Difficulty = difficulty };
        // The ship's debris takes slots from the enemy system's first pool.
        Ship.DebrisPool = Enemies.PoolA;
        Objects.Ship = Ship;
        Objects.Enemies = Enemies;
        Script.CreateObject = Enemies.Create;
        Enemies.Scroll = Scroll;
        Enemies.HScroll = HScroll;
        Enemies.Script = Script;
        Enemies.Effects = Effects;
        Enemies.Players = Objects;
        Enemies.Picture = Picture;
        // The stage-start palette is loaded only on stages that neither are side-view nor scroll
        // horizontally, and only if the table exists.
        if (!SideView && scroll.HorizontalRange == 0 && enemies?.Tables?.ContainsKey("paletteStageStart") == true)
            Enemies.Palette.LoadItems(enemies.Table("paletteStageStart"));
        if (SideView) Enemies.UseSideView();
        // Stage 3's colour routine is built only when the stage scrolls horizontally and its
        // colour table exists.
        if (scroll.HorizontalRange != 0 && enemies?.Tables?.ContainsKey("colours3b") == true)
            _colours3 = new Stage3Colours(Enemies.Palette, enemies.Table("colours3b"));
        if (!SideView && enemies?.Tables is not null) Types = new Stage1Types(Enemies);
        if (SideView && enemies?.Tables is not null) Types2 = new Stage2Types(Enemies, stage6 is not null);
        if (stage6 is not null && enemies?.Tables is not null)
        {
            Types6 = new Stage6Types(Enemies) { StagePosition = () => Scroll.Bg1.StagePosition };
            Enemies.Camera6 = stage6.Camera;
        }
        if (water is not null && enemies?.Tables is not null)
        {
            Types4 = new Stage4Types(Enemies, Water);
            // The boss can stop rank advancing by setting the shared rank timer to −1.
            Types4.Boss.HoldRank = () => Rank.Timer = -1;
            Objects.WallTiles = enemies.Table("wallTiles4");
        }
        Collisions = new Collisions(Objects, Enemies, Ship, tables, Effects) { SideView = SideView };
        // Baseline spawn count, so the first spawn is not treated as a respawn in Step.
        _spawns = Ship.Spawns;
        Rank.Timer = Rank.GracePeriod;
    }

    /// <summary>Hands over this stage's ground and its block table.</summary>
    public void SetGround(Func<int, int, ushort> bg1MapEntry, int bg1FirstRowRead, int bg1HeightInTiles,
        IReadOnlyList<byte> groundTable, IReadOnlyDictionary<int, (int offset, byte[] data)>? groundLoads = null)
    {
        // Blanking past the top follows the stage index as it stands now; the StageIndex setter
        // keeps it in step afterwards.
        Ground = new StageGround(Scroll, bg1MapEntry, bg1FirstRowRead, bg1HeightInTiles) { BlankPastTop = _stageIndex == 2 };
        // Copied so that LoadGround's patches never touch the caller's list.
        _groundTable = [.. groundTable];
        _groundLoads = groundLoads;
        Objects.Ground = Ground;
        Objects.GroundTable = _groundTable;
        Enemies.Ground = Ground;
        Enemies.GroundTable = _groundTable;
    }

    /// <summary>
    /// Applies each ground load the script has requested this step by copying its bytes into the
    /// block table at its offset. Ids without a patch entry are skipped, and nothing happens until
    /// a ground with patches is set.
    /// </summary>
    private void LoadGround()
    {
        if (_groundTable is null || _groundLoads is null) return;
        foreach (int id in Script.GroundLoads)
        {
            if (_groundLoads.TryGetValue(id, out var load)) load.data.CopyTo(_groundTable, load.offset);
        }
    }

    /// <summary>This stage's ground, or null until <see cref="SetGround"/> is called.</summary>
    public StageGround? Ground { get; private set; }

    public bool SideView { get; }
    public SideViewPicture? Picture { get; }

    /// <summary>The frame the renderer needs, or null on the horizontal stages.</summary>
    public SideViewFrame? SideViewFrame()
    {
        // The first matching case wins. A plain side-view stage gets the picture's frame with the
        // boss's Mode 7 view and the band; a water stage gets the flooded frame; stage 6 gets its
        // own frame; otherwise the result is null.
        if (Water is null && Six is null && Picture is not null)
            return Picture.Frame(Scroll, Script.PaletteRequest) with
            {
                Mode7 = Types2?.Boss.Picture.View(),
                BandTilemap = BandShown()
            };
        if (Water is not null) return FloodedFrame();
        return Six is not null ? Stage6Frame() : null;
    }

    private SideViewFrame FloodedFrame()
    {
        // The BG1 tilemap comes from the video copy, which exists only after SetSideViewGround on
        // a water stage.
        SideViewFrame frame = Water!.Frame(Scroll);
        WaterPicture picture = frame.Water! with
        {
            Bg1Tilemap = Bg1Video?.Snapshot()
        };
        if (Types4 is not null && Script.PaletteRequest == 12)
        {
            var boss = Types4.Boss;
            frame = frame with { Bg1VScroll = boss.Bg1Vertical };
            picture = picture with
            {
                Bg1FirstLine = boss.IsDying ? WaterPicture.FirstLine : 0,
                Bg1EndLine = boss.Bg1Cut ? WaterPicture.BossCutLine : 224,
                Bg1Wave = boss.DeathWaveOn ? boss.DeathWave : null
            };
        }

        return frame with { Water = picture };
    }

    /// <summary>The BG1 tiles the flooded stage's routines have written.</summary>
    public Bg1VideoMemory? Bg1Video { get; private set; }

    public Stage4Water? Water { get; }
    public Stage5Lava? Lava { get; }
    /// <summary>Null outside stage 6, like <see cref="Water"/>.</summary>
    public Stage6Picture? Six { get; }
    /// <summary>Stage 6's own stage types, or null on the other stages.</summary>
    public Stage6Types? Types6 { get; }
    public Stage4Types? Types4 { get; }

    /// <summary>The band's snapshot, fetched only when the map has moved.</summary>
    private ushort[]? BandShown()
    {
        // The band is copied only when its version differs from the cached one; otherwise the
        // earlier array is returned.
        if (Band.Version != _bandShownVersion)
            (_bandShown, _bandShownVersion) = (Band.Snapshot(), Band.Version);
        return _bandShown;
    }

    /// <summary>The side-view ground, or null until it is set.</summary>
    public SideViewGround? SideGround { get; private set; }

    /// <summary>Stage 6's hull over both planes. Null until the ground is set.</summary>
    public HullGround? Hull { get; private set; }

    /// <summary>Stage 6's second plane, or null until the ground is set.</summary>
    public SideViewGround? Bg2Ground { get; private set; }

    public BandTilemap Band { get; } = new();

    /// <summary>The ground the planes switch to once the scroll reaches its
    /// base phase.</summary>
    public void SetBaseGround(Func<int, int, ushort> bg1MapEntry, int bg1WidthInTiles,
        Func<int, int, ushort>? bg2MapEntry = null, int bg2WidthInTiles = 0)
    {
        _baseGround = (bg1MapEntry, bg1WidthInTiles);
        _baseBg2 = bg2MapEntry is not null ? (bg2MapEntry, bg2WidthInTiles) : null;
    }

    /// <summary>The second plane's base ground, or null before the base phase.</summary>
    public SideViewGround? BaseBg2 { get; private set; }

    /// <summary>
    /// Runs only in base phase 2 and only if a second-plane base ground was given. On first use it
    /// builds the base plane and continues from the current second plane at 960, and then catches
    /// it up to the scroll's fetch position on each call.
    /// </summary>
    private void CatchUpBaseBg2()
    {
        if (Scroll.BasePhase != 2 || _baseBg2 is not { } baseBg2) return;
        if (BaseBg2 is null)
        {
            BaseBg2 = new SideViewGround(baseBg2.mapEntry, baseBg2.widthInTiles, 8);
            if (Bg2Ground is not null) BaseBg2.Continue(Bg2Ground, 960);
        }

        BaseBg2.CatchUp(Scroll.Bg2Fetched, 0);
    }

    private SideViewFrame Stage6Frame()
    {
        var six = Six!;
        // Under request 23 BG1's vertical value is the quarter word and BG2's is the stage 6
        // types' height. Otherwise both come from the camera, with BG1 one less than the camera
        // value.
        bool hull = Script.PaletteRequest == Stage6HullRequest;
        int bg1 = hull ? HScroll.Quarter : six.Camera.Bg1V - 1;
        int bg2 = hull ? Types6?.Height0604 ?? 0 : six.Camera.Bg2V;
        // In base phase 2 the second plane is the base plane once it exists.
        SideViewGround? second = Scroll.BasePhase == 2 && BaseBg2 is not null ? BaseBg2 : Bg2Ground;
        // A fresh snapshot is taken when the ground object is replaced or its version moves. The
        // patch count is reset so every patch is applied again to the new array.
        if (SideGround is not null && (!ReferenceEquals(SideGround, _six1Source) || SideGround.Version != _six1Version))
        {
            (_six1, _six1Source, _six1Version) = (SideGround.Snapshot(), SideGround, SideGround.Version);
            _six1Patches = 0;
        }
        // Patches go into a clone, so the array handed out by the previous call is not changed
        // under its user.
        if (_six1 is not null && Types6 is { } six1 && six1.Bg1PatchVersion != _six1Patches)
        {
            int patches = six1.Bg1PatchVersion;
            _six1 = (ushort[])_six1.Clone();
            foreach (var (word, piece) in Types6.Bg1Patches)
                _six1[(word >> 5 & 31) * 64 + (word >> 10 & 1) * 32 + (word & 31)] = piece;
            _six1Patches = patches;
        }
        if (second is not null && (!ReferenceEquals(second, _six2Source) || second.Version != _six2Version))
            (_six2, _six2Source, _six2Version) = (second.Snapshot(), second, second.Version);
        // While both video copies are live they take the place of the ground snapshots.
        if (Six1Video is not null && Six2Video is not null)
            (_six1, _six2) = (Six1Video.Snapshot(), Six2Video.Snapshot());
        int route = Script.StageRoutine;
        // Star words are passed only for routes 1, 2 and 5.
        int[]? stars = route is 1 or 2 or 5
            ? [.. six.Stars.Whole.Select(w => (int)w)]
            : null;
        // The split applies only on route 2 before the base phase. It clears the two flags and
        // makes the default main screen 20 instead of 23.
        bool splitRegion = route == 2 && Scroll.BasePhase == 0;
        // The width value is 256 from base phase 1 on and 512 before. Subtract takes c =
        // fixedColour >> 4 and forms c >> 1 | c << 5 | c << 10; fixedColour 0x40 gives c = 4 and 2
        // + 128 + 4096 = 4226. A nonzero boss main screen replaces the default.
        var result = new Stage6View(_six1 ?? new ushort[4096], SideGround?.Rows ?? 64,
            _six2, second?.Rows ?? 64, Scroll.BasePhase >= 1 ? 256 : 512,
            !splitRegion, !splitRegion, stars)
        {
            Subtract = route == 5 && six.FixedColourWrites is int fixedColour
                ? fixedColour >> 4 >> 1 | (fixedColour >> 4) << 5 | (fixedColour >> 4) << 10
                : 0,
            Window = route == 5 && Types6 is not null
                ? Stage6WindowTable()
                : null,
            Main = Types6?.BossScreen.Main is int main && main != 0 ? main
                : !splitRegion ? 23 : 20,
            Sub = Types6?.BossScreen.Sub ?? 0,
            Maths = Types6?.BossScreen.Maths ?? 0,
            Bg1Wave = Types6?.Bg1Wave,
            Laser = LaserBeam(route),
            Flash = Types6?.FlashWindow is { } flash
                ? ([.. flash], Types6.FlashColour) : null,
        };
        // Requests 1 and 2 add a fixed BG1 band: (64, 153) for request 1 and (32, 184) for request
        // 2, using the quarter word and height, each masked to 0–1023.
        Bg1Band? fixedRegion = Script.PaletteRequest is 1 or 2 && Types6 is not null
            ? new Bg1Band(Script.PaletteRequest == 1 ? 64 : 32,
                Script.PaletteRequest == 1 ? 153 : 184,
                HScroll.Quarter & 1023, Types6.Height0604 & 1023, false)
            : null;
        // Every scroll value is masked to 0–1023, so 1030 is sent as 6.
        return new SideViewFrame(Scroll.Bg1.Position & 1023, bg1 & 1023,
            Scroll.Bg2.Position & 1023, bg2 & 1023, null, false, fixedRegion, null) { Six = result };
    }

    /// <summary>The beam's two lanes, its cut range and cover colour, or null
    /// while no beam is on.</summary>
    private (int firstLine, int lineCount, int firstLane, int lastLane, int colour)? LaserBeam(int gate)
    {
        // No beam without stage 6 types, while the laser is off, on route 5 or outside base phase
        // 0.
        if (Types6 is not { } six) return null;
        var laser = six.Laser;
        if (!laser.On || gate == 5 || Scroll.BasePhase != 0) return null;
        // The low byte of Lanes is the first lane and the high byte is the last.
        int firstLane = laser.Lanes & 255, lastLane = laser.Lanes >> 8;
        // A zero middle line, half-width or line count, or lanes in reverse order, means there is
        // nothing to draw.
        if (laser.MiddleLine == 0 || laser.NegatedHalfWidth == 0 || laser.LineCount == 0
            || firstLane > lastLane) return null;
        // The first line is the middle line plus the negated half-width, so middle 100 with −8
        // starts at 92.
        return (laser.MiddleLine + laser.NegatedHalfWidth, laser.LineCount, firstLane, lastLane, 0x3DE0);
    }

    /// <summary>Stage 6's copies of its two planes. Null until the ground is
    /// set, and again once the copies have lost track of the planes.</summary>
    public Bg1VideoMemory? Six1Video { get; private set; }
    public Bg1VideoMemory? Six2Video { get; private set; }

    /// <summary>
    /// Keeps the stage 6 video copies in step with both planes and overlays the hull picture writes
    /// when pieces is true, which it is only in play. In base phase 2 the ground's changes go to
    /// the stage types to drop overlapping BG1 patches, and the list is emptied.
    /// </summary>
    private void CopySixVideo(bool pieces)
    {
        if (Scroll.BasePhase == 2
            && SideGround?.Changes is { Count: > 0 } changes)
        {
            Types6?.DropBg1Patches(changes);
            changes.Clear();
        }
        if (Six1Video is null || Six2Video is null || SideGround is null || Bg2Ground is null) return;
        // The first call records the change list. Once the base phase leaves 0 or the list is
        // replaced, both copies are dropped and change tracking is switched off, and nothing in
        // this class builds them again; Stage6Frame then uses the snapshots.
        if (Scroll.BasePhase != 0 || !ReferenceEquals(SideGround.Changes, _six1Changes ??= SideGround.Changes))
        {
            Six1Video = null;
            Six2Video = null;
            Bg2Ground.Changes = null;
            // The BG1 list is cleared only if it is still the recorded one, so a replacement list
            // stays in place.
            if (ReferenceEquals(SideGround.Changes, _six1Changes)) SideGround.Changes = null;
            return;
        }
        Six1Video.Copy(SideGround);
        Six2Video.Copy(Bg2Ground);
        if (!pieces) return;
        foreach (var (word, piece) in Enemies.HullPictureWrites[0])
            Six1Video.Write(word, piece);
        foreach (var (word, piece) in Enemies.HullPictureWrites[1])
            Six2Video.Write(word, piece);
    }

    private byte[] Stage6WindowTable()
    {
        var window = Types6!.Window;
        // The window table is rebuilt only when the window's version moves.
        if (_six6Window is null || window.Version != _six6WindowVersion)
            (_six6Window, _six6WindowVersion) = (window.Table(), window.Version);
        return _six6Window;
    }

    /// <summary>Fetches the ground the step has scrolled over, switching to
    /// the base ground once the scroll reaches its base phase.</summary>
    private void CatchUpGround(int request)
    {
        // On the first step in base phase 2 the old ground is finished up to the fetch position at
        // the base. The base ground starts with an empty change list, continues from the old
        // ground, and replaces it for the enemies and player objects. That step does no other
        // catch-up.
        if (_baseGround is { } baseGround && SideGround is not null && Scroll.BasePhase == 2 && !_onBaseGround)
        {
            _onBaseGround = true;
            SideGround.CatchUp(Scroll.Bg1FetchedAtBase, request);
            var ground = new SideViewGround(baseGround.mapEntry, baseGround.widthInTiles, 8) { Changes = [] };
            ground.Continue(SideGround, Scroll.Bg1Fetched);
            SideGround = Enemies.SideGround = ground;
            Objects.Ground = Enemies.Ground = ground;
            return;
        }
        // After the switch, or before any base ground is given, the current ground catches up to
        // the scroll's fetch position.
        SideGround?.CatchUp(Scroll.Bg1Fetched, request);
    }

    public void SetSideViewGround(Func<int, int, ushort> bg1MapEntry, int bg1WidthInTiles,
        IReadOnlyList<byte> groundTable, int metatileRows = 8, IReadOnlyDictionary<int, (int offset, byte[] data)>? groundLoads = null,
        Func<int, int, ushort>? bg2MapEntry = null, int bg2WidthInTiles = 0)
    {
        // Water stages keep a BG1 video copy and record ground changes. Stage 6 adds a second
        // plane, change lists on both planes, two video copies and a hull over both.
        SideGround = new SideViewGround(bg1MapEntry, bg1WidthInTiles, metatileRows);
        if (Water is not null)
        {
            Bg1Video = new Bg1VideoMemory();
            SideGround.Changes = [];
        }
        Enemies.SideGround = SideGround;
        _groundTable = [.. groundTable];
        _groundLoads = groundLoads;
        Objects.Ground = SideGround;
        Objects.GroundTable = _groundTable;
        Enemies.Ground = SideGround;
        Enemies.GroundTable = _groundTable;
        if (Six is not null)
        {
            // Without a second map reader, every second-plane cell reads 0.
            Bg2Ground = new SideViewGround(bg2MapEntry ?? ((_, _) => (ushort)0), bg2WidthInTiles, metatileRows);
            SideGround.Changes = [];
            Bg2Ground.Changes = [];
            Six1Video = new Bg1VideoMemory();
            Six2Video = new Bg1VideoMemory();
            Hull = new HullGround(SideGround, Bg2Ground, _groundTable, () => Scroll.Bg1.Position, () => HScroll.Quarter, () => Scroll.Bg2.Position, () => Types6?.Height0604 ?? 0);
        }
    }

    /// <summary>The ground cells the routines have erased (read back 0) and
    /// painted (the routine's word), by map column and row.</summary>
    public IReadOnlyDictionary<(int x, int y), ushort> Bg1Cleared => _bg1Cleared;
    public IReadOnlyDictionary<(int x, int y), ushort> Bg1Written => _bg1Written;
    public int Bg1WrittenVersion { get; private set; }

    /// <summary>
    /// Folds three sources into the cleared and written cell maps: the ground's own erases and
    /// writes when its version moved, the enemies' picture writes, and zero-piece tile writes. Each
    /// write is mapped to a map row, and words whose row MapTileRow cannot place are skipped.
    /// Bg1WrittenVersion moves once for each source that changed anything, up to three times a
    /// step.
    /// </summary>
    private void ClearTiles()
    {
        if (Ground is null) return;
        if (Ground.Version != _groundVersionShown)
        {
            foreach (var cell in Ground.Erased)
            {
                _bg1Cleared[cell] = 0;
                _bg1Written.Remove(cell);
            }
            foreach (var (cell, word) in Ground.Written) _bg1Written[cell] = word;
            _groundVersionShown = Ground.Version;
            Bg1WrittenVersion++;
        }
        foreach (var (word, piece) in Enemies.PictureWrites)
        {
            var (x, y) = TilemapCell(word);
            if (Ground.MapTileRow(x, y) is int mapRow)
                _bg1Written[(x, mapRow)] = piece;
        }
        if (Enemies.PictureWrites.Count > 0) Bg1WrittenVersion++;
        bool wrote = false;
        foreach (var (word, length, piece) in Enemies.TileWrites)
        {
            // Only zero-piece writes count as erases; other tile writes are ignored here.
            if (piece != 0) continue;
            // Length is in bytes, so one word covers two. Length 5 clears word and word+1 in full
            // and only the low byte of word+2, because there 2·2+1 = 5 is not below 5.
            for (int i = 0; 2 * i < length; ++i)
            {
                int w = word + i & 4095;  // 64 rows of Bg1's 128-word width
                var (x, y) = TilemapCell(w);
                if (Ground.MapTileRow(x, y) is not int mapRow) continue;
                ushort half = (ushort)(2 * i + 1 < length ? 0 : 0xFF00);  // a lone last byte leaves the high byte
                // A cell erased for the first time stores its mask, and later erases AND into it,
                // so 0xFF00 followed by 0 leaves 0.
                _bg1Cleared[(x, mapRow)] = _bg1Cleared.TryGetValue((x, mapRow), out var was) ? (ushort)(was & half) : half;
                if (_bg1Written.TryGetValue((x, mapRow), out var w0))
                {
                    // Painted cells are removed when fully erased or masked to their high byte
                    // otherwise; either way the version moves.
                    if (half == 0) _bg1Written.Remove((x, mapRow));
                    else _bg1Written[(x, mapRow)] = (ushort)(w0 & half);
                    wrote = true;
                }
            }
        }
        if (wrote) Bg1WrittenVersion++;
    }

    /// <summary>The map cell a tilemap word lies in. Bit 10 moves x by 32
    /// (y on stage 5) and bit 11 moves y by 32.</summary>
    private (int x, int y) TilemapCell(int word) => StageIndex == 4
        ? (word & 31, (word >> 5 & 31) + ((word & 0x400) != 0 ? 32 : 0))
        : ((word & 31) + ((word & 0x400) != 0 ? 32 : 0), (word >> 5 & 31) + ((word & 0x800) != 0 ? 32 : 0));

    /// <summary>
    /// The backgrounds' horizontal scroll pair.
    /// </summary>
    public (int bg1, int bg2) HorizontalScrolls => SideView
        ? ((int)Scroll.Bg1.Position, (int)Scroll.Bg2.Position)
        : (Types3 is not null && SectionMode == 0x92 ? Types3.MidBoss.Horizontal
            : Types3 is not null && Script.PaletteRequest == Stage3SplitRequest ? (HScroll.Half >> 1) + 256
            : HScroll.Bg1(Script.PaletteRequest), HScroll.Bg2);

    /// <summary>The horizontal pair as it stood when the step began.</summary>
    public (int bg1, int bg2) ShownHorizontalScrolls { get; private set; }

    /// <summary>Scroll.Bg1.Position as it stood when the step began.</summary>
    public ushort ShownBg1Position { get; private set; }

    /// <summary>The horizontal quarter word as it stood when the step began;
    /// zero once stage 5's boss has sunk.</summary>
    public ushort ShownQuarter { get; private set; }

    /// <summary>Stage 6's script-side picture routines, before the copies.</summary>
    private void StepStage6()
    {
        // Route 0 does nothing. Route 1 runs the star field, the camera and the first colour gate,
        // and in section 0x95 also the hulls, a pulsing blend and a sound every 16 clocks. Other
        // routes run the fade on 5, the stars except on 4, the scroll's stage 6 routine and the
        // later colour step.
        int route = Script.StageRoutine;
        if (route == 0) return;
        var six = Six!;
        // Palette work is skipped when there are no enemy tables.
        var palette = Enemies.Data.Tables is null ? null : Enemies.Palette;
        if (route == 1)
        {
            six.Stars.Step();
            if (SectionMode == 0x95) Types6?.StepHulls();
            if (SectionMode == 0x95 && palette is not null)
            {
                // b is twice the clock's low byte, kept to 8 bits and folded above 0x7F: clock
                // 0x30 gives 0x60, and clock 0x50 gives 0xA0, which folds to 0x5F.
                int b = (Clock & 0xFF) << 1 & 0xFF;
                Enemies.Blend(0x8538, (b & 0x80) != 0 ? b ^ 0xFF : b);
            }
            if (SectionMode == 0x95 && (Clock & 0xF) == 0) Enemies.Sounds.Add(0x3B);
            // The camera steps from the ship's Y and moves the ship by the result.
            Ship.MoveWithCamera(six.Camera.Step(Ship.Y));
            if (palette is not null) six.Colours.Gate1(palette);
            return;
        }
        if (route == 5)
        {
            ushort fixedHalf = HScroll.Quarter;
            // The fade updates the quarter word through the reference and can hand over to another
            // route.
            int nextRoute = six.Fade(SectionMode, ref fixedHalf);
            HScroll.Quarter = fixedHalf;
            if (nextRoute != 5) Script.SetStageRoutine(nextRoute);
        }
        else if (route == 3)
            Script.SetStageRoutine(4);
        if (route != 4)
            six.Stars.Step();
        Scroll.Stage6Routine(route);
        if (palette is not null) six.Colours.Later(palette);
    }

    /// <summary>
    /// Each call is one loop iteration. Values that describe the screen are published before
    /// anything moves, because what is shown is still the previous iteration's output. Only Step
    /// advances the clock, and a pause undoes that advance.
    /// </summary>
    public void Step(Pad pad)
    {
        // The sound frame opens even after the run has ended.
        if (OwnsSoundStep) Sound.BeginStep();
        if (_ended is not null) return;

        // The scroll words, palette and sprites shown are still the previous step's.
        ShownHorizontalScrolls = HorizontalScrolls;
        ShownBg1Position = Scroll.Bg1.Position;
        // Reads zero on stage 5 in section 91 after the boss has sunk; otherwise it is the quarter
        // word.
        ShownQuarter = Types5 is not null && Enemies.SectionMode == 91 && Types5.Boss.Sunk ? (ushort)0 : HScroll.Quarter;
        ShownSprites = _drawn;
        ShownSpriteOwners = _drawnOwners;
        // If the ship wrote a glow, the palette's entry is shown when something wrote it after the
        // ship stepped; otherwise the ship's own colour is shown.
        ShownGlowColour = Ship.GlowWritten ? (GlowCovered ? Enemies.Palette.Changed[PaletteBuffer.GlowEntry] : Ship.GlowColour) : null;
        if (Enemies.Palette.Version != _shownPaletteVersion)
            (ShownColours, _shownPaletteVersion) = (Enemies.Palette.Snapshot(), Enemies.Palette.Version);
        // Uses the clock before its increment: even clocks take the flame frame and odd clocks
        // advance the tile frame, both only once the ship is past frame 1 and not paused.
        if (!Paused && Ship.Frame > 1 && (Clock & 1) == 0) StreamedShipFrame = Ship.Frame;
        if (!Paused && Ship.Frame > 1 && (Clock & 1) == 1)
            EnemyTileFrame = (EnemyTileFrame + 1) % EnemyTileFrames;
        // Steps counts every call, paused ones included, while Clock is wound back on pause.
        Steps++;
        Clock++;
        // Only buttons down now and up on the previous call count, so holding START toggles the
        // pause once.
        Pad pressed = pad & ~_lastPad;
        _lastPad = pad;

        if (Mode == StageMode.Play)
        {
            // Demo ships cannot pause. Unpausing is always allowed, but pausing needs a finished
            // fade and a ship that is not leaving.
            if (!Ship.Demo && (pressed & Pad.Start) != 0
                && (Paused || (Scroll.FadeComplete && !Ship.Leaving)))
            {
                Paused = !Paused;
                Sound.Push(Paused ? PauseSound : UnpauseSound);
            }
            if (Paused)
            {
                // Clock isn't incremented when paused.
                Clock--;
                return;
            }

            Input.Step(pad);
            // Ground catch-up uses the palette request as it was before the scroll stepped.
            int requestBeforeStep = Script.PaletteRequest;
            Scroll.Step();
            CatchUpGround(requestBeforeStep);
            // The second plane catches up until base phase 2, when CatchUpBaseBg2 takes over.
            if (Scroll.BasePhase != 2) Bg2Ground?.CatchUp(Scroll.Bg2Fetched, 0);
            CatchUpBaseBg2();
            // In section 0xA5 the column just fetched is copied into the band.
            if (SideGround is not null && SectionMode == 0xA5)
                Band.CopyColumn(Scroll.Bg1FetchPosition, SideGround);

            Ship.HudIcons.Step(Ship.Slot);
            // Cleared before the stage routines, which may add blends for this step.
            Enemies.PaletteBlends.Clear();

            // Only the first matching branch runs: water, stage 6, side-view picture, lava,
            // horizontal, then vertical. A water stage on route 0 falls through to the later
            // branches. The lava branch runs whatever the route, and passes no rings when there
            // are no enemy tables.
            int route = Script.StageRoutine;
            if (route != 0 && Water is not null)
            {
                // The water routine moves a copy of the ship's Y, and the ship then follows it
                // through MoveWithCamera.
                ushort wordY = Ship.Y;
                Water.StageRoutine(route, ref wordY, Scroll.Bg2.Position,
                    Enemies.Data.Tables is not null ? Enemies.Palette : null);
                if (Water.SplashWanted) Types4?.MakeSplash(Ship.X, Water.SplashLine);
                if (Water.DeepWater)
                {
                    int drift = Rng.Next() & 255;
                    if (drift < DeepWaterChance) Effects.Drift(Ship.X, Ship.Y, DeepWaterAngle + drift);
                }
                Ship.MoveWithCamera(wordY);
            }
            else if (Six is not null) StepStage6();
            else if (route != 0 && Picture is not null) Picture.StageRoutine(route, Rng,
                Script.PaletteRequest, Enemies.BandTable, 0,
                Enemies.Data.Tables is not null ? Enemies.Palette : null,
                Enemies.Data.Tables is not null ? Enemies.Data.Table("colours2") : null,
                Clock);
            else if (Lava is not null) Lava.StageRoutine(route, Scroll.Bg1.Position,
                Scroll.Bg2.Position, HScroll.Half,
                Enemies.Data.Tables is not null ? Enemies.Palette : null,
                Enemies.Data.Tables is null
                    ? null
                    : _bossRings ??= new BossRings(Enemies.Data.Table("ringD079"), Enemies.Data.Table("ringD0BB"),
                        Enemies.Data.Table("ringCDD1"), Enemies.Data.Table("ringCDD7")));
            else if (route != 0 && HScroll.Range != 0)
            {
                // On horizontal stages route 2 skips re-centring the scroll on the ship.
                if (route != 2) HScroll.Centre(Ship, Script.PaletteRequest);
                _colours3?.Step(route);
            }
            else if (route != 0)
            {
                if (Enemies.Shade != 0)
                    Enemies.Blend(0x852E, Enemies.Shade);
                if (SectionMode == 0x2C)
                {
                    // Only the clock's low 6 bits survive the shift, so the blend rises and falls
                    // over 64 clocks: clock 0x1F gives 0x7C, and clock 0x30 gives 0xC000, which
                    // folds to 0x3F.
                    int hue = (Clock & 0xFF) << 10 & 0xFFFF;
                    if ((hue & 0x8000) != 0) hue ^= 0xFFFF;
                    Enemies.Blend(0x8542, hue >> 8);
                    Enemies.Blend(0x854E, hue >> 8);
                }
                HScroll.Centre(Ship, Script.PaletteRequest);
            }

            // In section 0x7E on a water stage, BG1's position is reset to its stage position.
            if (Water is not null && SectionMode == 0x7E) Scroll.Bg1.SetPosition(Scroll.Bg1.StagePosition);

            // The offsets take plane positions and vertical values from the water, the stage 6
            // camera or the side-view picture, or on horizontal stages the horizontal pixels with
            // both plane positions. The last flag is true only on horizontal stages.
            if (Water is not null) Offsets.Step(Scroll.Bg1.Position, Water.Bg1V, Water.Bg2V,
                SectionMode, false);
            else if (Six is not null) Offsets.Step(Scroll.Bg1.Position, Six.Camera.Bg1V, Six.Camera.Bg2V,
                SectionMode, false);
            else if (SideView) Offsets.Step(Scroll.Bg1.Position, 0, Picture!.Bg2VScroll,
                SectionMode, false);
            else
                Offsets.Step(HScroll.Pixels, Scroll.Bg1.Position, Scroll.Bg2.Position,
                    SectionMode, true);

            // Everything below sees only this step's sprites.
            Sprites.Clear();

            // Hands the enemy system this step's scroll, clock, pad and stage index before any
            // enemy routine runs.
            Enemies.ResetPointers();
            Enemies.ScrollPixels = SideView ? Scroll.Bg1.Position : HScroll.Pixels;
            // Water BG1 vertical first, then the stage 6 camera, then 0 on other side-view stages,
            // else BG1's position.
            Enemies.ScrollPosition = Water?.Bg1V ?? Six?.Camera.Bg1V ?? (SideView ? (ushort)0 : Scroll.Bg1.Position);
            Enemies.ScrollHalf = HScroll.Half;
            Enemies.Clock = Clock;
            Enemies.PadDirections = (ushort)((ushort)Input.Word & 0x0F00);
            Enemies.PadWord = (ushort)Input.Word;
            // Fire buttons come from the button map; the pad word above is the input reader's
            // processed word.
            Enemies.FireButton = (ushort)Input.Map.Fire;        // live buttons, not the shot bit word
            Enemies.SecondFireButton = (ushort)Input.Map.SecondFire;
            Enemies.StageIndex = StageIndex;

            // Words added since the last drain, such as the stage 6 route's, are sent first. The
            // list is then emptied and the counter reset, so no word is sent twice.
            TakeSounds(); Enemies.Sounds.Clear(); _soundsTaken = 0;
            // Per-step transients.
            Enemies.PaletteCopies.Clear();
            Enemies.TileWrites.Clear();
            Enemies.TilemapPieces.Clear();
            Enemies.PictureWrites.Clear();
            Enemies.HullPictureWrites[0].Clear();
            Enemies.HullPictureWrites[1].Clear();
            Enemies.BandTileWrites.Clear();
            Enemies.PaletteGlows.Clear();
            Types2?.Boss.Picture.BeginStep();
            Enemies.SectionMode = SectionMode;
            Enemies.StepBullets();
            AfterEnemies?.Invoke();
            // Marks where the ship's sprites begin.
            ShipSpriteStart = Sprites.Count;
            TakeSounds();
            Ship.StageIndex = StageIndex;
            Ship.Step(Input.Word, Weapons.Slots, Objects, Rng);
            // Taken after the ship's own glow write, so only later writes count as covering it.
            _glowMark = Enemies.Palette.GlowEntryWrites;
            TakeList(Ship.Sounds);
            // A changed spawn count means a replacement ship, which restarts the rank grace
            // period.
            if (Ship.Spawns != _spawns)
            {
                _spawns = Ship.Spawns;
                Rank.Timer = Rank.GracePeriod;  // the replacement ship restarts the rank timer
            }
            Sprites.SetOwner(SpritePool.Ship, 0, 0);
            // Side-view ships draw flat at Y's high byte, with the flame at the full Y; horizontal
            // stages use the ship drawer.
            if (Ship.Visible && SideView)
            {
                Sprites.DrawFlatAll(Ship.Definition, Ship.X, Ship.Y >> 8);
                if (Ship.Flame) Sprites.DrawSmallFlat(Ship.FlameDefinition, Ship.X, Ship.Y, false);
            }
            else if (Ship.Visible) Sprites.DrawShip(Ship.Definition, Ship.X, Ship.Y);
            // While the ship is ending the stage and not yet cleared, the scroll fades with
            // StageEnd divided by 16.
            if (Ship.StageEnd != 0 && !Ship.StageCleared)
                Scroll.FadeOut(Ship.StageEnd >> 4);

            Weapons.Step(Ship, Input, pad, Clock);
            TakeList(Weapons.Sounds);
            BeforePlayerObjects?.Invoke();
            Objects.WaterCamera = Water?.Bg1V;
            // The hull is handed over only in section 0x95 and withdrawn otherwise.
            Objects.Hull = Enemies.Hull = SectionMode == 0x95 ? Hull : null;
            // Fire held comes from the raw pad, not the rapid-fire word.
            Objects.FireHeld = (pad & Input.Map.Fire) != 0;
            Objects.Step(Clock);
            TakeList(Objects.Sounds);
            PlayerSpriteCount = Sprites.Count;
            Enemies.StepEnemies();
            AfterEnemyLoop?.Invoke();
            // Band writes from this step's enemies are applied after every enemy has run.
            foreach (var (word, tile) in Enemies.BandTileWrites) Band.Write(word, tile);

            TakeSounds();
            Script.Step(Scroll);
            TakeScriptSounds();
            // A shorter load list means the script started a new one, so every load is replayed
            // from the first.
            if (_bandLoads > Script.TileLoads.Count) _bandLoads = 0;
            while (_bandLoads < Script.TileLoads.Count)
            {
                Band.TileLoad(Script.TileLoads[_bandLoads]);
                _bandLoads++;
            }
            // A script value here overrides the quarter word.
            if (Script.Register0602 is int quarter) HScroll.Quarter = (ushort)quarter;
            // The first step in base phase 1 on stage 6 re-seeds the camera from its own words and
            // clears the offsets' last position.
            if (Six is { Camera: var camera } && Scroll.BasePhase == 1 && !_baseSwitched)
            {
                _baseSwitched = true;
                camera.Seed(camera.Word58, camera.Word5A, 0, 0);
                Offsets.LastPosition = 0;
            }
            // Every kind-55 record in the first pool is freed; TakeScriptSounds pushes sound 0x3C
            // for the same request.
            if (Script.FreesType37)
            {
                foreach (ObjectRecord record in Enemies.PoolA.Slots)
                    if (record.Kind == 55) record.Free();
            }
            // Script overrides reach the enemy system first, and SectionMode then takes the enemy
            // system's value, whichever set it.
            if (Script.MainScreen is int mainScreen) Enemies.MainScreen = mainScreen;
            if (Script.SectionMode is int sectionMode) Enemies.SectionMode = sectionMode;
            SectionMode = Enemies.SectionMode;
            // The first time the arena reports a moved HUD, the band is cleared and the icons and
            // lives are redrawn.
            if (Picture is not null && Picture.Arena.HasFlag(ArenaSetup.HudMoved) && !_hudMoved)
            {
                _hudMoved = true;
                Band.ClearForHud();
                Ship.HudIcons.Redraw(Ship.Slot);
                Ship.DrawLives();
            }
            // Palette loads run in a fixed order: script lists, copy 87 if any copies were asked
            // for, single colours, then copy tables. Names use two upper-case hex digits, so list
            // 10 reads paletteList0A.
            if (Enemies.Data.Tables is not null)
            {
                foreach (int list in Script.PaletteLists)
                    Enemies.Palette.LoadItems(Enemies.Data.Table($"paletteList{list:X2}"));
                if (Script.ColourCopies > 0)
                    Enemies.Palette.LoadItems(Enemies.Data.Table("paletteCopy87"));
                foreach (var (index, colour) in Script.ColourWrites)
                    Enemies.Palette.Load(index, [colour]);
                foreach (int table in Script.ColourCopyTables)
                    Enemies.Palette.LoadItems(Enemies.Data.Table($"paletteCopy{table:X2}"));
            }
            // Runs after the enemies and script, so it sees every tile and picture write of the
            // step.
            ClearTiles();
            if (Bg1Video is not null)
            {
                // The water copy takes the ground first and then this step's picture writes on
                // top.
                Bg1Video.Copy(SideGround);
                foreach (var (word, piece) in Enemies.PictureWrites) Bg1Video.Write(word, piece);
            }
            CopySixVideo(true);
            BeforeCollisions?.Invoke();
            // In stage 6 section 0x95 the ship's ground test is off and the hull is used instead.
            Collisions.ShipGroundOff = Six is not null && SectionMode == 0x95;
            Collisions.Hull = Collisions.ShipGroundOff ? Hull : null;
            Collisions.Step(Clock, Offsets);
            TakeSounds();
            Weapons.StepAutoSwitch(Ship, Clock);
            TakeList(Weapons.Sounds);
            Effects.Step(Sprites);
            // Distance travelled is passed as its low 16 bits.
            Rank.Step(Weapons.Slots, (ushort)Scroll.Bg1.Travelled, Ship.Lives, StageIndex, RapidFire, Difficulty, Clock);
            Enemies.Rank = Rank.Value;
            // Resolved here but published as ShownSprites only at the start of the next step.
            _drawn = Sprites.Resolve(0);
            if (_drawn.Count > HardwareSprites) _drawn = _drawn.Take(HardwareSprites).ToArray();
            _drawnOwners = Sprites.Owners.Take(HardwareSprites).ToArray();
            LoadGround();
            Picture?.EndOfStep(Enemies.BandTable);
            TakeSounds();
            // Game over wins over stage clear, which wins over demo end, when more than one is
            // reported.
            if (Ship.GameOver) _ended = StageMode.GameOver;
            else if (Ship.StageCleared) _ended = StageMode.StageClear;
            else if (Ship.DemoOver) _ended = StageMode.DemoEnd;
            if (_ended is not null) Ship.LeavePlay();
        }
        else
        {
            // Fly-in steps move only the scroll, ground, video copies (without picture pieces) and
            // script. There is no ship, enemy, collision or pause handling, and no switch to the
            // base ground.
            int requestBeforeStep = Script.PaletteRequest;
            Scroll.Step();
            SideGround?.CatchUp(Scroll.Bg1Fetched, requestBeforeStep);
            if (Scroll.BasePhase != 2) Bg2Ground?.CatchUp(Scroll.Bg2Fetched, 0);
            if (Bg1Video is not null)
                Bg1Video.Copy(SideGround);
            CopySixVideo(false);
            Script.Step(Scroll);
            TakeScriptSounds();
            LoadGround();
        }
    }

    /// <summary>How many of the enemy sound words have been sent to the queue.</summary>
    private int _soundsTaken;

    /// <summary>The sound sets the script's sound requests load.</summary>
    public SoundTables SoundTables { get; set; } = SoundTables.None;

    /// <summary>Sends the enemy sound words the step has produced. Word -1
    /// resets the sound queue; words below -1 load a deferred set.</summary>
    private void TakeSounds()
    {
        // Index-based, so repeated calls within a step send only the new words. For example, −1
        // resets the queue and −65540 loads deferred set −65536 + 65540 = 4.
        while (_soundsTaken < Enemies.Sounds.Count)
        {
            int id = Enemies.Sounds[_soundsTaken];
            if (id == -1) Sound.Reset();
            else if (id < 0) Sound.LoadDeferred(-65536 - id);
            else Sound.Push(id);
            _soundsTaken++;
        }
    }

    /// <summary>Sends the sounds a routine has produced and empties its list.</summary>
    private void TakeList(List<int> sounds)
    {
        // Each sound is pushed in list order before the list is emptied for the routine's next
        // step.
        foreach (var sound in sounds) Sound.Push(sound);
        sounds.Clear();
    }

    private void TakeScriptSounds()
    {
        // Requested sets that the sound tables do not hold are skipped; loaded sets go in before
        // this step's script sounds are pushed.
        foreach (int request in Script.SoundSets)
            if (SoundTables.ScriptSets.TryGetValue(request, out var words))
                Sound.LoadDeferred(words);
        foreach (int sound in Script.Sounds) Sound.Push(sound);
        if (Script.FreesType37) Sound.Push(0x3C);
    }
}
