/*
 * Names ship states in a byte-sized enum; Flying is 0 and therefore the default.
 */
namespace Synolor.Core.Player;

public enum ShipState : byte
{
    Flying,
    Entering,
    Destroyed
}
