/*
 * Holds the two tilemaps with row counts, character base, layer switches and stars needed to draw
 * a stage-six frame. Colour-math, window, wave, laser and flash settings are optional init
 * properties.
 */
namespace Synolor.Core.Stage;

using System.Collections.Generic;

public sealed record Stage6View(
    ushort[] Bg1Map,
    int Bg1Rows,
    ushort[] Bg2Map,
    int Bg2Rows,
    int ChrBase,
    bool Bg1On,
    bool Bg2On,
    IReadOnlyList<int> Stars)
{
    public int Subtract { get; init; }

    public byte[] Window { get; init; }

    public int Main { get; init; } = 23;

    public int Sub { get; init; }

    public int Maths { get; init; }

    public IReadOnlyList<ushort> Bg1Wave { get; init; }

    public (int, int, int, int, int)? Laser { get; init; }

    public (IReadOnlyList<ushort>, int)? Flash { get; init; }
}
