/*
 * Immutable record pairing an integer argument with a set name, compared by value.
 */
namespace Synolor.Assets.Pack;
public sealed record SoundScriptInfo(int Argument, string Set);
