/*
 * Runs a frame-by-frame ending sequence as a state machine. Each Step advances the sub-state
 * counter Sub through scenes that load palettes and layer settings, move debris and ship sprites,
 * scroll layers, roll text letter by letter and fade colours; View takes a snapshot of the result
 * for drawing. Two 256-entry palettes are shared by every stage: _target holds the colours a fade
 * works from, and _shown holds what is displayed. Timer and the counters _e04 to _e18 mean
 * different things in each sub-state, so each state relies on SetUp or the previous state leaving
 * them at the values it expects. Level picks the branch after the ship leaves: 0 goes to the easy
 * text, 1 goes to the normal text after the Earth approach, and any other value continues to the
 * hard-text scenes, where Done is set only for Level 2.
 */
using Synolor.Core.Objects;
using Synolor.Core.Sound;
using Synolor.Core.Stage;

namespace Synolor.Core.Flow;

/// <summary>
/// Call Start before a run, then call Step once per frame and read View, Sound and the public
/// properties until Done becomes true.
/// </summary>
public sealed class EndingScreen
{
    /// <summary>
    /// Number of steps already spent in Sub 2 before ShipNears pushes sound 101. _subSteps reads 0
    /// on the first step of a state, so the push lands on that state's 56th step.
    /// </summary>
    public const int SoundDriverBusySteps = 55;

    /// <summary>
    /// Maps each Sub value whose step calls SetUp to the scene index it loads there; for example,
    /// Sub 8 loads scene 2.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, int> SetUps = new Dictionary<int, int>
    {
        [0] = 0,
        [5] = 1,
        [8] = 2,
        [12] = 3,
    };

    private readonly EndingTables _tables;
    /// <summary>
    /// Fades scale from _target into _shown, and effects write into either one; both are indexed 0
    /// to 255.
    /// </summary>
    private readonly ushort[] _target = new ushort[256];
    private readonly ushort[] _shown = new ushort[256];
    /// <summary>
    /// Fixed pool of debris slots that RunDebris switches on and off and reuses.
    /// </summary>
    private readonly Debris[] _debris;
    private readonly List<OamEntry> _sprites = new();
    /// <summary>
    /// Pairs of (map cell, tile) added by PilotText; a map row is 32 cells wide.
    /// </summary>
    private readonly List<(int, int)> _text = new();
    /// <summary>
    /// Four values rebuilt by Matrix from _e14, _e16 and _e18.
    /// </summary>
    private readonly int[] _matrix = new int[4];
    /// <summary>
    /// Staff-roll letter slots: 0 to 15 form the upper row and 16 to 31 the lower row, and 0 means
    /// the slot is not drawn.
    /// </summary>
    private readonly int[] _letters = new int[32];
    private int _scene = -1;
    private int _main;
    private int _sub;
    private int _math;
    private int _bg1H;
    private int _bg1V;
    private int _bg2H;
    private int _bg2V;
    private int _bg1Map;
    /// <summary>
    /// -1 means the matching Patch method has not run since Start.
    /// </summary>
    private int _patch575 = -1;
    private int _patch5CC = -1;
    /// <summary>
    /// Consecutive steps the current Sub value has lasted, counted before this step's change.
    /// </summary>
    private int _subSteps;
    /// <summary>
    /// General counters whose meaning changes by state. _e04 is a countdown, a text index or the
    /// staff phase; _e06 is a page or frame number; _e08 is a letter index; _e0A is a flag or
    /// delay; _e14 is an angle; _e16 and _e18 are scales.
    /// </summary>
    private int _e04;
    private int _e06;
    private int _e08;
    private int _e0A;
    private int _e14;
    private int _e16;
    private int _e18;
    private int _centreX;
    private int _centreY;
    private int _shipX;
    private int _shipY;
    private int _shipVx;
    private int _shipVy;
    private int _edgeX;
    private int _topBrightness;
    private int _clock;

    public EndingScreen(EndingTables tables)
    {
        _tables = tables;
        Sound = new SoundQueue();
        // Creates 28 slots once; ClearObjects only resets them, so no slot is ever added or
        // removed.
        _debris = Enumerable.Range(0, 28).Select(_ => new Debris()).ToArray();
    }

    public SoundQueue Sound { get; set; }
    public IReadOnlyList<ushort> Target => _target;
    public int Sub { get; private set; }
    public int Timer { get; private set; }
    public int Fade { get; private set; }
    public int Level { get; private set; }
    /// <summary>
    /// Reset to -1 at the start of every Step, so it reports only a scene loaded during the latest
    /// step.
    /// </summary>
    public int SetUpScene { get; private set; } = -1;
    /// <summary>
    /// Stays null until Sub 1 first runs, and from then on holds the topBrightness given to Start.
    /// </summary>
    public int? Brightness { get; private set; }
    public bool Done { get; private set; }
    /// <summary>
    /// Order is _e04, _e06, _e08, _e0A, _e14, _e16, _e18.
    /// </summary>
    public (int, int, int, int, int, int, int) Counters => (_e04, _e06, _e08, _e0A, _e14, _e16, _e18);

