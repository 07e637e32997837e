using Synolor.Core.Objects;

namespace Synolor.Core.Flow;

/// <summary>The parsed tables that drive the ending sequence. They hold the scene
/// list, the colour and palette tables, the text indices and the transition
/// matrices. They also hold the sprite frame libraries and the motion tables.
/// </summary>
/// <param name="Scenes">The scene list of the ending.</param>
/// <param name="ShipColours">Per-scene ship-palette indices.</param>
/// <param name="PilotText">Pilot text entries as (name index, grid cell) pairs.</param>
/// <param name="StaffPages">Staff pages, each a list of text indices.</param>
/// <param name="HardText">Hard-difficulty text strings (skipped on easy).</param>
/// <param name="EasyText">Easy-difficulty text strings (skipped on hard).</param>
/// <param name="StaffColours">Staff colour table.</param>
/// <param name="StaffColours2">Second staff colour table.</param>
/// <param name="StarColours">Star refresh colour table.</param>
/// <param name="EarthColours">Earth/planet palette table.</param>
/// <param name="MatrixAngles">Matrix angle table.</param>
/// <param name="MatrixIndices">Matrix tile indices.</param>
/// <param name="MatrixTable">Transition matrix table.</param>
/// <param name="Frames">Sprite-frame library, keyed by slot.</param>
/// <param name="SmallFrames">Smaller variant sprite-frame library, keyed by slot.</param>
/// <param name="Motion">Per-sprite motion tables.</param>
public sealed record EndingTables(
    IReadOnlyList<IntroScene> Scenes,
    IReadOnlyList<ushort> ShipColours,
    IReadOnlyList<(int NameIndex, int GridCell)> PilotText,
    IReadOnlyList<IReadOnlyList<int>> StaffPages,
    IReadOnlyList<int> HardText,
    IReadOnlyList<int> EasyText,
    IReadOnlyList<ushort> StaffColours,
    IReadOnlyList<ushort> StaffColours2,
    IReadOnlyList<ushort> StarColours,
    IReadOnlyList<ushort> EarthColours,
    IReadOnlyList<int> MatrixAngles,
    IReadOnlyList<int> MatrixIndices,
    IReadOnlyList<int> MatrixTable,
    IReadOnlyDictionary<int, IReadOnlyList<SpritePiece>> Frames,
    IReadOnlyDictionary<int, IReadOnlyList<SpritePiece>> SmallFrames,
    MotionTables Motion);
