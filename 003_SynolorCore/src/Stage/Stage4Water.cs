/*
 * Per-frame vertical scroll, line-scroll tables and palette cycling for the water, lava and star
 * levels. Stage4Water moves a fixed-point camera toward the ship and pulls the ship's Y back by
 * the same step. Each StageRoutine builds its ripple from the previous frame's Bg1V and Bg2V, then
 * refreshes them from the new camera. Picture and Frame read the state left by the latest
 * StageRoutine. Stage5Lava, Stage6Camera, Stage6Colours and Stage6Stars each keep their own clocks
 * and advance them once per call.
 */
using Synolor.Core;

namespace Synolor.Core.Stage;

/// <summary>
/// The fourth level, a water level: Bg2 carries a 32-line ripple and the
/// camera follows the ship.
/// </summary>
public sealed class Stage4Water
{
    /// <summary>
    /// Ship line (shipY &gt;&gt; 8) the camera holds the ship at: lines below it scroll the camera
    /// down and lines above it scroll it up.
    /// </summary>
    public const int ShipCentre = 112;

    public const int CameraMax = 288;

    public const int WaterLevel = 320;

    public const int RippleLines = 32;
    public const int ScreenLines = 224;
    public const int SplashFrom = 312;
    public const int SplashTo = 328;
    public const int DeepWaterFrom = 240;

    private readonly IReadOnlyList<int> _sine;
    private readonly IReadOnlyList<int> _colours;

    /// <summary>
    /// Camera in 8.8 fixed point: the low byte is the fraction and bits 8 to 23 hold Camera, so a
    /// cameraStart of 100 stores 0x6400.
    /// </summary>
    private uint _camera;

    /// <summary>
    /// BuildRipple adds 2 before using the phase, so the first table is built from phase 0x1FE2.
    /// </summary>
    private const ushort RippleStartPhase = 0x1FE0;
    /// <summary>
    /// ColourCycle reads _colours[frame + colour] and _colours[7 + frame + colour], so the list
    /// needs at least 14 entries.
    /// </summary>
    public const int ColourRun = 6;
    public const int FirstColourA = 81;
    public const int FirstColourB = 113;

    private readonly ushort[] _ripple = new ushort[RippleLines];

    public ushort RipplePhase { get; private set; } = RippleStartPhase;

    public Stage4Water(
        int cameraStart,
        IReadOnlyList<int> sine,
        IReadOnlyList<int> colours
    ) {
        _camera = (uint)(cameraStart << 8);
        _sine = sine;
        _colours = colours;
    }

    public ushort Camera => (ushort)(_camera >> 8);

    public uint CameraBytes => _camera;

    public ushort Bg1V { get; private set; }

    public ushort Bg2V { get; private set; }

    /// <summary>
    /// StageRoutine overwrites Bg2V, but BuildRipple reads it first, so a value set here moves the
    /// next ripple's starting index.
    /// </summary>
    public void SetBg2V(ushort value) => Bg2V = value;

    public ushort Counter { get; private set; }

    /// <summary>
    /// Bits 2 and 3 of Counter give 0 to 3, changing every four frames. Counter 13 (0b1101) gives
    /// 3.
    /// </summary>
    public int SurfaceFrame => (Counter & 0x0C) >> 2;

    /// <summary>
    /// Advances only on gate 1 frames, and its low bit shifts both colour windows by one table
    /// entry.
    /// </summary>
    public ushort ColourClock { get; private set; }

    /// <summary>
    /// Signed: negative once the river has passed the top.
    /// </summary>
    public int WaterLine { get; private set; }

    public IReadOnlyList<ushort> Ripple => _ripple;

    public ushort FlatScroll { get; private set; }

    /// <summary>
    /// Only decides whether Picture carries the ripple. BuildRipple runs on every StageRoutine
    /// either way.
    /// </summary>
    public bool RippleOn { get; private set; }

    /// <summary>
    /// Builds the table at once, so Picture has rows straight away. This also advances RipplePhase
    /// by 2.
    /// </summary>
    public void TurnRippleOn(int bg2Position) {
        BuildRipple(bg2Position);
        RippleOn = true;
    }

