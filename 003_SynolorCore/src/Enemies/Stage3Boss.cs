/*
 * Runs the stage 3 boss as a set of handlers that the constructor registers with EnemySystem by
 * kind number. The structure sits in PoolB slot 0, and its Step walks a phase number in A through
 * arrival, two fades, two forms, destruction and sinking. In the form phases, Layer moves the boss
 * by changing the layer position and the horizontal scroll. Differences then turns that scroll
 * change into _deltaX/_deltaY, which every child object adds to its own position. Children keep
 * the structure's address in E and free themselves once its phase reaches 8. Picture changes go
 * into Tilemap through DrawList and are read through View, while colours go through the palette
 * fades.
 */
using System;
using System.Collections.Generic;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies;

/// <summary>
/// The stage 3 boss: the structure itself, its core and pods, the parts
/// circling it, the columns, the emitters and the guns with their shots.
/// </summary>
public sealed class Stage3Boss
{
    /// <summary>
    /// Kind numbers for PoolB objects; Type is registered both for Init and for Step, the others as
    /// enemy handlers.
    /// </summary>
    public const int Type = 65, Core = 93, Pod = 177, Part = 72, Spark = 69;
    public const int Blast = 171, Emitter = 181, Gun = 170, GunShot = 224;

    /// <summary>
    /// Bullet kinds, allocated from PoolA with Mode 3.
    /// </summary>
    public const ushort Debris = 21, Column = 31, ColumnPiece = 30, Shot = 19;

    /// <summary>
    /// PoolB slot of the structure; Init always writes the structure here, and Parent and
    /// ParentAddress read it back.
    /// </summary>
    private const int Boss = 0;

    /// <summary>
    /// Ticks LoadArt waits after requesting a tile load: 24 after the first request, 6 after the
    /// second, the latter counted down in WaitFade.
    /// </summary>
    private const int LoadSteps = 24, CopyDoneSteps = 6;

    /// <summary>
    /// Handed to the view; set to 1 and 2 around the first fade, to 6, 3, 4 and 2 around the
    /// second, and to 5 when the explosion ends.
    /// </summary>
    public int PictureMode { get; private set; }

    /// <summary>
    /// While on, View passes the _wave row offsets that Wave fills on each fade tick.
    /// </summary>
    public bool WaveOn { get; private set; }
    public int WaveAmplitude { get; private set; }

    /// <summary>
    /// Optional hook polled by LoadArt before its second load and by WaitFade before its fade. When
    /// it returns a value, waiting continues while its Source equals the phase in A (and, in
    /// WaitFade, its Mode is 82), replacing the tick countdown. When it is null or returns null,
    /// only the countdown decides.
    /// </summary>
    public Func<(int Source, int Mode)?>? OriginalBody { get; set; }
    /// <summary>
    /// Ranges from 1 to 16, set by Mosaic; reset to 1 by Init and when the structure is freed.
    /// </summary>
    public int MosaicSize { get; private set; } = 1;

    /// <summary>The boss picture at its PictureMode's offsets, or null before Init.</summary>
    public Stage3BossView? View()
        => Tilemap == null ? null
        : new Stage3BossView(Tilemap, TilemapVersion, PictureMode,
            WaveOn ? _wave : null, MosaicSize);

    /// <summary>Bumped whenever DrawList changes Tilemap in place.</summary>
    public int TilemapVersion { get; private set; }
    /// <summary>
    /// Holds 0x1000 cells, made by Init; DrawList masks each index to 12 bits so writes stay
    /// inside.
    /// </summary>
    public ushort[]? Tilemap { get; private set; }
    private readonly EnemySystem _e;
    private readonly IReadOnlyList<int> _table;
    private readonly IReadOnlyList<int> _perspective;
    private readonly IReadOnlyList<int> _partOrigins;

    /// <summary>
    /// The low byte is a fraction; the high byte, with _b0620 above it, forms the 16-bit layer
    /// position that Layer writes to Bg1.
    /// </summary>
    private ushort _y061E;

    private ushort _x0622;           // low 16 of the 32-bit horizontal scroll
    private ushort _x0624;           // high 16 of the same
    /// <summary>
    /// High byte of the layer position, taken from Bg1 in FadeIn; Layer never changes it.
    /// </summary>
    private byte _b0620;
    /// <summary>
    /// Signed 16-bit speeds added on each Layer call: _speedY to _y061E, _speedX to the 32-bit
    /// horizontal scroll.
    /// </summary>
    private ushort _speedY, _speedX;
    private ushort _lastPixels, _lastY;    // scroll values at the previous tick
    private ushort _deltaX, _deltaY;       // what this tick did, so the parts are carried along
    /// <summary>
    /// Running sums of the deltas, used as the moving base for the columns, emitters, guns and a
    /// part's reset position.
    /// </summary>
    private ushort _originX, _originY;
    /// <summary>
    /// The structure's Y before Flat; Step sets r.Y to Flat(_flatY) each tick.
    /// </summary>
    private ushort _flatY;
    /// <summary>
    /// _curve indexes VelocityBBAE in the descent and sway rows; _timer counts ticks in rows 1 and
    /// 3.
    /// </summary>
    private ushort _curve, _timer;
    /// <summary>
    /// _partsLost counts destroyed parts (8 ends the first form), _move picks the motion row, and
    /// _fade counts the fades down.
    /// </summary>
    private int _partsLost, _move, _fade;
    /// <summary>
    /// Tile loads requested so far (0 to 2), and the ticks left before the next step.
    /// </summary>
    private int _loads, _loadWait;
    /// <summary>
    /// Set when SecondForm sends out columns; cleared by a column that frees itself, which lets
    /// SecondForm send the next pair.
    /// </summary>
    private bool _columnsOut;
    /// <summary>
    /// Added to the vertical speed once the layer is deep enough; set to 512 by a hit during the
    /// sway and lowered by 0x80 per tick, reaching 0 in four ticks.
    /// </summary>
    private ushort _extraY;
    /// <summary>
    /// Centre point for the blasts, and the ship position remembered by MoveAtShip.
    /// </summary>
    private ushort _targetX, _targetY;
    /// <summary>
    /// Stops MoveAcross from reversing again on every tick the structure stays past an edge.
    /// </summary>
    private bool _bounced;
    /// <summary>
    /// Index 0 to 5 of the next blast offset.
    /// </summary>
    private int _blast = 0;
    /// <summary>
    /// Once set, parts gain hit points and the core's box gets Size 1.
    /// </summary>
    private bool _armed;
    /// <summary>
    /// Nonzero switches the core to CoreBarrier, where it serves as the core's Mode word, shifted
    /// by the structure's Y movement.
    /// </summary>
    private ushort _coreBox;
    /// <summary>
    /// Mix weight for Colours; it rises one step per call and freezes at 255.
    /// </summary>
    private int _colourWeight;
    private int _colourMode;             // 0 first form, 1 second, 2 destroyed
    /// <summary>
    /// Last mixed values for entries 236 to 238 and 44 to 46, so the next colour mode and FadeOut
    /// start from them.
    /// </summary>
    private readonly int[] _shadow236 = new int[3];
    private readonly int[] _shadow44 = new int[3];
    /// <summary>
    /// 255 means no flash; a hit sets 240, and HitFade counts it up to 254, where it stays.
    /// </summary>
    private int _hitFade = 255;
    /// <summary>
    /// Mosaic strength; after a hit, SecondForm lowers it by 4 per tick.
    /// </summary>
    private int _mosaic;
    /// <summary>
    /// Entries 0 to 3 mark places holding a column so MakeGuns skips them; entry 0 is also used as
    /// FadeOut's shade, from 0xFF down to 0.
    /// </summary>
    readonly byte[] _columnFlags = new byte[6];
    /// <summary>
    /// One horizontal offset per row, 32 rows, each already including the scroll pixels.
    /// </summary>
    private readonly int[] _wave = new int[32];
    private ushort _wavePhase;

