namespace Synolor.Core.Stage;

using Synolor.Core.Player;

/// <summary>
/// The top-view stages' horizontal camera. Its position is a fraction of the way across the
/// stage's <see cref="Range"/>, 0 to 0x10000 (0x8000, the start value, is the middle), which
/// follows the ship's place between the edges it may fly to; <see cref="Pixels"/>, BG1's
/// scroll, lies <see cref="Base"/> to Base + Range. With Range 0 the camera stays at Base.
/// </summary>
public sealed class HorizontalScroll
{
    /// <summary>The stage 1 mid-boss's requests (fighting, fading): BG1 holds its picture.</summary>
    private const int MidBossRequest = 19, MidBossFadeRequest = 20;

    private const uint Whole = 0x10000;
    private uint _position;

    /// <summary>The pixels the camera may travel.</summary>
    public int Range { get; init; }

    /// <summary>The leftmost scroll, in pixels.</summary>
    public int Base { get; init; }

    /// <summary>
    /// The $0602 word: the offset of the mid-boss picture on BG1, and a spare word that bosses,
    /// script commands and stage 6 use as their own.
    /// </summary>
    public ushort Quarter { get; set; }

    /// <summary>BG1's horizontal scroll in pixels.</summary>
    public ushort Pixels { get; private set; }

    /// <summary>Half of <see cref="Pixels"/>: the layer behind moves at half speed.</summary>
    public ushort Half => (ushort)(Pixels >> 1);

    /// <summary>BG2's horizontal scroll.</summary>
    public int Bg2 => Half;

    /// <summary>Forces BG1's scroll; the next <see cref="Centre"/> takes it back to the ship.</summary>
    public void SetPixels(ushort pixels) => Pixels = pixels;

    /// <summary>BG1's scroll under the palette request: the mid-boss's picture is offset by
    /// <see cref="Quarter"/>.</summary>
    public int Bg1(int paletteRequest) => paletteRequest is MidBossRequest or MidBossFadeRequest
        ? (ushort)(Pixels + Quarter)
        : Pixels;

    /// <summary>Sets the position (0x8000 is the middle) and the scroll it gives.</summary>
    public void Load(uint position)
    {
        _position = position;
        Pixels = PixelsAt(position);
    }

    /// <summary>
    /// Puts the camera where the ship is between its edges: at the left edge the scroll is Base,
    /// at the right Base + Range, and the ship's start X 0x3F00 is the middle. The request does
    /// not change the follow.
    /// </summary>
    public void Centre(Ship ship, int paletteRequest)
    {
        int across = Math.Clamp(ship.X - ShipMovement.MinX, 0, ShipMovement.MaxX - ShipMovement.MinX);
        Load((uint)(across * Whole / (ShipMovement.MaxX - ShipMovement.MinX)));
    }

    private ushort PixelsAt(uint position) => (ushort)(Base + (Math.Min(position, Whole) * (uint)Range >> 16));
}
