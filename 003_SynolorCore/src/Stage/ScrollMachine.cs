using System.Collections.Generic;

namespace Synolor.Core.Stage;

public readonly record struct SpeedRamp(int Target, int Step);

public sealed record ScrollSetup(
    int StartSpeed,
    int Bg1SpeedAfterTrigger,
    int Bg2SpeedAfterTrigger,
    int TriggerDistance,
    IReadOnlyList<SpeedRamp> Ramps,
    int Brightness,
    int FadeStepsPerLevel,
    bool SideView = false,
    int? Bg2StartSpeed = null,
    bool TriggerOnBg1 = false,
    int HorizontalRange = 0,
    int HorizontalBase = 0,
    int FetchShift = 2,
    int Bg2StopDistance = 0,
    Stage6Phases? Stage6 = null);

public sealed record Stage6Phases(
    int BaseStart,
    int BaseBg1Speed,
    int BaseBg2Speed,
    int BaseTrigger,
    int BaseBg2SpeedAfter,
    int MainOffSpeed,
    int MainOnSpeed,
    int Bg2StopPosition,
    int Bg2Creep);

/// <summary>One scrolling layer's integer accumulator.</summary>
public sealed class ScrollLayer
{
    /// <summary>
    /// Integer accumulator advanced by the current speed.
    /// High byte drives VRAM, low byte gives sub-pixel precision.
    /// </summary>
    public uint Accumulator { get; internal set; }

    /// <summary>Current speed in 1/256 px per frame.</summary>
    public ushort Speed { get; internal set; }

    /// <summary>
    /// A zero step means no ramp is running.
    /// </summary>
    public ushort RampTarget { get; internal set; }
    public ushort RampStep { get; internal set; }

    /// <summary>
    /// Top-view layers negate the pixel count, so an accumulator of 0x300 gives stage position
    /// 0xFFFD.
    /// </summary>
    internal bool SideView { get; init; }

    /// <summary>
    /// High byte of the accumulator in the layer's own direction.
    /// </summary>
    public ushort StagePosition => SideView
        ? (ushort)(Accumulator >> 8)
        : (ushort)(-(Accumulator >> 8));

    /// <summary>
    /// The stage position taken at the last advance, or set directly.
    /// </summary>
    public ushort Position { get; private set; }

    /// <summary>Whole pixels travelled, in this layer's own direction.</summary>
    public int Travelled => (ushort)(Accumulator >> 8);

    /// <summary>
    /// The position the layer's table was last rebuilt around.
    /// </summary>
    public ushort TablePosition { get; internal set; }

    internal void Advance()
    {
        // A stopped layer skips the refresh, so a position set directly stays until the layer
        // moves again.
        if (Speed == 0) return;
        Accumulator += Speed;
        Position = StagePosition;
    }

    /// <summary>Places this layer at a known stage position (save restore).</summary>
    public void SetStagePosition(ushort position) =>
        Accumulator = (uint)(((SideView ? position : (ushort)-position) << 8) | (Accumulator & 0xFF));

    /// <summary>
    /// Places this layer at an exact tilemap position.
    /// </summary>
    public void SetPosition(ushort position) => Position = position;

    public void RebuildTable() => TablePosition = Position;

    internal void StepRamp()
    {
        if (RampStep == 0) return;

        // Wraps modulo 65536 and stops only on an exact match, so the gap to Target must be a
        // whole multiple of Step. For example, 0x100 rising by 0x40 reaches 0x200 after four
        // calls, and a step of 0xFFC0 lowers the speed by 0x40.
        Speed = unchecked((ushort)(Speed + RampStep));
        if (Speed == RampTarget)
            RampStep = 0;
    }
}