    /// <summary>
    /// Drawn last entry first: Arrive and WaitFade count B down from 82 and draw at 80, 64, 48, 32
    /// and 16, where (B-16)&gt;&gt;4 gives indexes 4, 3, 2, 1 and 0.
    /// </summary>
    private static readonly int[] FirstLists = { 0xED9D, 0xED8F, 0xED81, 0xED73, 0xED65 };
    private static readonly int[] SecondLists = { 0xEDFB, 0xEDED, 0xEDDF, 0xEDD1, 0xEDC3 };

    /// <summary>
    /// The three data tables are fetched once. Every handler registered here shares this instance's
    /// fields, which is how the structure, its children and the motion rows exchange deltas and
    /// flags.
    /// </summary>
    public Stage3Boss(EnemySystem enemies)
    {
        _e = enemies;
        _table = _e.Data.Table("boss41");
        _perspective = _e.Data.Table("perspective41");
        _partOrigins = _e.Data.Table("partOrigins41");

        _e.RegisterInit(Type, Init);
        _e.RegisterEnemy(Type, Step);
        _e.RegisterEnemy(Core, StepCore);
        _e.RegisterEnemy(Pod, StepPod);
        _e.RegisterEnemy(Part, StepPart);
        _e.RegisterEnemy(Spark, StepSpark);
        _e.RegisterEnemy(Blast, StepBlast);
        _e.RegisterEnemy(Emitter, StepEmitter);
        _e.RegisterEnemy(Gun, StepGun);
        _e.RegisterEnemy(GunShot, StepGunShot);
        _e.RegisterBullet(Debris, StepDebris);
        _e.RegisterBullet(Column, StepColumn);
        _e.RegisterBullet(ColumnPiece, StepColumnPiece);
        _e.RegisterBullet(Shot, StepShot);
    }

    #region Shared runtime
    /// <summary>
    /// Throws if the stage has no scroll, so every phase that reads or moves the layer needs one.
    /// </summary>
    private StageScroll Scroll => _e.Scroll
        ?? throw new InvalidOperationException("the boss needs the stage scroll");
    /// <summary>
    /// May be null; each draw goes through ?. so the logic runs the same without sprites.
    /// </summary>
    private SpriteList? Sprites => _e.Sprites;
    private ObjectRecord Parent => _e.PoolB.Slots[Boss];
    private int ParentAddress => _e.PoolB.AddressOf(Boss);

    /// <summary>One control-table byte.</summary>
    private int Tab(int address) => _table[address - 60955];
    /// <summary>
    /// Little-endian: TabWord(0xEE25) is entry 10 plus entry 11 times 256.
    /// </summary>
    private int TabWord(int address) => Tab(address) | Tab(address + 1) << 8;

    /// <summary>The extra-object array: records of 24 bytes.</summary>
    private ObjectRecord PoolBAt(int address)
        => _e.PoolB.Slots[(address - _e.PoolB.FirstAddress) / 24];

    /// <summary>The shaped-object array, likewise records of 24 bytes.</summary>
    private ObjectRecord PoolAAt(int address)
        => _e.PoolA.Slots[(address - _e.PoolA.FirstAddress) / 24];

    // The map Y folded through the perspective table, halved and byte-swapped.
    private ushort Flat(ushort y)
    {
        // Only the high byte of y picks the entry. For example, an entry of 0x0140 halves to 0xA0
        // and swaps to 0xA000.
        var h = _perspective[y >> 8] >> 1;
        return (ushort)((h & 0xFF) << 8 | h >> 8);
    }

    /// <summary>
    /// All three work in 16-bit two's complement, so Below(0xFFF0, 0x0010) is true: the difference
    /// 0xFFE0 reads as -32.
    /// </summary>
    private static ushort Abs(int v) => (ushort)((short)v < 0 ? -(short)v : v);
    private static ushort Neg(int v) => (ushort)(-v);
    private static bool Below(int a, int b) => (short)(a - b) < 0;

    /// <summary>The E529 velocity table; the second word is doubled.</summary>
    private (int V, int W) VelocityE529(int angle)
        => ((short)_e.Tables.SineE529[angle & 0xFF],
            (short)(_e.Tables.SineE529[(angle ^ 128) + 64 & 0xFF] << 1));

    /// <summary>
    /// Zero leaves MosaicSize as it was; otherwise the size is the high nibble plus one, so 32
    /// gives 3 and 63 gives 4.
    /// </summary>
    private void Mosaic(int value)
    {
        _mosaic = value & 0xFF;
        if (_mosaic != 0) MosaicSize = (_mosaic >> 4) + 1;
    }

    /// <summary>
    /// Each call advances the phase by 16, and row i reads the sine at phase + 8i. For example, an
    /// entry of 0x40 becomes 1024 after the shift; with amplitude 64 that makes 65536, which
    /// &gt;&gt; 16 turns into one pixel. Only the low 7 bits of the amplitude count.
    /// </summary>
    private void Wave(int amplitude)
    {
        WaveAmplitude = amplitude;
        _wavePhase += 16;
        for (var i = 0; i < 32; i++)
        {
            var sine = (short)((short)_e.Tables.SineE329[_wavePhase + 8 * i & 0xFF] << 4);
            var scaled = Math.Abs((int)sine) * (amplitude & 127);
            var offset = (sine < 0 ? -scaled : scaled) >> 16;
            // The offset is cut to a signed byte before the scroll pixels are added.
            _wave[i] = (ushort)((sbyte)offset + _e.HScroll.Pixels);
        }
    }

    /// <summary>
    /// The table holds pairs of cell index and cell value, and a trailing odd entry is ignored.
    /// Tilemap must already exist, so this only works after Init.
    /// </summary>
    private void DrawList(int list)
    {
        var cells = _e.Data.Table($"picture{list:X4}");
        for (var i = 0; i + 1 < cells.Count; i += 2)
            Tilemap![cells[i] & 0xFFF] = (ushort)cells[i + 1];
        // Lets the view tell that the same array has changed.
        TilemapVersion++;
    }

    /// <summary>
    /// Colour words sit two bytes apart, so Colour(0xF9C7) is entry 0 and Colour(0xF9C7 + 2i) is
    /// entry i.
    /// </summary>
    private int Colour(int address) => _e.Data.Table("colours3")[(address - 0xF9C7) / 2];
    #endregion

    #region The structure
    /// <summary>
    /// Resets every field a previous run could have changed, so each Init starts from the same
    /// state.
    /// </summary>
    private void Init(ScriptRecord record)
    {
        var r = Parent;
        r.Kind = (ushort)record.Type;
        r.Mode = 0;
        r.Size = 0;
        r.Hit = 0;
        r.B = 82; r.A = 0; r.C = 0; r.D = 0;
        r.Y = 0xA400; r.X = 0x4000;
        // _flatY starts from the same Y; Step replaces r.Y with Flat(_flatY) on every tick.
        _flatY = 0xA400;

        _e.SectionMode = Type;
        _e.Script.PaletteRequest = 13;
        _e.HScroll.SetPixels(0);
        _y061E = _x0622 = _x0624 = _speedX = _speedY = _lastPixels = _lastY
            = _deltaX = _deltaY = _originX = _originY = 0;
        _b0620 = 0;
        _curve = _timer = _extraY = _targetX = _targetY = _coreBox = 0;
        _partsLost = _move = _blast = _fade = _loads = _loadWait = 0;
        _columnsOut = _bounced = _armed = false;
        Array.Clear(_columnFlags);
        _colourWeight = _colourMode = 0;
        _hitFade = 255;
        PictureMode = 0; WaveOn = false; WaveAmplitude = 0;
        _mosaic = 0; MosaicSize = 1;
        // A fresh, all-zero map that DrawList then fills.
        Tilemap = new ushort[0x1000];
        TilemapVersion = 0;
        _e.Bg1Flat = true;
    }