    /// <summary>
    /// The centre defaults hold only until ShipNears overwrites them with 112 and 128.
    /// </summary>
    public void Start(int level, int topBrightness, int centreX = 14, int centreY = 0xBF20)
    {
        Array.Clear(_target);
        Array.Clear(_shown);
        Sub = 0;
        Timer = 0;
        Fade = 0;
        Done = false;
        _scene = -1;
        SetUpScene = -1;
        Brightness = null;
        Level = level;
        _topBrightness = topBrightness;
        _e04 = 0;
        _e06 = 0;
        _e08 = 0;
        _e0A = 0;
        _e14 = 0;
        _e16 = 0;
        _e18 = 0;
        _centreX = centreX;
        _centreY = centreY;
        Array.Clear(_matrix);
        _bg1H = 0;
        _bg1V = 0;
        _bg2H = 0;
        _bg2V = 0;
        _main = 0;
        _sub = 0;
        _math = 0;
        _bg1Map = 0;
        _patch575 = -1;
        _patch5CC = -1;
        _text.Clear();
        _sprites.Clear();
        ClearObjects();
    }

    /// <summary>
    /// Carries colours over from the previous screen: entries 208 to 255 go into both palettes and
    /// entries 49 to 127 into the displayed one only. Both lists need at least 256 entries, and the
    /// call must come after Start, because Start clears both palettes.
    /// </summary>
    public void KeepColours(IReadOnlyList<ushort> shown, IReadOnlyList<ushort> target)
    {
        for (int i = 208; i < 256; i++)
        {
            _shown[i] = shown[i];
            _target[i] = target[i];
        }
        for (int i = 49; i < 128; i++)
        {
            _shown[i] = shown[i];
        }
    }

    public void Step(int clock, Rng rng)
    {
        SetUpScene = -1;
        _clock = clock;
        // The fade runs before the switch, so a FadeIn or FadeOut chosen in this step first
        // changes colours on the next step.
        StepFade(clock);
        // Sub is compared with this value afterwards to decide whether _subSteps restarts.
        int before = Sub;
        switch (Sub)
        {
            case 0:
                Timer = 0;
                Fade = 0;
                ClearObjects();
                _sprites.Clear();
                SetUp(0);
                Sound.Load(0x8117);
                Sound.Push(110);
                Sound.Push(100);
                Next();
                break;
            case 1:
                _sprites.Clear();
                if (PlanetBursts(rng))
                {
                    Next();
                }
                break;
            case 2:
                Patch575();
                _sprites.Clear();
                if (ShipNears(rng))
                {
                    Next();
                }
                break;
            case 3:
                Patch575();
                _sprites.Clear();
                if (ShipTurns(rng))
                {
                    // Seeds ShipSettles' countdown. At 512 it gives scale 192 and angle 256, the
                    // values ShipTurns ended on, so the ship does not jump.
                    _e04 = 512;
                    Next();
                }
                break;
            case 4:
                // ShipSettles advances Sub itself once its countdown ends.
                ShipSettles(rng);
                break;
            case 5:
                SetUp(1);
                FadeIn();
                Next();
                break;
            case 6:
                // The first text appears after the 128-step Timer set by SetUp(1), then one entry
                // every 8 steps.
                if (PilotText())
                {
                    Timer = 512;
                    Sound.Push(118);
                    Next();
                }
                break;
            case 7:
                // Counts down from 512. The fade-out starts at 256 and takes 64 steps, so it ends
                // long before the sound load at 0.
                if (--Timer == 0)
                {
                    Sound.Load(0x818C);
                    Next();
                }
                else if (Timer == 256)
                {
                    FadeOut();
                }
                break;
            case 8:
                SetUp(2);
                _e04 = 0;
                _e06 = 0;
                _e08 = 0;
                _e0A = 0;
                Sound.Push(102);
                Next();
                break;
            case 9:
                // Staff advances Sub itself after the sixteenth page.
                StaffRoll(rng);
                break;
            case 10:
                // Goes to Sub 11, or jumps to Sub 18 when Level is 0.
                ShipLeaves(rng);
                break;
            case 11:
                // Keeps drawing until the fade-out started by ShipLeaves reaches 0.
                ShipFrame(rng, () =>
                {
                    if (Fade == 0)
                    {
                        Next();
                    }
                });
                break;
            case 12:
                SetUp(3);
                FadeIn();
                Timer = 0;
                Next();
                break;
            case 13:
                EarthNears();
                break;
            case 14:
                EarthFadesIn();
                break;
            case 15:
                EarthTurns();
                break;
            case 16:
                HardTextFadesIn();
                break;
            case 17:
                // Only Level 2 finishes here; for any other level, Sub stays at 17.
                if (Level == 2)
                {
                    HandOver();
                }
                break;
            case 18:
                EasyText(rng);
                break;
            case 19:
                // Sub stays at 19, so once the fade ends HandOver runs again on every later step.
                ShipFrame(rng, () =>
                {
                    if (Fade == 0)
                    {
                        HandOver();
                    }
                });
                break;
            case 20:
                NormalText();
                break;
            case 21:
                if (Fade == 0)
                {
                    HandOver();
                }
                break;
        }
        // For example, the first step after a change reads 0, and the next reads 1.
        _subSteps = Sub == before ? _subSteps + 1 : 0;
    }

