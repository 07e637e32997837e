using Synolor.Core.Objects;

namespace Synolor.Core.Flow;

/// <summary>
/// Title screen data: its palette, the sparkle bytes and the sprite pieces of the gold gleam.
/// </summary>
public sealed record TitleTables(IReadOnlyList<ushort> Palette, IReadOnlyList<byte> Sparkles, IReadOnlyList<SpritePiece> Gold);
