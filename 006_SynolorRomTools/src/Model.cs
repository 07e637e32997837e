namespace Synolor.RomTools;

/// <summary>One camera speed ramp to install on the scroller.</summary>
/// <param name="Target">Speed the ramp reaches.</param>
/// <param name="Step">Speed increment applied during the ramp.</param>
public readonly record struct SpeedRamp(int Target, int Step);

/// <summary>A stage's backdrop scrolling tables.</summary>
public sealed record StageScrollTables(
    int SkyLines, int SkyScroll, int[] CurveBg1, int[] CurveBg2,
    int StartSpeed, int Bg1SpeedAfterTrigger, int Bg2SpeedAfterTrigger, int TriggerDistance,
    SpeedRamp[] Ramps, int[] Backdrop, int[] Haze, int BrightnessBase, int FadeStepsPerLevel,
    int? Bg2StartSpeed = null, bool TriggerOnBg1 = false, int HorizontalRange = 0, int HorizontalBase = 0);

/// <summary>The side-scrolling tables shared by several stages.</summary>
/// <param name="StartSpeed">Initial BG2 speed.</param>
/// <param name="Bg1SpeedAfterTrigger">BG1 speed after the trigger position is seen.</param>
/// <param name="Bg2SpeedAfterTrigger">BG2 speed after the trigger position is seen.</param>
/// <param name="TriggerDistance">BG2 horizontal distance at which scrolling starts.</param>
/// <param name="Ramps">Speed ramps installed over the stage's timeline.</param>
/// <param name="Gradient">Backdrop gradient values.</param>
/// <param name="BrightnessBase">Base screen brightness value.</param>
/// <param name="FadeStepsPerLevel">Timer ticks between screen-brightness steps.</param>
public sealed record SideScrollTables(
    int StartSpeed, int Bg1SpeedAfterTrigger, int Bg2SpeedAfterTrigger, int TriggerDistance,
    SpeedRamp[] Ramps, int[] Gradient, int BrightnessBase, int FadeStepsPerLevel);

/// <summary>Stage 4's scrolling block.</summary>
/// <param name="Scroll">The shared side-scrolling tables.</param>
/// <param name="Bg2StopDistance">BG2 distance after which BG2 scrolling stops.</param>
/// <param name="CameraStart">Fixed camera start.</param>
/// <param name="Colours">Packed-RGB backdrop colours.</param>
public sealed record Stage4ScrollTables(
    SideScrollTables Scroll, int Bg2StopDistance, int CameraStart, int[] Colours);
