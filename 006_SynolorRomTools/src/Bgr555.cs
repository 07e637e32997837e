namespace Synolor.RomTools;

/// <summary>A SNES 15-bit colour as 8-bit RGB, expanding each 5-bit channel.</summary>
public static class Bgr555
{
    public static (byte R, byte G, byte B) ToRgb(int colour)
    {
        // The top bits are copied into the low bits so that 0 maps to 0 and 31 maps to 255. For
        // example, 16 becomes 132.
        static byte Expand(int v) => (byte)((v << 3) | (v >> 2));
        return (Expand(colour & 0x1F), Expand((colour >> 5) & 0x1F), Expand((colour >> 10) & 0x1F));
    }

    public static string ToHex(int colour)
    {
        var (r, g, b) = ToRgb(colour);
        return $"#{r:X2}{g:X2}{b:X2}";
    }
}
