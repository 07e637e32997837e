using System.Collections.Generic;

namespace Synolor.Core.Objects;

/// Sine/cos destination tables.  angle & 0xFF.
public sealed record MotionTables(
    IReadOnlyList<int> SineE129,      // +$E129 : xlo, ylo+1
    IReadOnlyList<int> SineE329,      // +$E329 : xhi, yhi
    IReadOnlyList<int> SineE529,      // +$E529 : (ylo << 5) & $E00
    IReadOnlyList<int> Perspective)   // +$E929 : depth division
{
    public IReadOnlyList<byte> WindLaser { get; init; } // overflow wind-laser tables

    public const int WindLaserBase = 0x8000; // $8000 — chain byte range marker

    /// <summary>
    /// Vy reads the table a quarter turn on: (angle ^ 0x80) + 0x40 equals angle + 0xC0 mod 256, so
    /// angle 0x10 reads entry 0xD0. Vy is doubled, and the ushort cast drops any carry.
    /// </summary>
    public (ushort Vx, ushort Vy) VelocityE329(int angle)
        => ((ushort)SineE329[angle & 0xFF],
            (ushort)(SineE329[((angle ^ 0x80) + 0x40) & 0xFF] << 1));

    /// Same angle read via the $E129 sine table, with Vx halved.
    public (ushort Vx, ushort Vy) VelocityBBAE(int angle)
        => ((ushort)(SineE129[angle & 0xFF] >> 1),
            (ushort)SineE129[((angle ^ 0x80) + 0x40) & 0xFF]);

    /// <summary>
    /// Same quarter-turn lookup as VelocityE329, on the $E129 table; Vx is not halved here.
    /// </summary>
    public (ushort Vx, ushort Vy) VelocityE129(int angle)
        => ((ushort)SineE129[angle & 0xFF],
            (ushort)(SineE129[((angle ^ 0x80) + 0x40) & 0xFF] << 1));
}
