using System.Collections.Generic;

namespace Synolor.Assets.Pack;

/// <summary>
/// JSON model for the WEAPON SELECT screen: the weapon options, their names, places and
/// pictures, the planet previews, the page-labels, the ground tiles, the stage caption's
/// characters, the glow and slot colours, and the frame, ring and window pieces.
/// </summary>
public sealed record WeaponSelectionFile(
    string Note,
    List<List<List<int>>> Options,
    List<List<int>> Names,
    List<int> Places,
    List<int> Pictures,
    List<int> Highs,
    List<List<List<int>>> SmallPictures,
    List<int> PreviewTypes,
    int PreviewWord,
    List<List<int>> Previews,
    int LabelWord,
    List<List<int[]>> Labels,
    List<bool> Ground,
    int StageWord,
    List<int> StageCharacters,
    List<List<int>> Glow,
    int FirstSlotColour,
    List<int> SlotColours,
    List<int[]> Frame,
    List<int[]> Ring,
    List<int[]> Window);