    public bool SplashWanted { get; private set; }

    public int SplashLine { get; private set; }

    public bool DeepWater { get; private set; }

    public void StageRoutine(int gate, ref ushort shipY, int bg2Position, PaletteBuffer palette = null) {
        Counter++;
        BuildRipple(bg2Position);
        var shipLine = shipY >> 8;
        var target = shipLine + Bg1V;
        SplashWanted = target is >= SplashFrom and < SplashTo;
        // Screen line of the surface, wrapped to 0..511. Bg1V 288 gives 32.
        SplashLine = (WaterLevel - Bg1V) & 511;
        DeepWater = Bg1V >= DeepWaterFrom;

        // ((shipY >> 8) - 112) << 4: camera scroll rate
        var difference = (ushort)((shipLine - ShipCentre) * 16);
        // difference fits in a ushort because (0..255 - 112) * 16 runs from -1792 to 2288, so bit
        // 15 marks a ship above ShipCentre.
        if ((difference & 0x8000) == 0) {
            _camera += difference;
            // After a clamp shipY is not pulled back, so the ship keeps moving on screen past the
            // camera limit.
            if (Camera >= CameraMax) {
                SetCamera(CameraMax);
            } else {
                shipY = (ushort)(shipY - difference);
            }
        } else {
            // Below zero the uint wraps and bit 15 of Camera becomes set. Example: 0x0080 minus
            // 256 gives Camera 0xFFFE, which is clamped to 0.
            _camera -= (ushort)(-difference);
            if ((Camera & 0x8000) != 0) {
                SetCamera(0);
            } else {
                shipY = (ushort)(shipY - difference);
            }
        }

        Bg1V = Camera;
        // Bg2 scrolls at half the camera rate.
        Bg2V = (ushort)(Camera >> 1);
        if (gate == 1) {
            ColourCycle(palette);
        }
    }

    private void SetCamera(int position) {
        // Replaces only bits 8 to 23 and keeps the fraction byte and the top byte.
        _camera = (_camera & 0xFF0000FFu) | ((uint)position << 8);
    }

    /// <summary>
    /// Each of the 32 rows is bg2Position plus a signed offset of (sine * 2) &gt;&gt; 8. The sine
    /// index starts at ((Bg2V - Bg1V) &amp; 31) * 8 + phase and steps 8 per row, masked to 256
    /// entries.
    /// </summary>
    private void BuildRipple(int bg2Position) {
        // Can go negative: Bg1V 100 gives 220, and Bg1V 400 gives -80.
        WaterLine = WaterLevel - (Bg1V & 511);
        RipplePhase += 2;
        var index = (((Bg2V - Bg1V) & 31) * 8) + RipplePhase;
        for (var y = 0; y < RippleLines; y++) {
            var amplitude = (sbyte)((_sine[index & 255] * 2) >> 8);
            _ripple[y] = (ushort)(amplitude + bg2Position);
            index += 8;
        }
        FlatScroll = (ushort)bg2Position;
    }

    private void ColourCycle(PaletteBuffer palette) {
        ColourClock++;
        var frame = ColourClock & 1;
        for (var colour = 0; colour < ColourRun; colour++) {
            // A null palette still advances ColourClock but writes nothing.
            palette?.Load(FirstColourA + colour, [(ushort)_colours[frame + colour]]);
            palette?.Load(FirstColourB + colour, [(ushort)_colours[7 + frame + colour]]);
        }
    }

    public SideViewFrame Frame(StageScroll scroll) {
        return new SideViewFrame(
            scroll.Bg1.Position,
            (Bg1V - 1) & 1023,
            scroll.Bg2.Position,
            Bg2V, null, false, null, null
        ) { Water = Picture() };
    }

    /// <summary>
    /// The ripple is copied only while RippleOn and WaterLine &lt; 224, so later BuildRipple calls
    /// cannot change a picture already handed out. Otherwise it is null.
    /// </summary>
    public WaterPicture Picture() => new(
        Bg1V,
        Bg2V,
        SurfaceFrame,
        WaterLine,
        RippleOn && WaterLine < ScreenLines ? _ripple.ToArray() : null
    );
}

