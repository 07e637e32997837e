/*
 * Sealed positional records that carry asset pack data as plain collections, with no logic of
 * their own; their generated equality compares list and dictionary members by reference, not by
 * contents.
 */
using System.Collections.Generic;

namespace Synolor.Assets.Pack;

public sealed record IntroPaletteLoad(
    string Into,
    int FirstColour,
    List<int> Colours);

/// <summary>
/// Frames and SmallFrames enumerate in key order under the default string comparer, whatever order
/// the keys were added in.
/// </summary>
public sealed record EndingFile(
    string Note,
    List<IntroSceneInfo> Scenes,
    List<int> ShipColours,
    List<int[]> PilotText,
    List<List<int>> StaffPages,
    List<int> HardText,
    List<int> EasyText,
    List<int> StaffColours,
    List<int> StaffColours2,
    List<int> StarColours,
    List<int> EarthColours,
    List<int> MatrixAngles,
    List<int> MatrixIndices,
    List<int> MatrixTable,
    SortedDictionary<string, List<int[]>> Frames,
    SortedDictionary<string, List<int[]>> SmallFrames,
    List<List<int[]>> ShipPatches);

/// <summary>
/// BootRom is the only optional parameter and defaults to null, so callers may leave it out.
/// </summary>
public sealed record SoundFile(
    string Note,
    string BootSet,
    List<SoundPieceInfo> Pieces,
    SortedDictionary<string, List<SoundSetEntryInfo>> Sets,
    List<SoundStageInfo> Stages,
    List<SoundScriptInfo> Script,
    List<SoundSongInfo> Songs,
    string? BootRom = null);
