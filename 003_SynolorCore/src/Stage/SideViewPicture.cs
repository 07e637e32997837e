/*
 * Keeps stage 6's side-view state and packs it into one SideViewFrame per frame. The state is 19
 * star lines with fixed-point positions, a colour clock that drives palette brightness, a BG2
 * scroll counter and BG1 band settings. SetUp seeds the star speeds; StageRoutine moves the stars,
 * queues a band copy under the mode-2 request and writes the cycling colours. EndOfStep then reads
 * column offsets from that band. ScriptReader's commands set Gradient, StarsShown, SplitWord and
 * Arena, which Frame reads together with the scroll positions.
 */
namespace Synolor.Core.Stage;

/// <summary>
/// Stage 6's side-view image.
/// </summary>
public sealed class SideViewPicture
{
    public const int StarLines = 19;
    public const int StarsFirstLine = 24;
    public const int BandFirstLine = 24;
    public const int PlanetBandFirstLine = 32;
    public const int PlanetBandEndLine = 184;
    public const int Mode2Request = 18;
    public const int PlanetRequest = 11;
    /// <summary>
    /// Per star line: the whole position, a 16-bit fraction, and the speed added to that fraction
    /// on each step.
    /// </summary>
    private readonly ushort[] _starX = new ushort[StarLines];
    private readonly ushort[] _starFraction = new ushort[StarLines];
    private readonly ushort[] _starSpeed = new ushort[StarLines];

    public void SetUp(Rng rng)
    {
        for (int i = 0; i < StarLines; i++)
        {
            this._starX[i] = 0;
            this._starFraction[i] = 0;
            // Setting bit 8 keeps every speed at 256 or more, so no star line stands still.
            this._starSpeed[i] = (ushort)(rng.Next() | 256);
        }
    }

    public IReadOnlyList<ushort> StarX => this._starX;
    public IReadOnlyList<ushort> StarFractions => this._starFraction;
    public IReadOnlyList<ushort> StarSpeeds => this._starSpeed;
    public ushort Bg2Counter
    {
        get; private set;
    }

    public ushort Bg2VScroll
    {
        get; private set;
    }

    /// <summary>One background routine step: the star lines move, then the colours cycle.</summary>
    public void StageRoutine(int gate, Rng rng, int request = 0, ushort[]? band = null, int vScroll = 0,
        PaletteBuffer? palette = null,
        IReadOnlyList<int>? colours = null, int clock = 0)
    {
        // Scales colours[colour] by the multiplier into a palette entry and does nothing when
        // palette is null. The colours argument is only evaluated when palette is non-null, and
        // then it must not be null.
        void Write(int entry, int colour, int multiplier) => palette?.Load(entry, [PaletteBuffer.Scale(colours![colour], multiplier)]);
        for (int i = 0; i < StarLines; i++)
        {
            // The carry out of 16 bits moves the star. For example, fraction 0xC000 plus speed
            // 0x4100 gives 0x10100, which keeps 0x0100 as the fraction and adds 1 to X.
            int fraction = this._starFraction[i] + this._starSpeed[i];
            this._starFraction[i] = (ushort)fraction;
            this._starX[i] = (ushort)(this._starX[i] + (fraction >> 16));
        }
        if (band != null)
        {
            this.CopyBand(request, band, vScroll);
        }
        this.ColourClock = (byte)(this.ColourClock + 2);
        // A triangle wave: the clock steps by 2 and wraps at 256, and values of 128 or more are
        // mirrored. For example, 130 gives 125, which doubles to 250, so the level rises and falls
        // within 0..254.
        int level = this.ColourClock >= 128 ? this.ColourClock ^ 0xff : this.ColourClock;
        level = (level << 1) & 0xff;
        Write(63, ColourAt0x17, level);
        if (gate == 1)
        {
            // Gate 1 cycles entries 42-45 and blinks entry 104 with bit 1 of the caller's clock.
            // Entry 111 lights when five random low bits are all zero.
            for (int i = 0; i < 4; i++) { Write(42 + i, i, level); }
            palette?.Load(104, [(ushort)((clock & 2) != 0 ? 15 : 0)]);
            this.Twinkle = (rng.Next() & 0x1f) == 0;
            palette?.Load(111, [(ushort)(this.Twinkle ? 31 : 0)]);
        }
        else
        {
            this.Bg2Counter = (ushort)(this.Bg2Counter + 1);
            // BG2's vertical scroll moves one line every four steps of this branch.
            this.Bg2VScroll = (ushort)(this.Bg2Counter >> 2);
            Write(94, ColourAt0x55, level);
        }
        // Half the level plus 128, so this entry stays within 128..255.
        Write(62, ColourAt0x15, (level >> 1) + 128);
    }
    private const int ColourAt0x15 = 20;
    private const int ColourAt0x17 = 21;
    private const int ColourAt0x55 = 52;
    public byte ColourClock
    {
        get; private set;
    }

    /// <summary>The blink of the gate-1 routine.</summary>
    public bool Twinkle
    {
        get; private set;
    }

    public void CopyBand(int request, ushort[] band, int vScroll)
    {
        if (request != Mode2Request)
        {
            return;
        }
        this.BandVScroll = band[0];
        this._bandQueued = true;
        // band[0] is saved before the fill overwrites it. Every entry becomes vScroll-1 in ten
        // bits with 0x2000 set; for example, vScroll 0 fills 0x23FF.
        System.Array.Fill(band, (ushort)((((vScroll - 1) & 0x3ff) | 0x2000)));
    }

    private bool _bandQueued;
    public void EndOfStep(ushort[] band)
    {
        if (!this._bandQueued)
        {
            return;
        }
        this._bandQueued = false;
        // Copies elements 1 through 32, so the band must hold at least 33 entries. It runs only
        // once after each queued copy.
        this.ColumnOffsets = System.Runtime.CompilerServices.RuntimeHelpers.GetSubArray(band, 1..33);
    }
    public bool Gradient
    {
        get; internal set;
    }

    /// <summary>
    /// Whether the stars draw.
    /// </summary>
    public bool StarsShown
    {
        get; internal set;
    } = true;
    public int SplitWord
    {
        get; set;
    }

    public int BandVScroll
    {
        get; set;
    }

    public IReadOnlyList<ushort>? ColumnOffsets
    {
        get; set;
    }

    /// One record per frame.
    public SideViewFrame Frame(StageScroll scroll, int paletteRequest)
    {
        Bg1Band? band = paletteRequest switch
        {
            PlanetRequest => new Bg1Band(PlanetBandFirstLine, PlanetBandEndLine, this.SplitWord, this.BandVScroll, false),
            Mode2Request => new Bg1Band(BandFirstLine, this.SplitWord == 0 ? 224 : this.SplitWord - 1, scroll.Bg1.Position, this.BandVScroll, true),
            _ => null,
        };
        // Stars are left out when hidden or under the mode-2 request. Column offsets go to the
        // frame only when the band reports OffsetPerTile.
        return new SideViewFrame(scroll.Bg1.Position, 1023, scroll.Bg2.Position, this.Bg2VScroll,
            this.StarsShown && paletteRequest != Mode2Request
                ? this._starX.Select(x => (int)x).ToArray() : null,
            this.Gradient, band,
            band?.OffsetPerTile == true ? this.ColumnOffsets : null)
        { ArenaScreen = this.Arena.HasFlag(ArenaSetup.Prepared) };
    }

    public ArenaSetup Arena
    {
        get; set;
    }

}