    /// <summary>
    /// The collection expressions copy the palette, text and sprites, so a returned view keeps this
    /// step's contents while later steps change the buffers.
    /// </summary>
    public EndingView View(int brightness) =>
        new EndingView(
            _scene,
            [.. _shown],
            _bg1H,
            _bg1V,
            _bg2H,
            _bg2V,
            _main,
            _sub,
            _math,
            (_matrix[0], _matrix[1], _matrix[2], _matrix[3]),
            _centreX,
            _centreY,
            _bg1Map,
            [.. _text],
            (_patch575, _patch5CC),
            [.. _sprites],
            brightness);

    /// <summary>
    /// Converts a character to a tile number, with separate offsets for each range: 'A' gives 171,
    /// 'E' gives 175, 'F' gives 182 and 'b' gives 215. Any character not listed, including other
    /// lowercase letters, gives 204.
    /// </summary>
    public static int Character(int c) => c switch
    {
        '.' => 203,
        'a' => 205,
        ')' => 206,
        '(' => 207,
        '1' => 208,
        '2' => 209,
        '+' => 210,
        '-' => 211,
        '&' => 212,
        '@' => 213,
        'r' => 214,
        >= 'b' and <= 'f' => c + 117,
        >= 'A' and < 'F' => c + 106,
        >= 'F' and <= 'Z' => c + 112,
        _ => 204,
    };

    /// <summary>
    /// Builds an 8-bit reciprocal of scale from 0x8000 and divides half of value by it, which
    /// approximates value * scale / 0x8000. For example, value 0x1000 with scale 0x180 gives a
    /// reciprocal of 0x4000 / 0xC0 = 85, then 0x800 / 85 = 24, doubled to 48, which equals 4096 *
    /// 384 / 32768.
    /// </summary>
    public static int Divide(int value, int scale)
    {
        // A zero divisor yields 0xFFFF rather than throwing.
        static int Div(int n, int d) => d != 0 ? n / d : 0xFFFF;

        var (one, scaleDivisor) = Normalise(0x8000, scale & 0xFFFF);
        int reciprocal = Div(one, scaleDivisor & 255);
        // Halving keeps the numerator below 0x8000; 0xFFFF is treated as 0x8000 after halving
        // instead of 0x7FFF.
        int half = (value & 0xFFFF) == 0xFFFF ? 0x8000 : (value & 0xFFFF) >> 1;
        var (numerator, divisor) = Normalise(half, reciprocal);
        // Doubling undoes the halving, and the mask keeps the result within 16 bits.
        return (Div(numerator, divisor & 255) << 1) & 0xFFFF;
    }

    /// <summary>
    /// Shifts both values right so that the highest set bit of d among bits 15 to 8 lands on bit 7,
    /// leaving d under 256. For example, (0x8000, 0x180) becomes (0x4000, 0xC0). A d below 256 is
    /// returned unchanged.
    /// </summary>
    internal static (int, int) Normalise(int n, int d)
    {
        for (int bit = 15; bit >= 8; bit--)
        {
            if (((d >> bit) & 1) != 0)
            {
                return (n >> (bit - 7), d >> (bit - 7));
            }
        }
        return (n, d);
    }

    private void Next() => Sub++;

    private void FadeIn() => Fade = 0x8000;

    private void FadeOut() => Fade = 256;

    private void HandOver() => Done = true;

    /// <summary>
    /// A fade-in counts from 0x8000 up by 4 and, on the 64th step, reaches 0x8100: Fade is then
    /// cleared and _target is copied in whole. A fade-out counts from 256 down by 4; the 64th step
    /// reaches 0 and still scales with 0, and later steps return early.
    /// </summary>
    private void StepFade(int clock)
    {
        if (Fade == 0)
        {
            return;
        }
        if ((Fade & 0x8000) != 0)
        {
            Fade += 4;
            if (Fade == 0x8100)
            {
                Fade = 0;
                Array.Copy(_target, _shown, 256);
                return;
            }
        }
        else
        {
            Fade -= 4;
        }
        // Only half the palette is rescaled per step: entries 0 to 127 on odd clocks and 128 to
        // 255 on even clocks.
        int first = (clock & 1) != 0 ? 0 : 128;
        for (int i = first; i < first + 128; i++)
        {
            _shown[i] = PaletteBuffer.Scale(_target[i], Fade);
        }
    }

