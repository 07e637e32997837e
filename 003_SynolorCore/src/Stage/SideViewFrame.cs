/*
 * Carries one side-view frame's layer scroll values, stars, gradient flag, optional band and
 * column offsets as an immutable record. Water, Mode 7, arena, band tilemap and stage-six data are
 * set through init properties.
 */
namespace Synolor.Core.Stage;

using System.Collections.Generic;
using Synolor.Core.Enemies;

public sealed record SideViewFrame(
    int Bg1HScroll,
    int Bg1VScroll,
    int Bg2HScroll,
    int Bg2VScroll,
    IReadOnlyList<int> Stars,
    bool Gradient,
    Bg1Band? Band,
    IReadOnlyList<ushort> ColumnOffsets)
{
    public WaterPicture Water { get; init; }

    public Mode7View Mode7 { get; init; }

    public const int ArenaFirstLine = 24;

    public bool ArenaScreen { get; init; }

    public ushort[] BandTilemap { get; init; }

    public Stage6View Six { get; init; }
}