public sealed record WaterPicture(
    int Bg1V,
    int Bg2V,
    int SurfaceFrame,
    int WaterLine,
    IReadOnlyList<ushort> Ripple
)
{
    public const int FirstLine = 24;
    public const int BossCutLine = 128;

    public ushort[] Bg1Tilemap { get; init; }
    public int Bg1FirstLine { get; init; }
    public int Bg1EndLine { get; init; } = 224;

    public (ushort Base, ushort Delta)? Bg1Wave { get; init; }
}

/// <summary>
/// The fifth level: a 32-line lava wave below the flat lines, and the lava
/// and light colour cycles.
/// </summary>
public sealed class Stage5Lava
{
    public const int WaveLines = 32;
    public const int FirstLavaColour = 0x29;
    public const int LavaColours = 5;
    public const int FirstLightColour = 0x4B;
    public const int LightColours = 4;

    private readonly IReadOnlyList<int> _sine;
    private readonly IReadOnlyList<int> _pulse;
    private readonly IReadOnlyList<int> _forward;
    private readonly IReadOnlyList<int> _reverse;

    private const ushort StartBossClock4 = 0;
    private const ushort StartBossClock6 = 0;

    private readonly ushort[] _wave = new ushort[WaveLines];

    /// <summary>
    /// The clocks start from the caller's values and are cast to ushort.
    /// </summary>
    public Stage5Lava(
        IReadOnlyList<int> sine,
        IReadOnlyList<int> pulse,
        IReadOnlyList<int> forward,
        IReadOnlyList<int> reverse,
        int flatLines,
        int startPhase,
        int pulseClock,
        int lavaClock
    ) {
        _sine = sine;
        _pulse = pulse;
        _forward = forward;
        _reverse = reverse;
        FlatLines = flatLines;

        WavePhase = (ushort)startPhase;
        PulseClock = (ushort)pulseClock;
        LavaClock = (ushort)lavaClock;
    }

    /// <summary>
    /// Lines above FlatLines scroll by FlatScroll. From FlatLines down they use the wave rows.
    /// </summary>
    public int FlatLines { get; }

    public ushort WavePhase { get; private set; }

    public IReadOnlyList<ushort> Wave => _wave;

    public ushort FlatScroll { get; private set; }

    public ushort PulseClock { get; private set; }

    public ushort LavaClock { get; private set; }

    /// <summary>
    /// The wave is rebuilt on every call. Gate 3 swaps the light and lava cycles for BossColours
    /// and returns. Gate 2 writes the lava run from 0x2D down to 0x29 using the reverse table.
    /// </summary>
    public void StageRoutine(int gate, int bg1V, int bg2V, int horizontal, PaletteBuffer palette = null, BossRings rings = null) {
        BuildWave(bg1V, bg2V, horizontal);
        if (gate == 3) {
            BossColours(palette, rings);
            return;
        }

        // PulseClock runs 0 to 63. (clock >> 3) & 254 gives an even start of 0 to 6, and the +2
        // mod 10 steps visit _pulse indexes 0 to 4. Clock 50 writes entries 3, 4, 0 and 1.
        PulseClock = (ushort)((PulseClock + 1) < 64 ? PulseClock + 1 : 0);
        var pulse = (PulseClock >> 3) & 254;
        for (var colour = 0; colour < LightColours; colour++) {
            palette?.Load(FirstLightColour + colour, [_pulse[pulse >> 1]]);
            pulse = (pulse + 2) % 10;
        }

        // LavaClock runs 0 to 39, and its start index 0 to 4 moves every 8 frames. Clock 20 gives
        // a start of 2, writing entries 2, 3, 4, 0 and 1.
        LavaClock = (ushort)((LavaClock + 1) < 40 ? LavaClock + 1 : 0);
        var lava = (LavaClock >> 2) & 254;
        for (var colour = 0; colour < LavaColours; colour++) {
            if (gate == 2) {
                palette?.Load(0x2D - colour, [_reverse[lava >> 1]]);
            } else {
                palette?.Load(FirstLavaColour + colour, [_forward[lava >> 1]]);
            }

            lava = (lava + 2) % 10;
        }
    }

