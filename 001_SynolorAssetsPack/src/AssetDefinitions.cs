/*
 * Records holding asset pack settings: tile loads aimed at one of three targets, and scroll
 * settings with an optional lava block that is left out of written JSON when null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Synolor.Assets.Pack;

public sealed record TileLoadInfo(
    int Argument,
    string Target,            // "bg" | "obj" | "bg2map"
    int FirstTile,
    int TileCount,
    string Chr,
    string Source,
    List<int>? Entries = null)
{
    /// <summary>
    /// Constants matching the three Target strings noted on the parameter; the record itself does
    /// not check Target against them.
    /// </summary>
    public const string Bg = "bg";
    public const string Obj = "obj";
    public const string Bg2Map = "bg2map";
}

/// <summary>
/// Later parameters carry defaults, so construction may omit them.
/// </summary>
public sealed record ScrollFile(
    string Note,
    int SkyLines,
    int SkyScroll,
    List<ScrollLayer> Layers,
    int TriggerDistance,
    List<SpeedRampEntry> Ramps,
    List<int> Backdrop,
    List<int> Haze,
    int Brightness,
    int FadeStepsPerLevel,
    int Bg2HiddenFirstLine,
    int Bg2HiddenLastLine,
    int Bg1GroundHScrollLine,
    string TriggerLayer = "bg2",
    int HorizontalRange = 0,
    int HorizontalBase = 0,
    bool BackdropMaths = true,
    bool HazeSubtracts = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    LavaFile? Lava = null);

public sealed record LavaFile(
    List<int> Pulse,
    List<int> Forward,
    List<int> Reverse,
    int FlatLines,
    int StartPhase,
    int StartPulseClock,
    int StartLavaClock);
