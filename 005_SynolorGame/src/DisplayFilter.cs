/*
 * The display filter choices a player can pick between.
 */
namespace Synolor.Game;

/// <summary>The display filter choices.</summary>
public enum DisplayFilter
{
    Off,
    SharpBilinear,
    Scanlines,
    ShadowMask,
    Bloom,
    Grade,
    Crt,
    CrtLight,
    CrtHeavy
}
