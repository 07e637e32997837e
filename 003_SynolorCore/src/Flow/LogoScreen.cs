using System.Linq;
using Synolor.Core.Player;
using Synolor.Core.Sound;

namespace Synolor.Core.Flow;

/// <summary>
/// One staged colour load: when load Number is triggered, Colours are copied into the CGRAM mirror
/// starting at FirstColour.
/// </summary>
public sealed record LogoLoad(int Number, int FirstColour, ushort[] Colours);

/// <summary>
/// The logo screen state machine. Owns the CGRAM mirror (the colour cycling mutates it), the staged
/// colour loads, the BG scroll registers and the closing fade.
/// </summary>
public sealed class LogoScreen
{
    private IReadOnlyList<ushort>? _source;
    private IReadOnlyList<LogoLoad>? _loads;
    private readonly ushort[] _palette;
    private int _frame;
    private int _hdma;
    private int _pending;

    /// <summary>palette = the 256 source CGRAM colours; loads = the staged colour loads.</summary>
    public LogoScreen(IReadOnlyList<ushort>? palette = null, IReadOnlyList<LogoLoad>? loads = null)
    {
        _source = palette; _loads = loads;
        _palette = _source != null ? [.. _source] : new ushort[0x100];
        // -1 means no logo frame yet; state 1 sets the first one.
        _frame = -1;
        Sound = new SoundQueue();
    }

    public int State { get; private set; }
    /// <summary>All states and the fade ran.</summary>
    public bool Done { get; private set; }
    public SoundQueue Sound { get; set; }

    // Frame counter while sliding in, then the remaining fast cycling passes.
    public int Count64 { get; private set; }
    // Remaining cycling steps.
    public int Count66 { get; private set; }
    // Remaining slow cycling steps.
    public int Count68 { get; private set; }
    // Wait counter.
    public int Count6A { get; private set; }
    // BG scroll registers.
    public ushort Bg1H { get; private set; }
    public ushort Bg1V { get; private set; }
    public ushort Bg2H { get; private set; }
    // Fade-out brightness: 15 down to 0.
    public int Brightness { get; private set; }

    /// <summary>
    /// Back to the first state, with the CGRAM mirror restored from the source palette.
    /// </summary>
    public void Reset()
    {
        State = 0;
        Done = false;
        _frame = -1;
        _hdma = _pending = 0;
        if (_source != null) Array.Copy(_source.ToArray(), _palette, 0x100);
    }

    /// <summary>
    /// State 0 must run first: it reloads the palette and sets the scrolls and counters the later
    /// states count down.
    /// </summary>
    public void Step(ushort stepCount, Pad pressed)
    {
        switch (State)
        {
            case 0:
                Sound.Load(0x8171);
                if (_source != null) Array.Copy(_source.ToArray(), _palette, 0x100);
                Bg1H = 256; Bg1V = 1024; Bg2H = 256;
                Brightness = 0x0f;
                Count66 = 3;
                State++;
                break;
            case 1:
                // The frame advances on even steps only, cycling 0..3.
                if ((stepCount & 1) == 0) { _frame = Count64; Count64 = (Count64 + 1) & 3; }
                Bg1H -= 8;
                // Bg1H starts at 256 and drops by 8, so it hits 0 exactly after 32 steps.
                if (Bg1H == 0) { Bg2H = 0; State++; }
                break;
            case 2:
                if ((stepCount & 3) == 0)
                {
                    // Every fourth step; three passes, since state 0 set Count66 to 3.
                    Rotate(0x32);
                    if (--Count66 == 0) State++;
                }
                break;
            case 3:
                Bg1V -= 2;
                // Bg1V falls by 2 from 1024 until bit 8 clears, which happens at 766 after 129
                // steps.
                if ((Bg1V & 256) == 0) { Count6A = 1; State++; }
                break;
            case 4:
            case 7:
                if (--Count6A == 0) State++;
                break;
            case 5:
                Sound.Push(0x67);
                // The Count66 >= 0 test below gives 11 rotations of colours 0x26..0x2F, and the
                // Count68 < 0 test gives 11 slow ones.
                Count66 = Count68 = 0x0a;
                Count64 = 0x0a;
                _hdma = 1; _pending = 1;
                State++;
                break;
            case 6:
                if (Count64 != 0)
                {
                    // The first fast pass also queues load 2.
                    if (Count64 == 0x0a) { _hdma = 2; _pending = 2; }
                    Count64--;
                    Rotate(0x16);
                }
                if (Count66 >= 0)
                {
                    Rotate(0x26);
                    Count66--;
                    Count6A = 3;
                }
                else if (Count6A != 0)
                {
                    if (--Count6A == 0) { _hdma = 3; _pending = 3; }
                }
                else if (Count68 < 0)
                {
                    Count6A = 1;
                    State++;
                }
                else if ((stepCount & 1) == 0)
                {
                    Count68--; Rotate(0x05);
                }
                break;
            case 8:
                {
                    // 0x421 adds 1 to each 5-bit colour field, so from 0 it takes 31 steps to
                    // reach 0x7fff.
                    ushort c = (ushort)(_palette[0] + 0x421);
                    _palette[0] = _palette[1] = c;
                    if (c == 0x7fff) { Count6A = 0x100; State++; }
                    break;
                }
            case 9:
                // Start skips the rest of the hold.
                if ((pressed & Pad.Start) != 0 || --Count6A == 0) State++;
                break;
            default:
                // 15 steps from full brightness to Done.
                if (--Brightness == 0) Done = true;  // fade out
                break;
        }
        // Loads apply after this step's rotations, so those rotations still see the old colours.
        if (_pending != 0) { Load(_pending); _pending = 0; }
    }

    // Copies the colours of the staged load with this number into the CGRAM mirror.
    private void Load(int number)
    {
        // The first load with this number wins, and an unknown number changes nothing.
        LogoLoad? load = _loads?.FirstOrDefault(l => l.Number == number);
        if (load is not null) Array.Copy(load.Colours, 0, _palette, load.FirstColour, load.Colours.Length);
    }

    // Rotates the colours from first to the end of its block of 16 one step to the left.
    private void Rotate(int first)
    {
        // First 0x32 gives last 0x3F: colours 0x33..0x3F shift down and 0x32 moves to 0x3F.
        int last = (first & ~0x0f) + 15;
        ushort firstColour = _palette[first];
        Array.Copy(_palette, first + 1, _palette, first, last - first);
        _palette[last] = firstColour;
    }

    /// <summary>
    /// The palette is copied so later steps don't change a view already returned.
    /// </summary>
    public LogoView View() => new(State, _frame, [.. _palette], (Bg1H, Bg1V, Bg2H), _hdma, Brightness);
}

/// <summary>The renderable logo frame: CGRAM mirror, BG scrolls and fade brightness.</summary>
public sealed record LogoView(int State, int Frame, IReadOnlyList<ushort> Palette,
    (ushort Bg1H, ushort Bg1V, ushort Bg2H) Scroll, int Hdma, int Brightness);
