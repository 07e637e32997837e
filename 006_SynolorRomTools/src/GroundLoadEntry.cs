/*
 * Declares an immutable record of three integers compared by value.
 */
namespace Synolor.RomTools;

public sealed record GroundLoadEntry(int Argument, int Source, int Destination);