    // Each tick the structure is carried along by this tick's scroll difference.
    private After Step(int slot, ObjectRecord r)
    {
        // The deltas are only recomputed by Differences, so phases that skip it carry the
        // structure by the last values.
        r.X += _deltaX;
        _flatY += _deltaY;
        r.Y = Flat(_flatY);

        // The ship sprite is drawn only in phases 4 to 6, while the tiles load and the second fade
        // runs.
        if (r.A >= 4 && r.A < 7)
            Sprites?.DrawShip(0xF37E, r.X, r.Y);

        // Any A of 10 or more keeps sinking.
        return r.A switch
        {
            0 => Arrive(r),
            1 => FadeIn(r),
            2 => FirstForm(r),
            3 => Stopping(r),
            4 => LoadArt(r),
            5 => WaitFade(r),
            6 => FadeSecond(r),
            7 => SecondForm(r),
            8 => Destroyed(r),
            9 => Exploding(r),
            _ => Sinking(r)
        };
    }

    /// <summary>Waits for the ground to stop, builds the core, then draws the
    /// first picture lists while the first fade starts.</summary>
    private After Arrive(ObjectRecord r)
    {
        // Nothing starts while the ground layer is still scrolling.
        if (Scroll.Bg2.Speed != 0) return After.Keep;
        // D marks the core as made, so it is built once; C is set to 1 by the core once it has
        // reached the centre and held there.
        if (r.D == 0) { MakeCore(); r.D = 1; }
        if (r.C == 0) return After.Keep;
        // B is 82 from Init, so the fade starts on the first tick after the core releases the
        // structure.
        if (r.B == 82) StartFirstFade();
        if (--r.B != 0)
        {
            if ((r.B & 15) == 0) DrawList(FirstLists[(r.B - 16) >> 4]);
            return After.Keep;
        }
        // This B of 32 is overwritten with 384 by FadeIn when the fade ends.
        r.A++; r.C = 0; r.D = 0; r.B = 32;
        _colourWeight = 0;
        return After.Keep;
    }

    /// <summary>The first fade; when it ends the eight parts are built and the
    /// layer position is taken over.</summary>
    private After FadeIn(ObjectRecord r)
    {
        // FirstFade counts _fade down from 0x100, so this phase lasts 256 ticks.
        if (!FirstFade()) return After.Keep;
        r.A++;
        for (var n = 0; n < 8; n++) MakePart(n);
        // Takes over Bg1's current position while keeping the fraction, and sets _lastY to it so
        // the first Differences gives no Y jump.
        _y061E = (ushort)(_y061E & 0xFF | Scroll.Bg1.Position << 8);
        _b0620 = (byte)(Scroll.Bg1.Position >> 8);
        _lastY = Scroll.Bg1.Position;
        _move = 0;

        // 384 ticks of countdown; the parts are armed at 288.
        r.B = 384;
        _blast = 0;
        return After.Keep;
    }

    // The first form: the parts are armed after a wait; once all eight are
    // lost the structure explodes for a while and moves on.
    private After FirstForm(ObjectRecord r)
    {
        Move(r);
        Layer();
        Differences();

        if (_partsLost < 8)
        {
            // With parts remaining, B counts from 384 to 288 (96 ticks), arms the parts and then
            // stays at 288. Once all eight are lost, it counts down from there to 0.
            if (r.B != 288) { if (--r.B == 288) _armed = true; return After.Keep; }
            return After.Keep;
        }
        if (--r.B == 0)
        {
            DrawList(0xEDAB);
            r.A++; r.B = 16;
            _armed = false;
            return After.Keep;
        }
        // From 288 down to 96, a blast and the Spark sound come every 16 ticks; below 96, a blast
        // comes on each tick with bit 3 of B set, 8 of every 16.
        if (r.B < 96 && (r.B & 8) == 0) return After.Keep;
        if (r.B >= 96 && (r.B & 15) != 0) return After.Keep;
        if (r.B >= 96) _e.Sounds.Add(Spark);

        _targetX = r.X;
        // Blasts centre 0x3800 below the structure's unflattened Y.
        _targetY = (ushort)(_flatY + 0x3800);
        MakeBlast();
        return After.Keep;
    }

    // Keep moving until both speeds are zero.
    private After Stopping(ObjectRecord r)
    {
        Move(r); Layer(); Differences();
        // Centre zeroes both speeds on arrival, so this waits for row 4 to finish; the weight
        // reset restarts Colours.
        if (_speedY == 0 && _speedX == 0) { r.A++; _colourWeight = 0; }
        return After.Keep;
    }

    /// <summary>
    /// _loadWait is 0 on entry, so the first load (0x1A) is requested at once. The second (0x4D)
    /// follows after 24 ticks or, when OriginalBody returns a value, once its Source differs from
    /// A. The phase then moves on with 6 ticks still to wait.
    /// </summary>
    private After LoadArt(ObjectRecord r)
    {
        var waiting = _loadWait > 0;
        if (waiting) _loadWait--;
        if (_loads == 1 && OriginalBody?.Invoke() is { } prepared)
            waiting = prepared.Source == r.A;
        if (waiting) return After.Keep;
        _e.Script.AddTileLoad(_loads == 0 ? 0x1A : 0x4D);
        if (++_loads == 2) { r.A++; r.B = 82; _loadWait = CopyDoneSteps; } else _loadWait = LoadSteps;
        return After.Keep;
    }

    /// <summary>Waits for the load, then starts the second fade and draws the
    /// second picture lists.</summary>
    private After WaitFade(ObjectRecord r)
    {
        // The hook is checked only while B is 82, before the fade starts; after that only the
        // remaining countdown can hold the phase.
        var waiting = _loadWait > 0;
        if (waiting) _loadWait--;
        if (r.B == 82 && OriginalBody?.Invoke() is { } prepared)
            waiting = prepared.Source == r.A && prepared.Mode == 82;
        if (waiting) return After.Keep;

        if (r.B == 82) StartSecondFade();
        // At 0 the colour mode switches to the second form's mixing, used from FadeSecond on.
        if (--r.B == 0) { r.A++; _colourMode = 1; }
        else if ((r.B & 15) == 0) DrawList(SecondLists[(r.B - 16) >> 4]);
        return After.Keep;
    }

    // The second fade; when it ends the second form begins with its emitters.
    private After FadeSecond(ObjectRecord r)
    {
        Colours();
        if (!SecondFade()) return After.Keep;
        r.A++;
        // Motion restarts at row 5, the second-form descent, as _flatY moves by 0x1000; B then
        // gives 96 ticks before the structure can be hit.
        _move = 5; _curve = 0; _timer = 0x20;
        _flatY += 0x1000;
        for (var n = 0; n < 6; n++) MakeEmitter(n);
        r.B = 96;
        _hitFade = 255;
        return After.Keep;
    }

    // The second form: after its wait the structure takes hits.
    private After SecondForm(ObjectRecord r)
    {
        // Counts B down from 96; on the tick it reaches 0, the structure gets 0xFF hit points and
        // its hit mode.
        if (r.B != 0 && --r.B == 0)
        {
            _armed = true; r.Size = 0xFF; r.Hit = 0; r.Mode = 0xC06;
        }
        Colours();
        Move(r);
        if (r.Hit != 0)
        {
            // TakeDamage returning true sends the structure to Destroyed.
            if (EnemySystem.TakeDamage(r)) { r.A++; r.Mode = 0; return After.Keep; }
            _e.Sounds.Add(9); _mosaic = 32; _hitFade = 240;
            // Only a hit during the sway row adds the extra vertical push.
            if (_move == 6) _extraY = 512;
        }
        HitFade();

        // After a hit the mosaic steps down from 32 by 4 per tick: size 3, then 2 for four ticks,
        // then 1, and at 0 the size stays 1.
        Mosaic(_mosaic);
        if (_mosaic != 0) _mosaic -= 4;
        Layer();
        Differences();
        if (_extraY != 0) _extraY -= 0x80;

        // Two different columns come out together with the guns.
        if (_columnsOut) return After.Keep;
        // The first place is 0 or 1, the second any of 0 to 3 but different. For example, first 1
        // and second 3 set flags 1 and 3, and MakeGuns then puts guns at places 0 and 2.
        var first = _e.Rng.Next() & 1;
        MakeColumn(first);
        int second;
        do { second = _e.Rng.Next() & 3; } while (second == first);
        MakeColumn(second);
        MakeGuns();
        // Stays set until a column frees itself.
        _columnsOut = true;
        return After.Keep;
    }

