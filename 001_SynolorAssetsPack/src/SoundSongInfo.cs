/*
 * Immutable record tying a song id and music number to a set name.
 */
namespace Synolor.Assets.Pack;
public sealed record SoundSongInfo(int Id, int Music, string Set);
