/*
 * Holds pad buttons as 16-bit flags, with the low four bits unused, so any buttons can be masked
 * together.
 */
using System;

namespace Synolor.Core.Player;

[Flags]
public enum Pad : ushort
{
    None = 0,
    R = 0x0010,
    L = 0x0020,
    X = 0x0040,
    A = 0x0080,
    /// <summary>
    /// The direction bits are Directions values shifted left by eight: Right 1 becomes 0x0100 and
    /// Up 8 becomes 0x0800.
    /// </summary>
    Right = 0x0100,
    Left = 0x0200,
    Down = 0x0400,
    Up = 0x0800,
    Start = 0x1000,
    Select = 0x2000,
    Y = 0x4000,
    B = 0x8000,
}