    /// <summary>Destroyed: the last picture list, the sound and the bonus.</summary>
    private After Destroyed(ObjectRecord r)
    {
        // Runs for one tick: the final picture list, a sound, 0x3000 score, and colour mode 2
        // starting at weight 0xA0, so Colours has 95 steps left.
        Mosaic(_e.Rng.Next() & 63);
        DrawList(0xEE09);
        r.A++;

        _e.Sounds.Add(96);
        _e.AddScore(0x3000);
        r.B = 96;
        _blast = 0;
        // Blasts now centre on the structure itself, without the first form's 0x3800 offset.
        _targetX = r.X; _targetY = _flatY;
        _extraY = 0;
        _colourMode = 2; _colourWeight = 0xA0;
        return After.Keep;
    }

    // The blasts around the body and the mosaic, then the structure sinks.
    private After Exploding(ObjectRecord r)
    {
        Colours();
        Mosaic(_e.Rng.Next() & 63);

        // B runs 96 ticks, and a blast is made on each tick with bit 3 set.
        if (--r.B == 0)
        {
            r.A++;
            PictureMode = 5;

            // Setting entry 0 to 0xFF starts FadeOut's 255-step countdown; the fixed vertical
            // speed 0xFF80 drives Sinking.
            _columnFlags[0] = 0xFF; _columnFlags[1] = 0;
            _speedY = 0xFF80; _speedX = 0;
            _e.Ship.StartStageEnd();
            return After.Keep;
        }
        if ((r.B & 8) != 0) MakeBlast();
        return After.Keep;
    }

    /// <summary>The final leg down; the structure is freed once the layer is off
    /// and the fade is done.</summary>
    private After Sinking(ObjectRecord r)
    {
        Colours();
        FadeOut();
        // Freed only once the negated layer position reaches 0x27C8 and FadeOut has brought entry
        // 0 to zero; the mosaic is switched off first.
        if (Neg(Scroll.Bg1.Position) >= 0x27C8 && _columnFlags[0] == 0)
        {
            MosaicSize = 1;
            return After.Free;
        }
        // Move is not called here, so only the speeds set by Exploding and the check below apply.
        Layer();
        Differences();

        Mosaic(_e.Rng.Next() & 63);
        // Vertical motion stops at 0x27F0, past the freeing threshold.
        if (Neg(Scroll.Bg1.Position) >= 0x27F0) _speedY = 0;
        return After.Keep;
    }
    #endregion

    #region Structure shared helpers
    private void StartFirstFade()
    {
        WaveOn = true; WaveAmplitude = 0;
        PictureMode = 1;
        _fade = 0x100;
        // These entries go black here, and FirstFade brings them back up.
        for (var i = 0x51; i <= 0x56; i++) _e.Palette.Set(i, 0);
        for (var i = 0x5C; i <= 0x5E; i++) _e.Palette.Set(i, 0);
    }

    /// <summary>Counts the fade down, waving the ground and bringing the colours in.</summary>
    private bool FirstFade()
    {
        // _fade starts at 0x100, so the fade lasts 256 calls and ends in picture mode 2.
        if (--_fade == 0) { WaveOn = false; PictureMode = 2; return true; }

        // The wave amplitude falls from 127 along with the fade.
        Wave(_fade >> 1);

        // shade rises as _fade falls: 0xFF gives 0, and 1 gives 0xFE.
        var shade = ~_fade & 0xFF;

        for (var i = 0; i < 6; i++)
            _e.Palette.Set(0x51 + i, PaletteBuffer.Scale(Colour(0xFA2B + 2 * i), shade));
        for (var i = 0; i < 3; i++)
            _e.Palette.Set(0x5C + i, PaletteBuffer.Scale(Colour(0xFA41 + 2 * i), shade));
        return false;
    }

    private void StartSecondFade()
    {
        WaveOn = true;
        WaveAmplitude = 0;
        PictureMode = 6;
        _fade = 0x180;

        // 3 entries from 0x57 and 33 from 0x5F go black; SecondFade restores them.
        for (var i = 0; i < 3; i++) _e.Palette.Set(0x57 + i, 0);
        for (var i = 0; i < 33; i++) _e.Palette.Set(0x5F + i, 0);
    }

    /// <summary>Above $80 the ground waves and its colours come in; below that
    /// the body's colours come in.</summary>
    private bool SecondFade()
    {
        // Mode 3 is set on every call, so mode 4 lasts only the single call where _fade equals
        // 0x80.
        PictureMode = 3;
        if (--_fade == 0)
        {
            WaveOn = false;
            for (var i = 0; i < 32; i++)
                _e.Palette.Set(0xD0 + i, Colour(0xF9C7 + 2 * i));
            PictureMode = 2;
            return true;
        }

        // For _fade from 0x17F down to 0x81, upper runs from 0 to 0xFE while the ground waves and
        // its colours return.
        if (_fade > 0x80)
        {
            Wave((_fade - 0x80) >> 1);
            var upper = ~(_fade - 0x80) & 0xFF;
            for (var i = 0; i < 3; i++)
                _e.Palette.Set(0x57 + i, PaletteBuffer.Scale(Colour(0xFA37 + 2 * i), upper));
            for (var i = 0; i < 33; i++)
                _e.Palette.Set(0x5F + i, PaletteBuffer.Scale(Colour(0xFA47 + 2 * i), upper));
            return false;
        }

        if (_fade == 0x80) PictureMode = 4;
        // At 0x80 this is 0, since 0x100 is masked off; then 0x7F gives 0xFE, down to 1 giving 2.
        // At 0 the entries are set to their full colours.
        var shade = _fade << 1 & 0xFF;
        for (var i = 0; i < 32; i++)
            _e.Palette.Set(0xD0 + i, PaletteBuffer.Scale(Colour(0xF9C7 + 2 * i), shade));
        return false;
    }

    /// <summary>Mixes the form's colours one step further each call, keeping the
    /// mixed values for the next form.</summary>
    private void Colours()
    {
        // Frozen at 255: no more mixing until a phase resets the weight.
        if (_colourWeight == 255) return;
        var weight = _colourWeight;
        void Pair(int entry, int[] shadow, int k, int from, int to)
        {
            var c = PaletteBuffer.Mix(from, to, weight);
            _e.Palette.Set(entry, c);
            shadow[k] = c;
        }

        // Mode 0 mixes 236 to 238 from table colours with fixed ones and records the results.
        if (_colourMode == 0)
        {
            Pair(236, _shadow236, 0, Colour(0xF9FF), 0x180);
            Pair(237, _shadow236, 1, Colour(0xFA01), 0x260);
            Pair(238, _shadow236, 2, Colour(0xFAC7), 0x3ACE);
        }
        else if (_colourMode == 1)
        {
            // Mode 1 moves 236 to 238 on from the recorded mode 0 results without recording them
            // again, and mixes 44 to 46 from table colours.
            _e.Palette.Set(236, PaletteBuffer.Mix(_shadow236[0], 0x14D, weight));
            _e.Palette.Set(237, PaletteBuffer.Mix(_shadow236[1], 0x590, weight));
            _e.Palette.Set(238, PaletteBuffer.Mix(_shadow236[2], 0xADF, weight));
            Pair(44, _shadow44, 0, Colour(0xFAA3), 0x14D);
            Pair(45, _shadow44, 1, Colour(0xFAA5), 0x599);
            Pair(46, _shadow44, 2, Colour(0xFAA7), 0xADF);
        }
        else
        {
            // Mode 2 mixes 44 to 46 from their own last result, which Pair overwrites on each
            // call, so each step starts from the previous one.
            Pair(44, _shadow44, 0, _shadow44[0], 0x12);
            Pair(45, _shadow44, 1, _shadow44[1], 0x1F);
            Pair(46, _shadow44, 2, _shadow44[2], 0x15FF);
        }
        _colourWeight++;
    }

