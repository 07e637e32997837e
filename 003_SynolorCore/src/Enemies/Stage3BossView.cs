namespace Synolor.Core.Enemies;

/// <summary>
/// The stage 3 boss picture handed to the renderer. Record equality compares Tilemap and Wave by
/// reference; TilemapVersion tells a redraw in place.
/// </summary>
/// <param name="Tilemap">The boss's BG tilemap.</param>
/// <param name="TilemapVersion">Bumped whenever the tilemap changes in place.</param>
/// <param name="PictureMode">Which of the boss's picture offsets applies.</param>
/// <param name="Wave">Per-band horizontal scrolls while the wave is on, else null.</param>
/// <param name="MosaicSize">The mosaic block size, 1 for none.</param>
public sealed record Stage3BossView(ushort[] Tilemap, int TilemapVersion, int PictureMode,
    IReadOnlyList<int>? Wave, int MosaicSize);
