namespace Synolor.Core.Enemies;

/// <summary>
/// Backdrop colours (palette entry 0) of stage 2's background controller $79: entry 0 is loaded
/// when it starts the planet band (request 11), entry 1 when it ends. No converter table holds
/// these lists yet, so both are the black of open space.
/// </summary>
public static class Stage2Backgrounds
{
    public static readonly IReadOnlyList<IReadOnlyList<int>> Stage8Background = [[0x0000], [0x0000]];
}