    /// <summary>The flash after a hit, fading back to the body's own colours.</summary>
    private void HitFade()
    {
        // At 255 nothing is done. From 240 the weight steps up once per call to 254, and at 254
        // every later call mixes toward 0 at weight 255.
        if (_hitFade == 255) return;
        var zero = _hitFade == 254;
        var weight = zero ? 255 : _hitFade;
        _e.Palette.Set(0x6C, PaletteBuffer.Mix(Colour(0xFAC3), zero ? 0 : 0x53FB, weight));
        _e.Palette.Set(0x7C, PaletteBuffer.Mix(Colour(0xFAE3), zero ? 0 : 0x33D6, weight));
        _e.Palette.Set(0x7F, PaletteBuffer.Mix(Colour(0xFAE9), zero ? 0 : 0xD8F, weight));
        if (!zero) _hitFade++;
    }

    /// <summary>Fades the palette out while the first column flag counts down.</summary>
    private void FadeOut()
    {
        // The shade is entry 0 of the column flags: 0xFF after Exploding, one less per call until
        // 0.
        var shade = _columnFlags[0];
        if (shade == 0) return;
        for (var i = 0; i < 0x60; i += 2)
        {
            if (i < 0x20)
            {
                // Even offsets below 0x20 set entries 0x20 to 0x2F. Offsets 0x18 to 0x1C use the
                // recorded second-form colours, so entries 0x2C to 0x2E (44 to 46) fade from where
                // Colours left them. Every offset also sets one entry from 0x50 to 0x7F.
                var c = i < 0x18 || i >= 0x1E ? Colour(0xFA8B + i) : _shadow44[(i - 0x18) / 2];
                _e.Palette.Set(0x20 + (i >> 1), PaletteBuffer.Scale(c, shade));
            }
            _e.Palette.Set(0x50 + (i >> 1), PaletteBuffer.Scale(Colour(0xFA29 + i), shade));
        }
        _columnFlags[0]--;
    }

    /// <summary>Applies the speeds to the layer position and the horizontal scroll.</summary>
    private void Layer()
    {
        // _extraY is added only when the negated layer position is at least 0x2780; the sum is
        // kept to 16 bits, leaving _b0620 as it is.
        var v = _speedY + _y061E;
        if (Neg(_y061E >> 8 | _b0620 << 8) >= 0x2780) v += _extraY;
        _y061E = (ushort)v;
        Scroll.Bg1.SetPosition((ushort)(_y061E >> 8 | _b0620 << 8));
        // Positive speeds add with carry into _x0624, and negative ones subtract with borrow. For
        // example, 0xFF80 + 0x100 leaves _x0622 at 0x0080 and adds 1 to _x0624.
        if ((_speedX & 0x8000) == 0)
        {
            var s = _x0622 + _speedX;
            _x0622 = (ushort)s;
            _x0624 += (ushort)(s >> 16);
        }
        else
        {
            var s = Neg(_speedX);
            var borrow = _x0622 < s ? 1 : 0;
            _x0622 = (ushort)(_x0622 - s);
            _x0624 = (ushort)(_x0624 - borrow);
        }
        // The pixels are bits 8 to 23 of the 32-bit scroll value.
        _e.HScroll.SetPixels((ushort)(_x0622 >> 8 | (_x0624 & 0xFF) << 8));
    }

    /// <summary>This tick's scroll differences, which carry the parts along.</summary>
    private void Differences()
    {
        var pixels = _e.HScroll.Pixels;
        // Only the low byte of each change counts. For example, pixels going from 0x10 to 0x12
        // give 0xFE, then 0xFE00, which reads as -512 and halves to 0xFF00. The Y delta is worked
        // out the same way, without the halving.
        _deltaX = (ushort)((short)((_lastPixels - pixels & 0xFF) << 8) >> 1);
        _originX += _deltaX;
        _lastPixels = pixels;
        var y = Scroll.Bg1.Position;
        _deltaY = (ushort)((_lastY - y & 0xFF) << 8);
        _originY += _deltaY;
        _lastY = y;
    }

    /// <summary>The motion rows: 0 down, 1 across, 2 at the ship, 3 rest,
    /// 4 back to the centre, 5 and 6 the second form's descent and sway.</summary>
    private void Move(ObjectRecord r)
    {
        switch (_move)
        {
            case 0: MoveDown(r); break;
            case 1: MoveAcross(r); break;
            case 2: MoveAtShip(r); break;
            case 3: Rest(); break;
            case 4: Centre(r); break;
            case 5: SecondDown(); break;
            default: SecondSway(); break;
        }
    }

    /// <summary>Row 0: down along the curve, then start the sideways swing.</summary>
    private void MoveDown(ObjectRecord r)
    {
        // Once all eight parts are lost, every first-form row switches to row 4.
        if (_partsLost == 8) { _move = 4; return; }
        // Below 0x6000 the row ends at once; otherwise the vertical speed follows the curve until
        // _curve reaches 128.
        if (_flatY >= 0x6000)
        {
            var v = _e.Tables.VelocityBBAE(_curve & 255).Item1;
            _speedY = (ushort)(v << 1);
            if (_curve != 128) { _curve = (ushort)((_curve + 1) & 255); return; }
        }

        // The 256-tick swing starts at +0x100, or at 0xFF00 (-0x100) when X is already at or past
        // 0x5B80.
        _move++; _speedX = 0x100;
        if (!Below(r.X, 0x5B80)) _speedX = 0xFF00;
        _timer = 0x100; _bounced = false; _speedY = 0;
    }

    /// <summary>Row 1: swing sideways, bouncing at the edges, then head for the ship.</summary>
    private void MoveAcross(ObjectRecord r)
    {
        if (_partsLost == 8) { _move = 4; return; }
        if (--_timer != 0)
        {
            // Inside 0x2280 to 0x5B80 the bounce flag clears; outside it, the speed reverses once
            // until the structure is back inside.
            if (!Below(r.X, 0x2280) && Below(r.X, 0x5B80)) { _bounced = false; return; }
            if (_bounced) return;
            _speedX = Neg(_speedX); _bounced = true;
            return;
        }
        _move++;
        // After 256 ticks the speeds aim at the ship: X is doubled and negated, and Y is negated
        // and kept only when negative.
        var (dx, dy) = _e.Tables.VelocityE129(_e.AngleToShip(r));
        _speedX = (ushort)(Neg(dx) << 1);
        var neg = Neg(dy);
        _speedY = (neg & 0x8000) != 0 ? neg : (ushort)0;
        _targetX = _e.Ship.X; _targetY = _e.Ship.Y;
    }

    /// <summary>Row 2: towards the ship until an edge or the target is reached.</summary>
    private void MoveAtShip(ObjectRecord r)
    {
        if (_partsLost == 8) { _move = 4; return; }
        // The row ends when the edge in the travel direction is reached, when _flatY reaches
        // 0xA400, or when both distances to the remembered ship position fall inside 0x3000 by
        // 0x1800.
        var reached = (short)_speedX < 0 ? !Below(r.X, 0x7000) : Below(r.X, 0x1000);
        if (!reached) reached = !Below(_flatY, 0xA400);
        if (!reached && (Abs(r.X - _targetX) >= 0x3000 || Abs(_flatY - _targetY) >= 0x1800)) return;

        _curve = 0; _speedX = 0; _speedY = 0;
        // Rows 0 to 3 repeat, since Rest returns to row 0 after 64 ticks.
        _move++; _timer = 64;
    }

    /// <summary>Row 3: sixty-four ticks of standing still.</summary>
    private void Rest()
    {
        if (_partsLost == 8) { _move = 4; return; }
        if (--_timer == 0) _move = 0;
    }

