/*
 * Serializes an ObjectRecord to and from a RecordSize-byte little-endian buffer at its record
 * offsets, so FromBytes on ToBytes output restores every field.
 */
namespace Synolor.Core.Objects;

public sealed partial class ObjectRecord
{
    public byte[] ToBytes()
    {
        var b = new byte[ObjectPool.RecordSize];
        void W(int o, ushort v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
        W(0, Kind);
        W(2, Mode);
        b[4] = Size; b[5] = Hit;
        W( 6, X);  W( 8, Y);  W(10, Vx); W(12, Vy);
        W(14, A);  W(16, B);  W(18, C);  W(20, D);  W(22, E);
        return b;
    }

    public void FromBytes(byte[] b)
    {
        // The last read, R(22), touches b[23], so arrays shorter than 24 bytes throw
        // IndexOutOfRangeException.
        ushort R(int o) => (ushort)(b[o] | (b[o + 1] << 8));
        Kind = R(0); Mode = R(2); Size = b[4]; Hit = b[5];
        X  = R( 6);  Y  = R( 8);  Vx = R(10); Vy = R(12);
        A  = R(14);  B  = R(16);  C  = R(18); D  = R(20); E = R(22);
    }
}