    /// <summary>
    /// Applies a scene's colour loads and layer values, resets all scroll offsets, then performs
    /// the scene's own setup.
    /// </summary>
    private void SetUp(int scene)
    {
        IntroScene setUp = _tables.Scenes[scene];
        _scene = scene;
        SetUpScene = scene;
        foreach (IntroColours load in setUp.Loads)
        {
            for (int i = 0; i < load.Colours.Count; i++)
            {
                (load.Shown ? _shown : _target)[load.First + i] = load.Colours[i];
            }
        }
        _main = setUp.Main;
        _sub = setUp.Sub;
        _math = setUp.Math;
        _bg1H = 0;
        _bg1V = 0;
        _bg2H = 0;
        _bg2V = 0;
        switch (scene)
        {
            case 0:
                for (int i = 0; i < 80; i++)
                {
                    _shown[128 + i] = _tables.ShipColours[i];
                }
                for (int i = 1; i < 49; i++)
                {
                    _shown[i] = 0xFFFF;
                }
                ClearObjects();
                _edgeX = 0x6000;
                _shipX = 0x6000;
                _shipY = 0x2000;
                break;
            case 1:
                Timer = 128;
                _e04 = 0;
                break;
            case 2:
                _bg1H = 32;
                ClearObjects();
                break;
            case 3:
                // 0xFFC8 is -56 as a 16-bit value, the same offset EarthNears keeps between _bg1H
                // and _bg2H.
                _bg1H = 0xFFC8;
                _bg1Map = 0;
                _shipX = 0x2300;
                _shipY = 0xA000;
                // 0xFFE0 is -32 as a 16-bit value; ShipToEarth uses both velocities and the
                // 44-step frame length below.
                _shipVx = 160;
                _shipVy = 0xFFE0;
                _e04 = 44;
                _e06 = 0;
                break;
        }
    }

    /// <summary>
    /// Switches off every debris slot and zeroes the ship's position and velocity.
    /// </summary>
    private void ClearObjects()
    {
        foreach (Debris debris in _debris)
        {
            debris.On = false;
            debris.X = debris.Y = debris.Vx = debris.Vy = debris.Count = debris.Kind = 0;
        }
        _shipX = _shipY = _shipVx = _shipVy = 0;
    }

    /// <summary>
    /// Moves two frames right by 16 per step from 0x6000. Reaching 0x8800 takes 0x2800 / 16 = 640
    /// steps, after which the method sets the state Sub 2 needs and returns true.
    /// </summary>
    private bool PlanetBursts(Rng rng)
    {
        Brightness = _topBrightness;
        Draw(0xF207, _edgeX, 0x2000);
        Draw(0xF20B, _edgeX, 0x6000);
        _edgeX = (_edgeX + 16) & 0xFFFF;
        // _e0A is cleared here because ShipNears uses it as its once-only sound flag.
        if (_edgeX >= 0x8800)
        {
            Timer = 0;
            _main = 0;
            _sub = 17;
            _e0A = 0;
            Sound.LoadDeferred(0x8183);
            return true;
        }
        _shown[0] = 0xFFFF;
        RunDebris(0x105, rng);
        // Timer cycles 0 to 23, and Timer & 24 picks a 16-colour block every 8 steps: Timer 0 to 7
        // reads from 96, 8 to 15 from 112, and 16 to 23 from 128.
        Timer = Timer + 1 >= 24 ? 0 : Timer + 1;
        int first = 96 + (Timer & 24) * 2;
        for (int i = 0; i < 16; i++)
        {
            _shown[128 + i] = _target[first + i];
        }
        return false;
    }

    /// <summary>
    /// Over 512 steps it turns the angle, shrinks the scale, scrolls layer 1 and whitens colours 1
    /// to 47. It returns true at Timer 512 with Timer reset.
    /// </summary>
    private bool ShipNears(Rng rng)
    {
        if (_e0A == 0 && _subSteps >= SoundDriverBusySteps)
        {
            _e0A = 1;
            Sound.Push(101);
        }
        RunDebris(0x104, rng);
        _centreX = 112;
        _centreY = 128;
        Timer++;
        _e14 = (Timer & 255) * 2;
        // The scale falls from 384 towards 256; for example, Timer 200 gives 384 - 50 = 334.
        _e16 = _e18 = (384 - (Timer >> 2)) & 0xFFFF;
        _bg1H = (64 - (Timer >> 3)) & 0xFFFF;
        _bg1V = ((Timer >> 4) - 32) & 0xFFFF;
        Matrix();
        if (Timer == 512)
        {
            Timer = 0;
            return true;
        }
        // Runs from 0 up to 255 as Timer runs from 1 to 511; Timer 300 gives 150.
        int amount = (Timer >> 1) & 255;
        for (int i = 1; i < 48; i++)
        {
            _shown[i] = PaletteBuffer.Whiten(_target[i], amount);
        }
        return false;
    }