    /// <summary>Row 4: back towards the centre, then stop there.</summary>
    private void Centre(ObjectRecord r)
    {
        // Aims at 64,168 in whole units taken from the high bytes. This row never changes _move
        // itself; Stopping moves the phase on once both speeds are zero.
        var (dx, dy) = _e.Tables.VelocityBBAE(_e.Angle(r.X >> 8, _flatY >> 8, 64, 168));
        _speedX = Neg(dx);
        _speedY = Neg(dy);
        if ((r.X & 0xFF00) != 0x4000) return;
        if (Abs((_flatY & 0xFF00) - 0xA800) >= 0x1000) return;
        _speedY = 0; _speedX = 0;
        // HScroll will read 0x2C00 on the next Layer, equal to _lastPixels, so the next
        // Differences gives no X jump.
        _x0622 = 0; _x0624 = 0xD82C;
        _lastPixels = 0x2C00;
    }
    #endregion

    #region Second form motion and blasts
    /// <summary>Row 5: down again in the same way, then the fixed descent.</summary>
    private void SecondDown()
    {
        // Follows the same curve as MoveDown, then enters row 6 with _curve at 64 and a fixed
        // vertical speed of 0xFFC0.
        if (_flatY >= 0x6000)
        {
            var v = _e.Tables.VelocityBBAE(_curve & 255).Item1;
            _speedY = (ushort)(v << 1);
            if (_curve != 128) { _curve = (ushort)((_curve + 1) & 255); return; }
        }
        _move++; _curve = 64; _speedY = 0xFFC0;
    }

    /// <summary>Row 6: a sideways swing, faster on the harder settings.</summary>
    private void SecondSway()
    {
        var v = _e.Tables.VelocityBBAE(_curve & 255).Item1;
        // Difficulty 0 scales the curve velocity by 3, any other difficulty by 4.
        _speedX = (ushort)((_e.Difficulty == 0 ? 3 : 4) * v);
        _curve = (ushort)((_curve + 1) & 255);
        // Returns to row 5 only once _flatY is 0x9000 or more and the curve is at 64 or 192,
        // resetting the horizontal scroll as Centre does.
        if (Below(_flatY, 0x9000)) return;
        if ((_curve & 127) != 64) return;
        _curve = 0;
        _move = 5;
        _speedX = 0;
        _x0622 = 0; _x0624 = 0xD82C;
    }

    /// <summary>One blast at the next of six offsets around the target.</summary>
    private void MakeBlast()
    {
        var slot = _e.PoolB.Allocate();
        // A full pool skips the blast without advancing the offset index.
        if (slot < 0) return;

        var e = _e.PoolB.Slots[slot];
        e.Kind = Blast;
        e.Mode = 0;
        // Vx serves as the 24-tick lifetime, and D as the unflattened Y.
        e.Vx = 24;
        // Offsets are word pairs four bytes apart: blast k reads its X and Y words at entries
        // 10+4k and 12+4k.
        e.X = (ushort)(TabWord(0xEE25 + 4 * _blast) + _targetX);
        e.D = (ushort)(TabWord(0xEE27 + 4 * _blast) + _targetY);
        e.Y = Flat(e.D);

        _blast = _blast == 5 ? 0 : _blast + 1;
    }

    private After StepBlast(int slot, ObjectRecord r)
    {
        // Freed on the 24th tick, so it is drawn 23 times; Y follows D through Flat on each tick.
        if (--r.Vx == 0) return After.Free;
        r.Y = Flat(r.D);

        Sprites?.DrawFlatAll(0x8C41, r.X, r.Y >> 8);
        return After.Keep;
    }
    #endregion

    #region Type 72: the parts
    private void MakePart(int n)
    {
        var slot = _e.PoolB.Allocate();
        if (slot < 0) return;

        var p = _e.PoolB.Slots[slot];
        p.Kind = Part;
        p.Mode = 0; p.Size = 0; p.Hit = 0;
        p.B = (ushort)n;
        // Vx is the starting angle, table entry n; the origin table holds four bytes per part, X
        // then D, little-endian.
        p.Vx = (ushort)Tab(0xEE1B + n);
        p.X = (ushort)(_partOrigins[4 * n] | _partOrigins[4 * n + 1] << 8);
        p.D = (ushort)(_partOrigins[4 * n + 2] | _partOrigins[4 * n + 3] << 8);
        p.Y = Flat(p.D);
    }

    /// <summary>Twice per tick the part circles the structure, carried along by
    /// half this tick's difference.</summary>
    private After StepPart(int slot, ObjectRecord part)
    {
        // Arming gives hit points once, to a part not yet sized or hit.
        if (_armed && part.Size == 0 && part.Hit == 0)
        {
            part.Size = (byte)_e.ScaleHitPoints(64); part.Hit = 0; part.Mode = 0x804;
        }

        // Two half-steps per tick, each with half the deltas, so the part moves by the full delta
        // and its angle by 2, completing a circle in 128 ticks.
        var dx = (short)_deltaX >> 1;
        var dy = (short)_deltaY >> 1;
        for (var i = 0; i < 2; i++)
        {
            // During the swing row each half-step drops debris, two pieces per part per tick.
            if (_move == 1) MakeDebris(part);

            // At angle 128 the part is put back on part 0's origin plus the accumulated deltas.
            if (part.Vx == 128)
            {
                part.X = (ushort)((_partOrigins[0] | _partOrigins[1] << 8) + _originX);
                part.D = (ushort)((_partOrigins[2] | _partOrigins[3] << 8) + _originY);
            }

            var (vx, vy) = VelocityE529(part.Vx);
            // X takes 9/8 of the velocity and D 13/16: for vy = 160, t is 20 and D gains 160 - 30
            // = 130.
            part.X = (ushort)(part.X + vx + (vx >> 3) + dx);
            var t = (short)(vy >> 3);
            part.D = (ushort)(vy - (t + (t >> 1)) + part.D + dy);
            part.Y = Flat(part.D);
            part.Vx = (ushort)((part.Vx + 1) & 255);
        }

        if (part.Hit != 0)
        {
            if (EnemySystem.TakeDamage(part))
            {
                _partsLost++;
                return _e.Die(slot, part);
            }
            _e.Sounds.Add(9);
        }

        // The art steps by 4 for every 8 angle steps.
        Sprites?.DrawLarge(0xF3BA + (((part.Vx - 0x3E) & 0xF8) >> 1), part.X, part.Y);
        return After.Keep;
    }

    private void MakeDebris(ObjectRecord from)
    {
        var slot = _e.PoolA.Allocate();
        if (slot < 0) return;

        var record = _e.PoolA.Slots[slot];
        record.Kind = Debris; record.Mode = 3; record.Size = 1; record.Hit = 0;
        record.X = from.X; record.Y = from.Y;
        var (vx, vy) = VelocityE529(from.Vx);
        // The velocity is the part's own plus -64 to 63 on each axis; B gives 32 to 47 ticks of
        // the small form.
        record.Vx = (ushort)((_e.Rng.Next() & 127) - 64 + vx);
        record.Vy = (ushort)((_e.Rng.Next() & 127) - 64 + vy);
        record.A = 0;
        record.B = (ushort)((_e.Rng.Next() & 15) + 32);
    }

    /// <summary>Debris drawn as a small bullet until its count runs out, then
    /// with a sound as the larger art for sixteen more ticks.</summary>
    private After StepDebris(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);

