/*
 * Immutable record holding a sound piece's file details, packed flag and length, compared by
 * value.
 */
namespace Synolor.Assets.Pack;
public sealed record SoundPieceInfo(string Name, string File, string Source, bool Packed, int Length);