    /// <summary>
    /// Over 256 steps the scale falls from 256 towards 192 while colours 128 to 207 and colour 0
    /// are whitened by Timer &amp; 255.
    /// </summary>
    private bool ShipTurns(Rng rng)
    {
        RunDebris(4, rng);
        // The ship is drawn only on odd clocks.
        if ((_clock & 1) != 0)
        {
            Draw(0xF20F, 0x0C00, 0x5000);
        }
        Timer++;
        _e16 = _e18 = (256 - (Timer >> 2)) & 0xFFFF;
        _e14 = Timer & 511;
        Matrix();
        if (Timer == 256)
        {
            Timer = 0;
            return true;
        }
        int amount = Timer & 255;
        for (int i = 0; i < 80; i++)
        {
            _shown[128 + i] = PaletteBuffer.Whiten(_target[128 + i], amount);
        }
        _shown[0] = PaletteBuffer.Whiten(0, amount);
        return false;
    }

    /// <summary>
    /// Counts _e04 down from 512: the scale goes from 192 to 128 (512 / 8 + 128 at the start), and
    /// the angle goes from 256 to 0.
    /// </summary>
    private void ShipSettles(Rng rng)
    {
        _e16 = _e18 = (_e04 >> 3) + 128;
        _e14 = (512 - (_e04 >> 1)) & 511;
        Matrix();
        // The zero check comes before the decrement, so Sub advances one step after _e04 reaches
        // 0, with the matrix built at scale 128 and angle 0.
        if (_e04 == 0)
        {
            Next();
            return;
        }
        // The fade-out starts 128 steps before the end and takes 64 steps, so it finishes first.
        if (--_e04 == 128)
        {
            FadeOut();
        }
        _sprites.Clear();
        if ((_clock & 1) != 0)
        {
            Draw(0xF20F, 0x0C00, 0x5000);
        }
        RunDebris(4, rng);
        Patch575();
    }

    /// <summary>
    /// Returns true on the 8-step tick after the last entry.
    /// </summary>
    private bool PilotText()
    {
        if (--Timer != 0)
        {
            return false;
        }
        Timer = 8;
        if (_e04 >= _tables.PilotText.Count)
        {
            return true;
        }
        var (place, tile) = _tables.PilotText[_e04++];
        // Without bit 15, an entry writes a 2x2 block. For example, place 70 with tile 0x40 fills
        // cells 70, 71, 102 and 103 with tiles 0x40, 0x41, 0x50 and 0x51. With bit 15, it writes
        // one column of two cells, with the bit removed.
        if ((tile & 0x8000) == 0)
        {
            _text.Add((place, tile));
            _text.Add((place + 1, tile + 1));
            _text.Add((place + 32, tile + 16));
            _text.Add((place + 33, tile + 17));
        }
        else
        {
            _text.Add((place, tile & 0x7FFF));
            _text.Add((place + 32, (tile + 16) & 0x7FFF));
        }
        return false;
    }

    private void StaffRoll(Rng rng)
    {
        _sprites.Clear();
        Staff();
        Patch575();
        RunDebris(0x202, rng);
        Draw(0xF387, 0x4000, 0x4000);
        // The wave is lowered by 1 unless it is 0, then shifted as a signed value. For example,
        // 0xFF00 becomes 0xFEFF, which is -257; -257 >> 6 is -5, stored as 0xFFFB.
        int wave = _tables.Motion.SineE129[_clock & 255] & 0xFFFF;
        if (wave != 0)
        {
            wave--;
        }
        _bg1V = ((short)wave >> 6) & 0xFFFF;
    }

    /// <summary>
    /// Over 256 steps it shrinks the scale and scrolls layer 1 left by 2 per step; t = 128 gives
    /// scale 128 - (32 + 16) = 80.
    /// </summary>
    private void ShipLeaves(Rng rng)
    {
        ShipFrame(rng, null, true);
        Timer++;
        if (Timer == 64 && Level == 0)
        {
            Sound.Push(118);
        }
        if (Timer == 256)
        {
            if (Level != 0)
            {
                FadeOut();
                _main = 16;
                Next();
                return;
            }
            // Level 0 skips the fade-out: it restores the staff colours and jumps straight to the
            // easy text in Sub 18.
            for (int i = 0; i < 32; i++)
            {
                _shown[128 + i] = _tables.StaffColours[i];
            }
            Timer = 0;
            Sub = 18;
            return;
        }
        int t = Timer;
        _e16 = _e18 = (128 - ((t >> 2) + (t >> 3))) & 0xFFFF;
        Matrix();
        _bg1H = (32 - 2 * t) & 0xFFFF;
    }