        // The limits are unsigned, so positions that wrap below zero also count as off screen.
        if (r.Y >= 0xD000 || r.X >= 0x9000) return After.Free;
        if (r.A == 0)
        {
            // When the small form runs out, it switches to 16 ticks of the larger art with sound
            // 38.
            if (--r.B == 0) { r.A++; r.B = 16; _e.Sounds.Add(38); }
            Sprites?.DrawBullet(0xDFD5 + (r.B & 4), r.X, r.Y, 0);
            return After.Keep;
        }
        if (--r.B == 0) return After.Free;
        Sprites?.DrawShip(0xF39E - (r.B & 12), r.X, r.Y);
        return After.Keep;
    }
    #endregion

    #region Type 93: the core
    private void MakeCore()
    {
        var slot = _e.PoolB.Allocate();
        if (slot < 0) return;

        var core = _e.PoolB.Slots[slot];
        core.Kind = Core;
        core.Mode = 0; core.Size = 0; core.Hit = 0;
        core.Y = 0x6000; core.X = 0x4000;
        core.A = 0; core.D = 0; core.Vx = 0; core.Vy = 0;
        // E holds the structure's address, read back through PoolBAt; B is the 64-tick flicker and
        // C the hold at the centre.
        core.E = (ushort)ParentAddress;
        core.B = 64;
        core.C = 128;
    }

    /// <summary>The core flickers in, builds four pods and moves towards the ship
    /// until all four pods are lost, then returns to the centre.</summary>
    private After StepCore(int slot, ObjectRecord r)
    {
        // Once the barrier box is set, the core only rides with the structure.
        if (_coreBox != 0) return CoreBarrier(r);

        if (r.A == 0)
        {
            // Drawn only on even clocks while B counts 64 ticks; then the four pods appear.
            if ((_e.Clock & 1) == 0) Sprites?.DrawLarge(0xF38A, r.X, r.Y);
            if (--r.B != 0) return After.Keep;
            r.A++;
            for (var n = 0; n < 4; n++) MakePod(slot, r, n);
            r.B = 16;
            return After.Keep;
        }

        // D counts lost pods; until all four are gone the core drifts, re-aiming at the ship every
        // 32 ticks, the first time after 16.
        if (r.D != 4)
        {
            _e.MoveWithVelocity(r, 0);
            Sprites?.DrawLarge(0xF38A, r.X, r.Y);
            if (--r.B != 0) return After.Keep;

            (r.Vx, r.Vy) = _e.Tables.VelocityBBAE(_e.AngleToShip(r));
            r.B = 32;
            return After.Keep;
        }

        if ((_e.Clock & 3) == 0) MakeSpark(r);
        var parent = PoolBAt(r.E);

        // When the structure reaches its first form, the core becomes its hit box.
        if (parent.A == 2)
        {
            _coreBox = 0x1A20;
            r.Y = 0x9000; r.B = parent.Y;
            return After.Keep;
        }
        // Within 0x200 of the centre, the core snaps there and shows the other art for C's 128
        // ticks. It then sets the structure's C, which lets Arrive go on, and steps Colours on
        // each tick.
        if (Abs(r.X - 0x4000) < 0x200 && Abs(r.Y - 0xA400) < 0x200)
        {
            r.X = 0x4000; r.Y = 0xA400;
            var art = 0xF382; if (r.C != 0) { r.C--; art = 0xF38E; }
            Sprites?.DrawLarge(art, r.X, r.Y);
            if (r.C == 0) { parent.C = 1; Colours(); }
            return After.Keep;
        }
        // Otherwise the core heads for 64,164 in whole units.
        var (vx, vy) = _e.Tables.VelocityBBAE(_e.Angle(r.X >> 8, r.Y >> 8, 64, 164));
        r.X += vx; r.Y += vy;
        Sprites?.DrawLarge(0xF38A, r.X, r.Y);
        return After.Keep;
    }

    /// <summary>The core as the structure's hit box, riding with the structure.</summary>
    private After CoreBarrier(ObjectRecord r)
    {
        var parent = PoolBAt(r.E);
        // The hit fields are cleared on every tick.
        r.Size = 0; r.Hit = 0; r.Mode = 0;

        // Only whole-unit changes of the structure's Y count; they are taken off the box so it
        // follows the structure.
        var moved = ((parent.Y - r.B) & 0xFF00);
        _coreBox -= (ushort)moved;
        r.B = parent.Y;
        if (_armed)
        {
            r.Size = 1; r.Hit = 0; r.Mode = _coreBox;
        }

        // Freed when the structure is destroyed. Entering the second form swaps the box once,
        // since the low byte 0x20 survives the subtractions.
        if (parent.A == 8) return After.Free;
        if (parent.A == 7 && (_coreBox & 255) == 32) _coreBox = 0x2430;

        r.X = parent.X;
        r.Y += _deltaY;
        return After.Keep;
    }

    private void MakePod(int coreSlot, ObjectRecord core, int n)
    {
        var slot = _e.PoolB.Allocate();
        if (slot < 0) return;

        var p = _e.PoolB.Slots[slot];
        p.Kind = Pod;
        p.Mode = 0xC06;
        p.Size = (byte)_e.ScaleHitPoints(16); p.Hit = 0;
        p.X = core.X; p.Y = core.Y;
        // The starting angle is table entry 34 + n, and E points at the core's slot.
        p.C = (ushort)Tab(0xEE3D + n);
        p.E = (ushort)_e.PoolB.AddressOf(coreSlot);
    }

    /// <summary>A pod circles the core and fires now and then; each pod lost is
    /// counted on the core.</summary>
    private After StepPod(int slot, ObjectRecord pod)
    {
        var (dx, dy) = _e.Tables.VelocityE329(pod.C);
        var parent = PoolBAt(pod.E);
        // The X radius is doubled relative to Y.
        pod.X = (ushort)(parent.X + (dx << 1));
        pod.Y = (ushort)(parent.Y + dy);

        if (pod.Hit != 0)
        {
            if (EnemySystem.TakeDamage(pod))
            {
                // Each lost pod adds one to the core's D, which the core compares with 4.
                parent.D++;
                return _e.Die(slot, pod);
            }
            _e.Sounds.Add(3);
        }

        Sprites?.DrawShip(0xF386, pod.X, pod.Y);
        pod.C += 2;
        // Fires when the clock modulo 64 is 32, once every 64 ticks.
        if ((_e.Clock & 31) == 0 && (_e.Clock & 32) != 0) _e.Fire(pod);
        return After.Keep;
    }

    private void MakeSpark(ObjectRecord from)
    {
        var slot = _e.PoolB.Allocate();
        if (slot < 0) return;

        var s = _e.PoolB.Slots[slot];
        s.Kind = Spark;
        s.Mode = 0; s.Size = 0; s.Hit = 0;
        s.X = from.X; s.Y = from.Y;
        // Random sideways velocity from 0 to 255, with a fixed vertical 0xFF00.
        s.Vx = (ushort)(_e.Rng.Next() & 255);
        s.Vy = 0xFF00;
        s.A = 28;                                      // lifetime in ticks
    }

    private After StepSpark(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (--r.A == 0) return After.Free;
        // The art moves back by 4 for every 4 ticks of remaining life.
        Sprites?.DrawFirstFlat(0x8C3D - (r.A & 0xFC), r.X, r.Y);
        return After.Keep;
    }
    #endregion

    #region Columns, emitters and guns
    private void MakeColumn(int place)
    {
        var slot = _e.PoolA.Allocate();
        if (slot < 0) return;

        var c = _e.PoolA.Slots[slot];
        c.Kind = Column;
        c.Mode = 3; c.Size = 0; c.Hit = 0;
        c.E = (ushort)ParentAddress;
        c.Vx = (ushort)place;
        // Marks this place for MakeGuns and clears the next one.
        _columnFlags[place] = 1;
        _columnFlags[place + 1] = 0;
        // Table bytes give whole-unit offsets from the accumulated deltas; C's low byte 0x40 keeps
        // the column alive while it grows.
        c.X = (ushort)((Tab(0xEE41 + 2 * place) << 8) + _originX);
        c.D = (ushort)((Tab(0xEE42 + 2 * place) << 8) + _originY);
        c.Y = Flat(c.D);
        c.Vy = 0x101;
        c.B = 0; c.C = 0x40;
    }

    /// <summary>The column grows in, then puts out its eleven pieces with a sound
    /// and counts down until it is freed.</summary>
    private After StepColumn(int slot, ObjectRecord r)
    {
        // Freed when the structure reaches phase 8.
        if (PoolBAt(r.E).A == 8) return After.Free;

        r.X += _deltaX; r.D += _deltaY;

        r.Y = Flat(r.D);
        // A zero count frees the column and lets SecondForm send another pair.
        if ((r.C & 0xFF) == 0) { _columnsOut = false; return After.Free; }
        // While growing, B runs from 0 to 63, with the art stepping every 16 ticks.
        if (r.B != 64)
        {
            Sprites?.DrawShip(0xF43A + ((r.B & 0xF0) >> 2), r.X, r.Y);
            r.B++;
            return After.Keep;
        }
        Sprites?.DrawLarge(0xF44A + ((_e.Clock & 1) << 2), r.X, r.Y);

        // With bit 15 set the pieces are out and the low byte counts down; the check above frees
        // the column 64 ticks later.
        if ((r.C & 0x8000) != 0) { r.C = (ushort)((((r.C & 0xFF) - 1) & 0xFFFF) | 0x8000); return After.Keep; }

        var back = r.D;
        // Eleven pieces are stacked 0x1000 apart, starting from the column's D, which is restored
        // afterwards; a full pool stops the stack early.
        for (var n = 0; n < 11; n++)
        {
            var pieceSlot = _e.PoolA.Allocate();
            if (pieceSlot < 0) break;

            var p = _e.PoolA.Slots[pieceSlot];
            p.Kind = ColumnPiece;
            p.Mode = 3; p.Size = 0; p.Hit = 0;
            p.Y = r.D;
            r.D += 0x1000;
            p.X = r.X;
            p.E = (ushort)_e.PoolA.AddressOf(slot);
        }
        r.D = back;
        r.C = 0x8040;
        _e.Sounds.Add(52);
        return After.Keep;
    }

    private After StepColumnPiece(int slot, ObjectRecord r)
    {
        var c = PoolAAt(r.E);
        // Freed along with its column, or when that slot now holds another kind.
        if ((c.C & 0xFF) == 0 || c.Kind != Column) return After.Free;

        r.X += _deltaX; r.Y += _deltaY;
        // Not drawn at Y 0xE000 or more, nor above the column's own D row.
        if (r.Y >= 0xE000) return After.Keep;
        if ((r.Y & 0xFF00) < (c.D & 0xFF00)) return After.Keep;

        Sprites?.DrawFirstFlat(0xF452 + ((_e.Rng.Next() & 3) << 2), r.X, r.Y);
        return After.Keep;
    }

    private void MakeEmitter(int n)
    {
        var slot = _e.PoolB.Allocate();
        if (slot < 0) return;

        var e = _e.PoolB.Slots[slot];
        e.Kind = Emitter;
        e.Mode = 0; e.Size = 0; e.Hit = 0;
        e.E = (ushort)ParentAddress;
        e.Vx = (ushort)n;
        // Offsets are word pairs from table entry 46 + 4n, placed on the accumulated deltas.
        e.X = (ushort)(TabWord(0xEE49 + 4 * n) + _originX);
        e.D = (ushort)(TabWord(0xEE4B + 4 * n) + _originY);
        e.Y = Flat(e.D);
        e.B = 256;
    }

    /// <summary>Rides with the structure and fires every 32 ticks during the sway.</summary>
    private After StepEmitter(int slot, ObjectRecord r)
    {
        if (PoolBAt(r.E).A == 8) return After.Free;

        r.X += _deltaX; r.D += _deltaY;
        r.Y = Flat(r.D);
        // Fires only in the sway row: B counts down from 256, shooting at 224, 192 and so on down
        // to 32, seven shots per 256 ticks.
        if (_move != 6) return After.Keep;
        if (--r.B == 0) r.B = 256;
        else if ((r.B & 31) == 0) MakeShot(r);
        return After.Keep;
    }

    private void MakeShot(ObjectRecord from)
    {
        var slot = _e.PoolA.Allocate();
        if (slot < 0) return;

        var s = _e.PoolA.Slots[slot];
        s.Kind = Shot;
        s.Mode = 3; s.Size = 0; s.Hit = 0;
        s.Y = from.D; s.X = from.X;
        // The angle is table entry 70 plus the emitter's number; Y starts at the emitter's
        // unflattened D, and both speeds are doubled.
        var angle = Tab(0xEE61 + from.Vx);
        s.C = (ushort)angle;
        var (vx, vy) = _e.Tables.VelocityE129(angle);
        s.Vx = (ushort)(vx << 1);
        s.Vy = (ushort)(vy << 1);
        s.A = 0;
    }

    private After StepShot(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
        // Angles of 64 and above pick the other art, and clock bit 2 alternates between two
        // frames.
        var art = 0xF3A2 + (r.C >= 64 ? 8 : 0) + (_e.Clock & 4);
        Sprites?.DrawFlatAll(art, r.X, r.Y >> 8);
        return After.Keep;
    }

    /// <summary>A gun at each of the first four places that has no column.</summary>
    private void MakeGuns()
    {
        // Places with a column flag are skipped, and the first four flags are cleared afterwards
        // for the next pair.
        for (var n = 0; n < 4; n++)
        {
            if (_columnFlags[n] != 0) continue;
            var slot = _e.PoolB.Allocate();
            if (slot < 0) continue;

            var g = _e.PoolB.Slots[slot];
            g.Kind = Gun;
            g.Mode = 0; g.Size = 0; g.Hit = 0;
            g.E = (ushort)ParentAddress;
            g.X = (ushort)((Tab(0xEE41 + 2 * n) << 8) + _originX);
            g.D = (ushort)((Tab(0xEE42 + 2 * n) << 8) + _originY);
            g.Y = Flat(g.D);
            g.Vy = 0x101;
            g.B = 64;
        }
        Array.Clear(_columnFlags, 0, 4);
    }

    /// <summary>Fires every 16 or 32 ticks, by the difficulty, until its count runs out.</summary>
    private After StepGun(int slot, ObjectRecord r)
    {
        if (PoolBAt(r.E).A == 8) return After.Free;

        r.X += _deltaX; r.D += _deltaY;
        r.Y = Flat(r.D);
        // B gives 64 ticks. With gate 31 one shot comes, at B = 32; with gate 15 three come, at
        // 48, 32 and 16.
        if (--r.B == 0) return After.Free;
        var gate = (_e.Difficulty & 2) != 0 ? 15 : 31;
        if ((r.B & gate) != 0) return After.Keep;

        _e.Sounds.Add(34);
        MakeGunShot(r);
        return After.Keep;
    }

    private void MakeGunShot(ObjectRecord from)
    {
        var slot = _e.PoolB.Allocate();
        if (slot < 0) return;

        var s = _e.PoolB.Slots[slot];
        s.Kind = GunShot;
        // Has Size 2 and checks hits in StepGunShot; its X speed aims at the ship, and Y is fixed
        // at 512.
        s.Mode = 0x804; s.Size = 2; s.Hit = 0;
        s.Y = from.D; s.X = from.X;
        s.A = 0; s.B = 32;
        s.E = from.E;
        var (vx, _) = _e.Tables.VelocityBBAE(_e.AngleToShip(s));
        s.Vx = vx;
        s.Vy = 512;
    }

    /// <summary>Y moves every tick, X every other tick.</summary>
    private After StepGunShot(int slot, ObjectRecord r)
    {
        // Dies with the structure, and also when hits destroy it.
        if (PoolBAt(r.E).A == 8) return _e.Die(slot, r);

        if ((_e.Clock & 1) == 0) r.X += r.Vx;
        r.Y += r.Vy;

        if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
        if (r.Hit != 0 && EnemySystem.TakeDamage(r)) return _e.Die(slot, r);
        Sprites?.DrawFlatAll(0xF3B2 + (_e.Clock & 4), r.X, r.Y >> 8);
        return After.Keep;
    }
    #endregion
}
