using System.Runtime.CompilerServices;

namespace Synolor.Core.Objects;

/// <summary>One OAM entry of a sprite pattern, ready for DrawAt.</summary>
public readonly record struct SpritePiece(sbyte Dy, sbyte Dx, ushort Word);