    /// <summary>
    /// The continuation runs after this frame's sprites are drawn, so a Next or HandOver inside it
    /// still comes with a full frame.
    /// </summary>
    private void ShipFrame(Rng rng, Action? then, bool patch = false)
    {
        _sprites.Clear();
        if (patch)
        {
            Patch5CC();
        }
        RunDebris(0x202, rng);
        Draw(0xF387, 0x4000, 0x4000);
        then?.Invoke();
    }

    private void EarthNears()
    {
        EarthColours(0);
        Timer++;
        // Scrolling stops at Timer 447, with _bg2H at 55, before ShipToEarth finishes at step 524.
        if (Timer < 448)
        {
            _bg2H = Timer >> 3;
            _bg1H = (_bg2H - 56) & 0xFFFF;
        }
        // The two 16-colour halves of StarColours swap places every step.
        bool odd = (_clock & 1) != 0;
        for (int i = 0; i < 16; i++)
        {
            _shown[128 + i] = _tables.StarColours[(odd ? 0 : 16) + i];
            _shown[144 + i] = _tables.StarColours[(odd ? 16 : 0) + i];
        }
        _sprites.Clear();
        if (!ShipToEarth())
        {
            return;
        }
        // Level 1 goes straight to the normal text in Sub 20; every other level continues to Sub
        // 14.
        if (Level != 1)
        {
            EarthColours(0);
            Timer = 0;
            Next();
            return;
        }
        for (int i = 0; i < 16; i++)
        {
            _shown[128 + i] = _tables.StarColours[1 + i];
        }
        Timer = 0;
        Sub = 20;
    }

    /// <summary>
    /// Writes the first 32 displayed colours from EarthColours, scaled by factor.
    /// </summary>
    private void EarthColours(int factor)
    {
        for (int i = 0; i < 32; i++)
        {
            _shown[i] = PaletteBuffer.Scale(_tables.EarthColours[i], factor);
        }
    }

    /// <summary>
    /// Plays ship frames 0 to 15, with _e04 as the frame timer. Frames 0 to 10 last 44 steps each
    /// while the ship rises, and frames 11 to 15 last 8 steps each with vertical movement stopped.
    /// The method returns true after 11 * 44 + 5 * 8 = 524 steps. Vx slows by 1 per step until it
    /// reaches 0.
    /// </summary>
    private bool ShipToEarth()
    {
        if (_shipVx != 0)
        {
            _shipVx--;
        }
        _shipX = (_shipX + _shipVx) & 0xFFFF;
        _shipY = (_shipY + _shipVy) & 0xFFFF;
        if (--_e04 == 0)
        {
            if (_e06 < 10)
            {
                _e04 = 44;
            }
            else
            {
                _shipVy = 0;
                _e04 = 8;
            }
            if (++_e06 == 16)
            {
                return true;
            }
        }
        // Y is halved before drawing; on the step that returns true, no frame is drawn.
        DrawSmall(0xF49B + 4 * _e06, _shipX, _shipY >> 1);
        return false;
    }

    /// <summary>
    /// Timer 1 to 255 brightens the Earth colours by Timer. At 256 it sets the layer values, blanks
    /// colours 128 to 143 in both palettes and moves on.
    /// </summary>
    private void EarthFadesIn()
    {
        if (++Timer != 256)
        {
            EarthColours(Timer);
            return;
        }
        _main = 16;
        _sub = 3;
        Timer = 0;
        for (int i = 0; i < 16; i++)
        {
            _target[128 + i] = _shown[128 + i] = 0;
        }
        Next();
    }

    /// <summary>
    /// Every 16 steps it shows the next map (Timer 16 gives 1, up to 4 at Timer 64). At Timer 80 it
    /// places the hard-text letters and moves on.
    /// </summary>
    private void EarthTurns()
    {
        if (++Timer != 80)
        {
            if ((Timer & 15) == 0)
            {
                _bg1Map = (Timer >> 2) / 4;
            }
            return;
        }
        _sprites.Clear();
        Letters(_tables.HardText, 0, 13, 0x2800, 0xC400);
        Letters(_tables.HardText, 13, 20, 0x1C00, 0xD000);
        // Level 3 adds two more rows of 13 letters.
        if (Level == 3)
        {
            Letters(_tables.HardText, 33, 13, 0x4A00, 0x1000);
            Letters(_tables.HardText, 46, 13, 0x4A00, 0x1C00);
        }
        Timer = 0;
        Next();
    }

    /// <summary>
    /// Brightens the text colours over the first 255 steps, then holds until Timer reaches 768.
    /// </summary>
    private void HardTextFadesIn()
    {
        Timer++;
        if (Timer < 256)
        {
            for (int i = 0; i < 16; i++)
            {
                _shown[128 + i] = PaletteBuffer.Scale(_tables.StarColours[1 + i], Timer);
            }
        }
        if (Timer == 768)
        {
            Next();
        }
    }

