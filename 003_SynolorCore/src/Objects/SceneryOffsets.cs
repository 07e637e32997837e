using System.Runtime.CompilerServices;

namespace Synolor.Core.Objects;

/// <summary>
/// Per-frame parallax and pan offsets computed by subroutine $008B85.
/// 
/// Each frame the screen scroll target (progress.SceneryPixels / Position) and
/// the two BG2 targets (HorizontalOffset / VerticalOffset) are reduced to a
/// 256px-window delta by differencing against the previous frame, halved, and
/// accumulated. The accumulated values pan the distant backgrounds by a damped
/// fraction of the real scroll. The results drive the per-layer BG1/2/3 registers,
/// $0A7C/$0A80 (pan BGs), and the star background.
/// </summary>
public sealed class SceneryOffsets
{
    /// <summary>
    /// Previous frame's inputs; each Step differences against them, so they start at zero until
    /// Load or LastPosition sets them.
    /// </summary>
    private ushort _lastPixels;
    private ushort _lastPosition;
    private ushort _lastBg2Position;

    /// <summary>$0A7C once per frame: X (former $0A96) and Y ($0A02).</summary>
    public ushort X { get; private set; }
    public ushort Y { get; private set; }

    /// <summary>$0A72: per-frame 256px-window shift of the horizontal pan (half delta, +=).</summary>
    public ushort ShiftX { get; private set; }

    /// <summary>$0A74: per-frame 256px-window shift of the vertical pan.</summary>
    public ushort ShiftY { get; private set; }
    public ushort ShiftYSign { get; private set; }

    /// <summary>$0A76: per-frame 256px-window shift of the BG2 window.</summary>
    public ushort Bg2Shift { get; private set; }

    /// <summary>32x32-grid speed accumulators: Pixels>>1 and Position>>1, not damped.</summary>
    public byte GroundX { get; private set; }
    public byte GroundY { get; private set; }

    /// <summary>$0A80, the pan-BG alternation word (0/8). Step flips it each frame.</summary>
    public ushort Alternate { get; set; }

    /// <summary>The two full-resolution pan-BG update paths skip the vertical offset.</summary>
    public static bool NoVerticalOffset(int mode) => mode is 0x2B or 0x92;

    // last - now & 255, shifted into the high byte
    private static ushort Shift(ushort last, ushort now) => (ushort)((last - now & 0xFF) << 8);

    // sar $03,al: arithmetic shift right by 1
    private static ushort Half(ushort v) => (ushort)((short)v >> 1);

    /// <summary>
    /// Compute this frame's values from the progress clip's SceneryPixels/Position and the BG2
    /// offsets, where sectionMode $0AA4 ($7E27FE) and a top-view flag (any of ZoneLeftRight /
    /// ZoneFacing / ZoneHold / ZoneDive / ZoneReverse / ZoneSublevel) decide which machinery applies.
    /// </summary>
    public void Step(ushort pixels, ushort position, ushort bg2Position, int sectionMode, bool topView)
    {
        // 0x0C7E pairs low(pixels>>1) with high(position>>1); 0x0C80 is the alternation flip.
        GroundX = (byte)(pixels >> 1);
        GroundY = (byte)(position >> 1);
        // Toggles bit 3 on every call, before any early return, so modes that skip the pan still
        // alternate.
        Alternate ^= 0x8;

        // Returns before any _last value advances, so the next full frame's delta spans every
        // skipped frame.
        if (sectionMode is 0x3A or 0x41)
        {
            X = ShiftX = Y = ShiftY = 0;
            return;
        }

        // Keeps X and ShiftX from the previous frame; HoldPixels is the caller's way to advance
        // the pixel baseline here.
        if (sectionMode == 0xBA)
        {
            Y = ShiftY = 0;
            return;
        }

        // X is read before ShiftX is replaced, so it sums last frame's and this frame's half
        // delta. Example: last 0x0105, now 0x0103 gives Shift 0x0200, halved to 0x0100; now 0x0107
        // gives 0xFE00, halved to 0xFF00.
        X = ShiftX;
        ShiftX = Half(Shift(_lastPixels, pixels));
        X += ShiftX;
        _lastPixels = pixels;

        // Leaves Bg2Shift and both vertical baselines unadvanced.
        if (NoVerticalOffset(sectionMode))
        {
            Y = ShiftY = 0;
            return;
        }

        Bg2Shift = Half(Shift(_lastBg2Position, bg2Position));
        _lastBg2Position = bg2Position;

        Y = ShiftY;
        // Y takes the full, unhalved delta; the topView halving reaches only ShiftY and so next
        // frame's Y.
        ShiftY = Shift(_lastPosition, position);
        Y += ShiftY;
        _lastPosition = position;

        if (topView)
        {
            ShiftY = Half(ShiftY);
        }
        // Sign extension of ShiftY, e.g. 0xFF00 gives 0xFFFF.
        ShiftYSign = (short)ShiftY < 0 ? (ushort)0xFFFF : (ushort)0;
    }

    public ushort LastPosition { get => _lastPosition; set => _lastPosition = value; }

    /// <summary>Mode $BA advances only _lastPixels, keeping the old position.</summary>
    public void HoldPixels(ushort pixels) => _lastPixels = pixels;

    /// <summary>The $DB dive path forces the horizontal pan pair to zero.</summary>
    public void ClearShiftX() => ShiftX = 0;

    /// <summary>$008B19/$008BA8: installs a horizontal pan shift.</summary>
    public void SetShiftX(ushort shift) => ShiftX = shift;

    /// <summary>Reload both halves of the pan accumulator pairs, as on the HDMA system's first iteration.</summary>
    public void Load(ushort lastPixels, ushort lastPosition, ushort shiftX, ushort shiftY)
    {
        _lastPixels = lastPixels;
        _lastPosition = lastPosition;
        ShiftX = shiftX;
        ShiftY = shiftY;
    }
}