    public ushort BossClock4 { get; private set; }

    public ushort BossClock6 { get; private set; }

    /// <summary>
    /// The clocks advance even when rings is null. Then only the writes are skipped.
    /// </summary>
    private void BossColours(PaletteBuffer palette, BossRings rings) {
        LavaClock = (ushort)((LavaClock + 1) < 40 ? LavaClock + 1 : 0);
        var entry = (LavaClock >> 2) & 254;
        for (var colour = 0; colour < 5; colour++) {
            if (rings != null) {
                palette?.Load(0x5E - colour, [rings.D079[entry >> 1]]);
            }

            entry = (entry + 2) % 10;
        }

        // BossClock6 runs 0 to 31, giving starts 0 to 3. The mod 8 steps use D0BB entries 0 to 3.
        BossClock6 = (ushort)((BossClock6 + 1) < 32 ? BossClock6 + 1 : 0);
        entry = (BossClock6 >> 2) & 254;
        for (var colour = 0; colour < 4; colour++) {
            if (rings != null) {
                palette?.Load(0x7E - colour, [rings.D0BB[entry >> 1]]);
            }

            entry = (entry + 2) % 8;
        }

        // BossClock4 runs 0 to 23, and the mod 6 steps use entries 0 to 2.
        BossClock4 = (ushort)((BossClock4 + 1) < 24 ? BossClock4 + 1 : 0);
        entry = (BossClock4 >> 2) & 254;
        for (var colour = 0; colour < 3; colour++) {
            if (rings != null) {
                palette?.Load(0xB8 + colour, [rings.CDD1[entry >> 1]]);
            }

            // The step after the third colour is skipped, so the CDD7 run starts at the same entry
            // the last CDD1 colour used.
            if (colour < 2) {
                entry = (entry + 2) % 6;
            }
        }

        for (var colour = 0; colour < 3; colour++) {
            if (rings != null) {
                palette?.Load(0xBD - colour, [rings.CDD7[entry >> 1]]);
            }

            entry = (entry + 2) % 6;
        }
    }

    /// <summary>
    /// Works the same way as Stage4Water's ripple, but with the scroll values passed in.
    /// </summary>
    private void BuildWave(int bg1V, int bg2V, int horizontal) {
        WavePhase += 2;
        var index = (((bg2V - bg1V) & 31) * 8) + WavePhase;
        for (var row = 0; row < WaveLines; row++) {
            _wave[row] = (ushort)((sbyte)((_sine[index & 255] * 2) >> 8) + horizontal);
            index += 8;
        }

        FlatScroll = (ushort)horizontal;
    }

    public ushort ScrollAt(int line) => line >= FlatLines
            ? _wave[(line - FlatLines) % WaveLines]
            : FlatScroll;
}

/// <summary>
/// BossColours reads five entries of D079, four of D0BB and three each of CDD1 and CDD7.
/// </summary>
public sealed record BossRings(
    IReadOnlyList<int> D079,
    IReadOnlyList<int> D0BB,
    IReadOnlyList<int> CDD1,
    IReadOnlyList<int> CDD7
);

/// <summary>
/// The sixth level camera: a position kept in four bytes that follows the
/// ship and wraps at 512 lines.
/// </summary>
public sealed class Stage6Camera
{
    public ushort Bg1V { get; private set; }

    public ushort Bg2V { get; private set; }

    /// <summary>
    /// The words are split little-endian, with Word58 as the low half of the 32-bit position.
    /// </summary>
    public void Seed(ushort word58, ushort word5A, ushort bg1V, ushort bg2V) {
        _camera[0] = (byte)word58;
        _camera[1] = (byte)(word58 >> 8);
        _camera[2] = (byte)word5A;
        _camera[3] = (byte)(word5A >> 8);
        Bg1V = bg1V;
        Bg2V = bg2V;
    }

    public void SetBg1V(ushort bg1V) => Bg1V = bg1V;

