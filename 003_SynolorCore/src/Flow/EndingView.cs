using System.Collections.Generic;
using Synolor.Core.Objects;

/// <summary>Presentation state for the ending sequence. Heavy: depends on `Objects`.</summary>
namespace Synolor.Core.Flow;

/// <summary>
/// The scene the ending is showing — the story beat the view draws, end to end.
/// </summary>
public sealed record EndingView(
    /// <summary>
    /// The ending scene being shown. <c>-1</c> off the ending.
    /// </summary>
    int Scene,
    IReadOnlyList<ushort> Palette,
    int Bg1H,
    int Bg1V,
    int Bg2H,
    int Bg2V,
    int Main,
    int Sub,
    int Math,
    (int A, int B, int C, int D) Matrix,
    int CentreX,
    int CentreY,
    int Bg1Map,
    /// <summary>
    /// Tile numbers the text lands on, with their rows.
    /// </summary>
    IReadOnlyList<(int Row, int Tile)> Text,
    /// <summary>
    /// Destination and the tile number for a patch image, or <c>(-1, -1)</c> when the
    /// frame patches none.
    /// </summary>
    (int Dest, int Tile) ShipPatch,
    /// <summary>
    /// The sprites, in draw order.
    /// </summary>
    IReadOnlyList<OamEntry> Sprites,
    /// <summary>
    /// Brightness <c>0..15</c> (forced blank = 0).
    /// </summary>
    int Brightness);