    private void EasyText(Rng rng)
    {
        _sprites.Clear();
        // Bit 4 of the clock makes the text show for 16 steps and hide for 16 steps.
        if ((_clock & 16) != 0)
        {
            int x = 0x1400;
            foreach (int c in _tables.EasyText)
            {
                if (c != ' ')
                {
                    Letter(Character(c) | 0x3200, x, 0xD000);
                }
                // Spaces still advance x, so the layout keeps the text's spacing.
                x += 0x400;
            }
        }
        RunDebris(0x202, rng);
        Draw(0xF387, 0x4000, 0x4000);
        if (++Timer != 512)
        {
            return;
        }
        FadeOut();
        Next();
    }

    /// <summary>
    /// Shows blinking hard-text letters 59 to 77 for 512 steps, then fades out.
    /// </summary>
    private void NormalText()
    {
        _sprites.Clear();
        if ((_clock & 16) != 0)
        {
            Letters(_tables.HardText, 59, 19, 0x2800, 0xC800);
        }
        if (++Timer != 512)
        {
            return;
        }
        // Zeroing these entries makes the fade-out scale colours 0 to 31 from 0 instead of their
        // old targets.
        for (int i = 0; i < 32; i++)
        {
            _target[i] = 0;
        }
        FadeOut();
        Next();
    }

    /// <summary>
    /// Draws count letters from codes[first] one after another, 0x400 apart in x; a code of 0
    /// leaves a gap.
    /// </summary>
    private void Letters(IReadOnlyList<int> codes, int first, int count, int x, int y)
    {
        for (int i = 0; i < count; i++, x += 0x400)
        {
            if (codes[first + i] != 0)
            {
                Letter(codes[first + i] | 0x3000, x, y);
            }
        }
    }

    /// <summary>
    /// For example, x 0x3C00 and y 0x4000 give a sprite at (0x3A00 &gt;&gt; 7, 64 - 4) = (116, 60).
    /// </summary>
    private void Letter(int word, int x, int y) =>
        _sprites.Add(new OamEntry(((x - 512) & 0xFFFF) >> 7, ((y >> 8) - 4) & 255, (ushort)word, false));

    /// <summary>
    /// Draws the current letters, then advances one staff page through phases kept in _e04. Phase 0
    /// waits 64 steps. Phases 1 and 2 add the two rows at one letter per 4 steps. Phase 3 whitens
    /// the colours as _e0A goes 5 to 249. Phase 4 holds for 144 steps. Phase 5 scales the colours
    /// by 250 down to 6, then clears the letters. Phase 6 restores the colours and starts the next
    /// page.
    /// </summary>
    private void Staff()
    {
        for (int i = 0; i < 32; i++)
        {
            if (_letters[i] != 0)
            {
                Letter(_letters[i], 0x3C00 + 0x400 * (i & 15), i < 16 ? 0x4000 : 0x5000);
            }
        }
        switch (_e04)
        {
            case 0:
                _e0A = 64;
                _e04++;
                break;
            case 1:
                StaffLine(0x3200, 16);
                break;
            case 2:
                StaffLine(0x3000, 32);
                break;
            case 3:
                _e0A += 4;
                if (_e0A >= 252)
                {
                    LineDone();
                    return;
                }
                for (int i = 0; i < 16; i++)
                {
                    _shown[128 + i] = PaletteBuffer.Whiten(_tables.StaffColours[i], _e0A);
                    _shown[144 + i] = PaletteBuffer.Whiten(_tables.StaffColours2[i], _e0A);
                }
                break;
            case 4:
                if (++_e0A == 145)
                {
                    LineDone();
                }
                break;
            case 5:
                _e0A += 4;
                if (_e0A >= 252)
                {
                    Array.Clear(_letters);
                    LineDone();
                    return;
                }
                for (int i = 0; i < 32; i++)
                {
                    _shown[128 + i] = PaletteBuffer.Scale(_tables.StaffColours[i], (255 - _e0A) & 255);
                }
                break;
            case 6:
                for (int i = 0; i < 32; i++)
                {
                    _shown[128 + i] = _tables.StaffColours[i];
                }
                // After the sixteenth page, Sub is advanced directly; otherwise the next page
                // begins with _e0A at 1, so its first letter comes on the next step.
                if (++_e06 == 16)
                {
                    Timer = 0;
                    Sub++;
                    return;
                }
                _e08 = 0;
                _e0A = 1;
                _e04 = 1;
                break;
        }
    }

    /// <summary>
    /// Counts _e0A down, and at 0 places page _e06's character _e08 with the given attributes.
    /// Spaces leave the slot as it is. When _e08 reaches end, the method moves to the next phase;
    /// otherwise it waits 4 steps.
    /// </summary>
    private void StaffLine(int attributes, int end)
    {
        if (--_e0A != 0)
        {
            return;
        }
        int c = _tables.StaffPages[_e06][_e08];
        if (c != ' ')
        {
            _letters[_e08] = Character(c) | attributes;
        }
        if (++_e08 == end)
        {
            _e0A = 1;
            _e04++;
            return;
        }
        _e0A = 4;
    }

