/*
 * Immutable record pairing an integer destination with a piece name, compared by value.
 */
namespace Synolor.Assets.Pack;
public sealed record SoundSetEntryInfo(int Destination, string Piece);
