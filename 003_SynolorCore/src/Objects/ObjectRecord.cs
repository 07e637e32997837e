namespace Synolor.Core.Objects;

/// Pool-chain member.
/// Coordinates are high byte = pixel, low byte = sub-pixel (8.8).
public sealed partial class ObjectRecord
{
    public ushort Kind;          // record +$00  – slot role / destructor key
    public ushort Mode;          // record +$02  – behaviour dispatch
    public byte   Size;          // record +$04  – collision box size
    public byte   Hit;           // record +$05  – collision effect bitfield
    /// <summary>
    /// E.g. 0x1280 is pixel 18 plus half a pixel.
    /// </summary>
    public ushort X, Y;          // record +$06,+$08 (8.8)
    public ushort Vx, Vy;        // record +$0A,+$0C (8.8)
    public ushort A, B, C, D, E; // record +$0E..+$16 – per-kind scratch (A=+$0E … E=+$16)

    /// <summary>
    /// Both allocators treat Kind 0 as free.
    /// </summary>
    public bool IsFree => Kind == 0;
    /// <summary>
    /// Position, velocity and scratch fields keep their old values.
    /// </summary>
    public void Free() { Kind = 0; Mode = 0; }
}