    private void LineDone()
    {
        _e0A = 1;
        _e04++;
    }

    /// <summary>
    /// The low byte's low nibble is the speed, and bits 8 to 9 are the kind; for example, 0x105
    /// gives speed 5 and kind 1. A slot that is switched on here neither moves nor draws until the
    /// next step.
    /// </summary>
    private void RunDebris(int kindAndSpeed, Rng rng)
    {
        foreach (Debris debris in _debris)
        {
            if (!debris.On)
            {
                // An idle slot turns on only when the low three bits of rng.Next() are zero.
                if ((rng.Next() & 7) != 0)
                {
                    continue;
                }
                debris.On = true;
                int random = rng.Next();
                MotionTables motion = _tables.Motion;
                int angle = (random + 128) & 255;
                int sine = motion.SineE529[angle] & 0xFFFF;
                // The cosine reads the same table a quarter turn away and is doubled. The vertical
                // velocity below is then halved as a signed value, so its direction is kept.
                int cosine = (motion.SineE529[((angle ^ 128) + 64) & 255] << 1) & 0xFFFF;
                int speed = kindAndSpeed & 15;
                debris.Vx = (sine * speed) & 0xFFFF;
                debris.Vy = ((short)((cosine * speed) & 0xFFFF) >> 1) & 0xFFFF;
                var (startX, startY) = motion.VelocityE129(random & 255);
                debris.X = ((startX << 7) + 0x0C00) & 0xFFFF;
                debris.Y = ((startY << 6) + 0x5000) & 0xFFFF;
                debris.Count = 0;
                debris.Kind = (kindAndSpeed >> 8) & 3;
                continue;
            }
            debris.X = (debris.X + debris.Vx) & 0xFFFF;
            debris.Y = (debris.Y + debris.Vy) & 0xFFFF;
            debris.Count++;
            // Kind 0 lasts 40 steps and kind 2 lasts 80; every other kind lasts 32. The frame
            // offset comes from Count; for example, kind 0 at Count 10 draws 0xF34F + 4.
            switch (debris.Kind)
            {
                case 0:
                    if (debris.Count == 40)
                    {
                        debris.On = false;
                    }
                    else
                    {
                        DrawSmall(0xF34F + ((debris.Count >> 1) & 28), debris.X, debris.Y);
                    }
                    break;
                case 2:
                    if (debris.Count == 80)
                    {
                        debris.On = false;
                    }
                    else
                    {
                        DrawSmall(0xF473 + ((debris.Count >> 2) & 28), debris.X, debris.Y);
                    }
                    break;
                default:
                    if (debris.Count == 32)
                    {
                        debris.On = false;
                    }
                    else
                    {
                        DrawSmall(0xF33F + ((debris.Count >> 1) & 12), debris.X, debris.Y);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Alternates 1 on even clocks with 0 on odd clocks.
    /// </summary>
    private void Patch575() => _patch575 = (_clock & 1) == 0 ? 1 : 0;

    /// <summary>
    /// Alternates 2 on odd clocks with 3 on even clocks.
    /// </summary>
    private void Patch5CC() => _patch5CC = (_clock & 1) != 0 ? 2 : 3;

    /// <summary>
    /// Entries 0 and 1 use scale _e16, and entries 2 and 3 use _e18. Each entry reads MatrixTable
    /// at an offset from _e14, passes it through Divide with that scale, and is negated as a 16-bit
    /// value when its angle is 256 to 511.
    /// </summary>
    private void Matrix()
    {
        for (int i = 3; i >= 0; i--)
        {
            int scale = i >= 2 ? _e18 : _e16;
            int angle = (_e14 + _tables.MatrixAngles[i]) & 511;
            int index = ((_e14 & 255) * 2 + _tables.MatrixIndices[i]) & 511;
            int value = Divide(_tables.MatrixTable[index >> 1], scale);
            if (angle >= 256)
            {
                value = -value & 0xFFFF;
            }
            _matrix[i] = value;
        }
    }

    /// <summary>
    /// Draw and DrawSmall differ in the frame table they read and in the last flag passed to
    /// DefinitionSprites.Draw.
    /// </summary>
    private void Draw(int definition, int x, int y) =>
        DefinitionSprites.Draw(_sprites, _tables.Frames[definition], x, y, 0, true);

    private void DrawSmall(int definition, int x, int y) =>
        DefinitionSprites.Draw(_sprites, _tables.SmallFrames[definition], x, y, 0, false);

    /// <summary>
    /// One debris particle: position and velocity as 16-bit values, its age in steps, and a kind
    /// that sets its lifetime and frames.
    /// </summary>
    private sealed class Debris
    {
        public bool On;
        public int X;
        public int Y;
        public int Vx;
        public int Vy;
        public int Count;
        public int Kind;
    }
}
