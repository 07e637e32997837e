using System.Collections.Generic;
using Synolor.Core.Objects;

namespace Synolor.Core.Flow;

/// <summary>
/// The Weapon Select work tables: the option rows, the glow animation rows,
/// the slot colours, the frame boxes and the ring pieces.
/// </summary>
public sealed record WeaponSelectTables(IReadOnlyList<IReadOnlyList<IReadOnlyList<int>>> Options,
    IReadOnlyList<IReadOnlyList<int>> Glow,
    IReadOnlyList<int> SlotColours,
    int FirstSlotColour,
    IReadOnlyList<SpritePiece> Frame,
    IReadOnlyList<SpritePiece> Ring);
