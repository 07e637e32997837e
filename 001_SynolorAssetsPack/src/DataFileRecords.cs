namespace Synolor.Assets.Pack;

/// <summary>A layer's entry in the side-scrolling JSON.</summary>
public sealed record SideScrollLayer(string Name, int StartSpeed, int SpeedAfterTrigger);

/// <summary>
/// The side-scrolling data file.
/// </summary>
public sealed record SideScrollFile(
    string Note,
    List<SideScrollLayer> Layers,
    int TriggerDistance,
    List<SpeedRampEntry> Ramps,
    int Brightness,
    int FadeStepsPerLevel,
    int MapXOffset,
    int StarLines,
    int StarsFirstLine,
    List<int> Gradient,
    string GradientLayer,
    int BandFirstLine,
    int FetchShift = 2,
    int Bg2StopDistance = 0,
    int? CameraStart = null,
    List<int> WaterColours = null,
    Stage6PhaseData Phases = null);

/// <summary>Stage6 inputs; see SideScrollFile.Phases.</summary>
public sealed record Stage6PhaseData(
    int BaseStart,
    int BaseBg1Speed,
    int BaseBg2Speed,
    int BaseTrigger,
    int BaseBg2SpeedAfter,
    int MainOffSpeed,
    int MainOnSpeed,
    int Bg2StopPosition,
    int Bg2Creep);
