/*
 * Names sprite pools in a byte-sized enum, with None as zero and so the default.
 */
namespace Synolor.Core.Objects;

public enum SpritePool : byte
{
    None,
    Bullets,
    Enemies,
    PlayerObjects,
    Ripples,
    Particles,
    Ship
}
