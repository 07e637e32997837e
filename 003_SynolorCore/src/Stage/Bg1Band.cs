/*
 * Describes a range of BG1 scanlines with its own scroll values and per-tile offset flag.
 */
namespace Synolor.Core.Stage;

public readonly record struct Bg1Band(int FirstLine, int EndLine, int HScroll, int VScroll, bool OffsetPerTile);