    public ushort Word58 => (ushort)(_camera[0] | (_camera[1] << 8));

    public ushort Word5A => (ushort)(_camera[2] | (_camera[3] << 8));

    public ushort Step(ushort shipY) {
        var difference = ((((shipY >> 8) & 255) - 112) * 8) & 0xFFFF;
        var position = Word58 | ((uint)Word5A << 16);
        if ((difference & 0x8000) == 0) {
            position += (uint)difference;
        } else {
            position -= (uint)(-difference & 0xFFFF);
        }

        _camera[0] = (byte)position;
        _camera[1] = (byte)(position >> 8);
        _camera[2] = (byte)(position >> 16);
        _camera[3] = (byte)(position >> 24);

        var line = (_camera[1] | (_camera[2] << 8)) & 511;
        _camera[1] = (byte)line;
        _camera[2] = (byte)(line >> 8);
        Bg1V = (ushort)line;
        // Bg2 sits 256 lines below Bg1.
        Bg2V = (ushort)(line + 256);
        return (ushort)(shipY - difference);
    }

    private readonly byte[] _camera = new byte[4];
}

/// <summary>
/// The sixth level colour updates.
/// </summary>
public sealed class Stage6Colours
{
    private IReadOnlyList<int> _low;
    private IReadOnlyList<int> _high;

    public Stage6Colours(IReadOnlyList<int> low, IReadOnlyList<int> high)
    {
        _low = low;
        _high = high;
    }

    public ushort C0 { get; set; }

    public byte C2 { get; set; }

    public byte C4 { get; set; }

    public byte C6 { get; set; }

    /// <summary>
    /// Turns an address into a list index. Lo(0xE32B) reads _low[3], and Hi(0xE7E1) reads
    /// _high[43].
    /// </summary>
    private int Lo(int address) => _low[(address - 0xE325) / 2];
    private int Hi(int address) => _high[(address - 0xE78B) / 2];

    /// <summary>
    /// Values 0 to 127 pass unchanged and 128 to 255 mirror back down, so a steadily rising byte
    /// becomes a rise and fall. 200 gives 55.
    /// </summary>
    private static int Triangle(int value) => (value & 0x80) == 0 ? value : value ^ 0xFF;

    public void Gate1(PaletteBuffer palette) {
        // Counts 39 down to 0, and the default 0 wraps to 39 on the first call. Later also changes
        // C0's low byte, so mixing both calls disturbs this count.
        C0 -= 1;
        if ((short)C0 < 0) {
            C0 = 39;
        }

        // The frame offset is an even 0 to 8, so the five colours rotate through Lo indexes 3 to
        // 7.
        var frame = (C0 >> 2) & 254;
        for (var colour = 49; colour <= 53; colour++) {
            palette.Set(colour, Lo(0xE32B + frame));
            if ((frame += 2) == 10) {
                frame = 0;
            }
        }

        C2 += 16;
        // Scale runs 128 to 255 and back over 16 calls.
        var index = (Triangle(C2) + 128) & 255;
        foreach (var (colour, address) in new[] {
            (72, 0xE359), (73, 0xE35B), (74, 0xE35D), (75, 0xE35F), (78, 0xE365), (79, 0xE367)
        }) {
            palette.Set(colour, PaletteBuffer.Scale(Lo(address), index));
        }

        C4 += 2;
        // Scale runs 0 to 254 and back over 128 calls.
        index = (Triangle(C4) << 1) & 255;
        foreach (var (colour, address) in new[] {
            (46, 0xE325), (47, 0xE327), (110, 0xE3A5), (111, 0xE3A7)
        }) {
            palette.Set(colour, PaletteBuffer.Scale(Lo(address), index));
        }

        C6 += 1;
        // Period of 256 calls, applied with Whiten instead of Scale.
        index = (Triangle(C6) << 1) & 255;
        palette.Set(63, PaletteBuffer.Whiten(Lo(0xE347), index));
    }

