using System.Collections.Frozen;
using System.Runtime.CompilerServices;

namespace Synolor.Core.Objects;

/// <summary>
/// Handle for a rendered piece: the pool, the 7-bit routine derived by
/// SpriteAnimator.Index from the entry offset, the piece order within it, and the
/// entry's DrawAt per-piece data.
/// </summary>
public readonly record struct SpriteOwner(SpritePool Pool, int Slot, int Kind, int Piece);
