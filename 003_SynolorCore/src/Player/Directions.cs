/*
 * Holds four directions as one bit each, so diagonals combine, e.g. Right|Down = 5.
 */
using System;

namespace Synolor.Core.Player;

[Flags]
public enum Directions
{
    None = 0,
    Right = 1,
    Left = 2,
    Down = 4,
    Up = 8
}