    public void Later(PaletteBuffer palette) {
        // Only the low byte advances by 2. The high byte is kept.
        C0 = (ushort)((C0 & 0xFF00) | (byte)(C0 + 2));
        var low = C0 & 255;
        var index = (((low & 0x80) == 0 ? low : low ^ 0xFF) << 1) & 255;
        // Ranges 128 to 255 in step with index. Colour 89 uses 255 - index / 2, the opposite
        // phase, and colour 95 uses the raw sawtooth byte.
        var middle = ((index >> 1) + 128) & 255;

        palette.Set(46, PaletteBuffer.Scale(Hi(0xE78B), index));
        palette.Set(47, PaletteBuffer.Scale(Hi(0xE78D), index));
        foreach (var (colour, address) in new[] {
            (60, 0xE7A7), (61, 0xE7A9), (62, 0xE7AB), (63, 0xE7AD), (88, 0xE7DF)
        }) {
            palette.Set(colour, PaletteBuffer.Scale(Hi(address), middle));
        }

        palette.Set(89, PaletteBuffer.Scale(Hi(0xE7E1), (255 - (index >> 1)) & 255));
        palette.Set(95, PaletteBuffer.Scale(Hi(0xE7ED), low));
    }
}

/// <summary>
/// Bundles the level 6 camera, stars and colours, and runs the fade through the low byte of a
/// caller-owned register.
/// </summary>
public sealed class Stage6Picture
{
    public Stage6Picture(Stage6Colours colours)
    {
        Camera = new Stage6Camera();
        Stars = new Stage6Stars();
        Colours = colours;
    }

    public Stage6Camera Camera { get; }
    public Stage6Stars Stars { get; }
    public Stage6Colours Colours { get; }

    public bool Gate5Ended { get; private set; }

    public int? FixedColourWrites { get; private set; }

    /// <summary>
    /// Mode 0x74 raises the low byte by 1 until 0xFF, then only returns 5. Any other mode lowers it
    /// by 1. When it would reach 0, Gate5Ended is set and 2 is returned without writing the
    /// register or FixedColourWrites.
    /// </summary>
    public int Fade(int sectionMode, ref ushort register0602) {
        Gate5Ended = false;
        const ushort startWhite = 0xFF;
        var low = register0602 & 255;
        int delta;
        if (sectionMode == 0x74) {
            if (low >= startWhite) {
                return 5;
            }

            delta = 1;
        } else {
            delta = 255;
        }

        var updated = (low + delta) & 255;
        if (updated == 0) {
            Gate5Ended = true;
            return 2;
        }

        register0602 = (ushort)((register0602 & 0xFF00) | updated);
        FixedColourWrites = updated;
        return 5;
    }
}

/// <summary>
/// The star rows of level 6. From line 24 down the 19 rows repeat; every
/// frame each row moves three pixels plus the carry of its fraction.
/// </summary>
public sealed class Stage6Stars
{
    public const int Rows = 19;
    public const int FirstLine = 24;

    /// <summary>
    /// Copies the first 19 entries of each list, so each list needs at least that many.
    /// </summary>
    public void Seed(
        IReadOnlyList<ushort> whole,
        IReadOnlyList<ushort> fraction,
        IReadOnlyList<ushort> speed
    ) {
        for (var row = 0; row < Rows; row++) {
            _whole[row] = whole[row];
            _fraction[row] = fraction[row];
            _speed[row] = speed[row];
        }
    }

    private readonly ushort[] _whole = new ushort[Rows];
    private readonly ushort[] _fraction = new ushort[Rows];
    private readonly ushort[] _speed = new ushort[Rows];

    public IReadOnlyList<ushort> Whole => _whole;
    public IReadOnlyList<ushort> Fraction => _fraction;

    public void Step() {
        for (var row = 0; row < Rows; row++) {
            // A 32-bit sum whose bit 16 carries into Whole. Fraction 0xF000 plus speed 0x2000
            // leaves 0x1000 and adds 4 to Whole.
            var total = _fraction[row] + _speed[row];
            _fraction[row] = (ushort)total;
            _whole[row] = (ushort)(_whole[row] + 3 + (total >> 16));
        }
    }

    public int Scroll(int line) => line < FirstLine ? 0 : _whole[(line - FirstLine) % Rows];
}
