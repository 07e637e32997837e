namespace Synolor.RomTools;

/// <summary>
/// SNES tile formats: 8x8 tiles stored with bit planes 0 and 1 interleaved for
/// each row, eight rows, then planes 2 and 3 (32 bytes of 4 bpp), decoded into
/// one byte per pixel.
/// </summary>
public static class Tiles
{
    public const int Bytes4bpp = 32;
    public const int Bytes2bpp = 16;
    public const int BytesMode7 = 64;

    /// <summary>
    /// Mode 7 tiles already hold one byte per pixel, so the 64 bytes are copied unchanged.
    /// </summary>
    public static byte[] DecodeMode7(ReadOnlySpan<byte> data, int offset) =>
        data.Slice(offset, BytesMode7).ToArray();

    public static byte[] Decode4bpp(ReadOnlySpan<byte> data, int offset)
    {
        var pixels = new byte[64];
        for (int row = 0; row < 8; row++)
        {
            byte bp0 = data[offset + row * 2], bp1 = data[offset + row * 2 + 1];
            // Planes 2 and 3 start 16 bytes into the tile, after the eight interleaved rows of
            // planes 0 and 1.
            byte bp2 = data[offset + 16 + row * 2], bp3 = data[offset + 17 + row * 2];
            for (int x = 0; x < 8; x++)
            {
                // Bit 7 of each plane byte is the leftmost pixel. Pixel values fall between 0 and
                // 15, or 0 and 3 in the 2 bpp decoder.
                int bit = 7 - x;
                pixels[row * 8 + x] = (byte)((bp0 >> bit & 1) | (bp1 >> bit & 1) << 1
                    | (bp2 >> bit & 1) << 2 | (bp3 >> bit & 1) << 3);
            }
        }

        return pixels;
    }

    public static byte[] Decode2bpp(ReadOnlySpan<byte> data, int offset)
    {
        var pixels = new byte[64];
        for (int row = 0; row < 8; row++)
        {
            byte bp0 = data[offset + row * 2], bp1 = data[offset + row * 2 + 1];
            for (int x = 0; x < 8; x++)
            {
                int bit = 7 - x;
                pixels[row * 8 + x] = (byte)((bp0 >> bit & 1) | (bp1 >> bit & 1) << 1);
            }
        }

        return pixels;
    }
}
