using System.Collections.Generic;
using System.Linq;
using Synolor.Assets.Pack;
using Synolor.Core.Flow;
using Synolor.Core.Objects;

namespace Synolor.Game;

/// <summary>
/// The mission-start panel's tables out of the asset file: the file holds them
/// as nested lists and the engine reads read-only lists, so the shape change is
/// done once here rather than at every site that draws or tests a slot.
/// </summary>
public static class WeaponSelectData
{
    public static WeaponSelectTables Tables(WeaponSelectionFile f)
    {
        // The explicit lambda return types let each collection expression build read-only lists.
        // Each slot is handed on as the same object.
        IReadOnlyList<IReadOnlyList<IReadOnlyList<int>>> options =
            [.. f.Options.Select(IReadOnlyList<IReadOnlyList<int>> (stage) => [.. stage.Select(IReadOnlyList<int> (slot) => slot)])];
        IReadOnlyList<IReadOnlyList<int>> glow = [.. f.Glow.Select(IReadOnlyList<int> (g) => g)];
        return new WeaponSelectTables(options, glow, f.SlotColours,
            f.FirstSlotColour, Pieces(f.Frame), Pieces(f.Ring));
    }

    /// <summary>
    /// Each piece must hold at least three entries, or indexing throws. In an unchecked context the
    /// casts keep only the low bits.
    /// </summary>
    public static IReadOnlyList<SpritePiece> Pieces(List<int[]> pieces) =>
        [.. pieces.Select(p => new SpritePiece((sbyte)p[0], (sbyte)p[1], (ushort)p[2]))];
}
