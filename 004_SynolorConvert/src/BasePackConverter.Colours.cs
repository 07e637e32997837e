using Synolor.Assets.Pack;
using Synolor.RomTools;

namespace Synolor.Convert;

/// <summary>Reads a supported ROM and writes an Synolor asset pack.</summary>
public static partial class BasePackConverter
{
    /// <summary>A BGR555 colour as an opaque ARGB colour.</summary>
    static int Argb(int colour)
    {
        var (r, g, b) = Bgr555.ToRgb(colour);
        // The cast must be unchecked because 0xFF000000 does not fit in an int. Alpha is
        // always opaque. Shifts bind tighter than |, so r=0xFF, g=0x80, b=0 gives 0xFFFF8000,
        // which is a negative int.
        return unchecked((int)0xFF000000) | r << 16 | g << 8 | b;
    }

    /// <summary>
    /// Word i is little-endian at bytes 2i and 2i+1. Bytes 34 12 give 0x1234.
    /// </summary>
    static int Word(byte[] data, int i) => data[2 * i] | data[2 * i + 1] << 8;

    /// <summary>A palette program's item as a load of the shown palette ("live") or of the fades'
    /// target, which it also writes into <paramref name="target"/>.</summary>
    static IntroPaletteLoad PaletteLoad(int[] target, Palettes.Item item)
    {
        // Destinations at 0x2200 and up are live, and their start is counted from 0x2200.
        // Lower ones are counted from 0x2000, so 0x2040 gives index 32.
        var live = item.Destination >= 0x2200;
        var start = (item.Destination - (live ? 0x2200 : 0x2000)) / 2;
        // An odd trailing byte is dropped.
        var words = Enumerable.Range(0, item.Bytes.Length / 2).Select(i => Word(item.Bytes, i)).ToList();
        // Only target loads are written into target. Live loads are only returned.
        if (!live)
            for (var k = 0; k < words.Count; k++)
                target[start + k] = words[k];
        return new IntroPaletteLoad(live ? "live" : "target", start, words);
    }
}
