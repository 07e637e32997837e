/*
 * Looks up ground flags under a position in two background layers, reading each layer's scroll and
 * height through callbacks on every call. FlagAt returns the first nonzero flag with its layer,
 * checking bg1 before bg2. Holds is true when bit 0 of the flag at an object's hull height is set
 * in either layer.
 */
using Synolor.Core.Objects;

namespace Synolor.Core.Stage;

public sealed class HullGround(IGroundTiles bg1, IGroundTiles bg2, IReadOnlyList<byte> table, Func<ushort> bg1Scroll, Func<ushort> bg1Height, Func<ushort> bg2Scroll, Func<ushort> bg2Height)
{
    public const int Bg2LayerOffsetInTiles = 64;

    /// <summary>
    /// Columns from 64 on are shifted back into the layer; lower columns take the blank entry.
    /// </summary>
    public static Func<int, int, ushort> Bg2Map(Func<int, int, int> layerEntry, Func<int, int, int> blankEntry) =>
        (x, y) => (ushort)(x >= Bg2LayerOffsetInTiles ? layerEntry(x - Bg2LayerOffsetInTiles, y) : blankEntry(x, y));

    public (int Flag, int Layer) FlagAt(int xHigh, int yHigh)
    {
        int flag = Flag(bg1, xHigh, yHigh, bg1Scroll(), bg1Height());
        if (flag != 0)
            return (flag, 1);
        flag = Flag(bg2, xHigh, yHigh, bg2Scroll(), bg2Height());
        return flag == 0 ? (0, 0) : (flag, 2);
    }

    private int Flag(IGroundTiles map, int xHigh, int yHigh, ushort scroll, ushort height)
    {
        // Positions wrap to a 64 by 64 tile grid: xHigh 10 with scroll 4 gives (20 + 4) >> 3 =
        // column 3.
        int column = (((xHigh * 2 + scroll) & 0xFFFF) >> 3) & 63;
        int height8 = (((yHigh + height) & 0xFFFF) >> 3) & 63;
        return table[map.EntryAt(column, height8) & 0x3FF];
    }

    // The hull-height byte: bit 8 of the position goes to the top of the byte, bits 15-9 sit in
    // the low bits
    public bool Holds(ObjectRecord r)
    {
        int half = (((r.E & 1) << 7) | (r.Y >> 9)) & 0xFF;
        return Bit0(bg1, r, half, bg1Scroll(), bg1Height()) || Bit0(bg2, r, half, bg2Scroll(), bg2Height());
    }

    private bool Bit0(IGroundTiles map, ObjectRecord r, int half, ushort scroll, ushort height)
    {
        int height8 = ((height >> 1) + half) & 0xFF;
        // Rows from 0x60 on never hold, and neither does entry 0.
        if (height8 >= 0x60)
            return false;
        int column = (((scroll >> 1) + (r.X >> 8)) & 0xFC) >> 2;
        int entry = map.EntryAt(column, height8 >> 2) & 0x3FF;
        return entry != 0 && (table[entry] & 1) != 0;
    }
}
