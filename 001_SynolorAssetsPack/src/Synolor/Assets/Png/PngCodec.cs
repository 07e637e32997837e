/*
 * Reads and writes PNG images as in-memory PngImage values, which hold either a palette plus one
 * index byte per pixel or 0xAARRGGBB colours. Encode lays pixels out as filter-0 rows, deflates
 * them into a single IDAT and frames every chunk with its length, type and a Crc32 checksum.
 * Decode walks the chunks, checks each one's checksum, joins the IDAT payloads, inflates them,
 * undoes each row's filter and then unpacks indices or colour channels. Both directions build
 * images only through CreateIndexed or CreateArgb, so size and palette rules are checked in one
 * place, and tEXt entries pass through as Latin-1 key/value pairs.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Synolor.Assets.Png;

/// <summary>
/// Table-driven CRC-32 with the reflected polynomial PNG uses; each chunk's checksum covers its
/// type and data but not its length.
/// </summary>
internal static class Crc32
{
    private static readonly uint[] Table = Build();

    /// <summary>
    /// Entry v is the CRC of the single byte v, found by shifting it through eight rounds of the
    /// polynomial, so Compute can then advance one whole byte per lookup.
    /// </summary>
    private static uint[] Build()
    {
        var table = new uint[256];
        for (uint v = 0; v < 256; v++)
        {
            var crc = v;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            table[v] = crc;
        }
        return table;
    }

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        // The register starts at all ones and is inverted at the end, as PNG's CRC requires;
        // leaving out either step gives checksums no decoder accepts.
        var crc = 0xFFFFFFFFu;
        foreach (var b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }
}

/// <summary>
/// The one place that reads and writes PNG.
///
/// Reads: 1/2/4/8-bit indexed, 8-bit RGB/RGBA, non-interlaced — every filter. Writes
/// 8-bit non-interlaced images with one fixed filter: indexed (with PLTE, and tRNS if any
/// palette entry is transparent) or RGBA, plus one tEXt chunk per text entry.
/// </summary>
public static class PngCodec
{
    /// <summary>
    /// The standard eight-byte PNG signature; Decode rejects any input that does not begin with it.
    /// </summary>
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    public static void Save(string path, PngImage image) => File.WriteAllBytes(path, Encode(image));
    public static PngImage Load(string path) => Decode(File.ReadAllBytes(path));

    public static byte[] Encode(PngImage image)
    {
        var w = image.Width;
        var h = image.Height;
        // Both kinds are written at bit depth 8, so an indexed pixel takes one byte and an ARGB
        // pixel takes four (R, G, B, A).
        var bytesPerPixel = image.IsIndexed ? 1 : 4;

        /// <summary>Filter 0 on every row: every filter is legal, and the decoder must cope either way.</summary>
        var raw = new byte[h * (1 + w * bytesPerPixel)];
        var o = 0;
        for (var y = 0; y < h; y++)
        {
            // Each row begins with its filter-type byte, so row y starts at y * (1 + w *
            // bytesPerPixel).
            raw[o++] = 0;
            for (var x = 0; x < w; x++)
            {
                if (image.IsIndexed) raw[o++] = image.Indices![y * w + x];
                else
                {
                    // Colours are 0xAARRGGBB but PNG stores RGBA, so alpha moves to the end; for
                    // example 0x80FF0000 is written as FF 00 00 80.
                    var c = image.Argb![y * w + x];
                    raw[o++] = (byte)(c >> 16);
                    raw[o++] = (byte)(c >> 8);
                    raw[o++] = (byte)c;
                    raw[o++] = (byte)(c >> 24);
                }
            }
        }

        using var file = new MemoryStream();
        file.Write(Signature);

        var ihdr = new byte[13];
        BigEndian(ihdr, 0, w);
        BigEndian(ihdr, 4, h);
        // Bytes 10 to 12 stay zero: deflate compression, standard filtering and no interlacing,
        // which is the only layout Decode accepts.
        ihdr[8] = 8;
        // Colour type 3 is indexed and type 6 is RGBA; the IHDR depth above stays 8 in both cases.
        ihdr[9] = image.IsIndexed ? (byte)3 : (byte)6;
        WriteChunk(file, "IHDR", ihdr);

        if (image.IsIndexed)
        {
            var pal = image.Palette!;
            var plte = new byte[pal.Length * 3];
            for (var i = 0; i < pal.Length; i++)
            {
                plte[i * 3] = (byte)(pal[i] >> 16);
                plte[i * 3 + 1] = (byte)(pal[i] >> 8);
                plte[i * 3 + 2] = (byte)pal[i];
            }
            WriteChunk(file, "PLTE", plte);

            /// <summary>tRNS may be shorter than the palette: trailing entries default to opaque.</summary>
            var last = -1;
            // Finds the last palette entry with alpha below 255; with alphas 255, 0, 255 the tRNS
            // chunk holds two bytes and entry 2 stays opaque.
            for (var i = 0; i < pal.Length; i++) if ((byte)(pal[i] >> 24) != 255) last = i;
            if (last >= 0)
            {
                var trns = new byte[last + 1];
                for (var i = 0; i <= last; i++) trns[i] = (byte)(pal[i] >> 24);
                WriteChunk(file, "tRNS", trns);
            }
        }

        // Every entry becomes its own tEXt chunk: the key, a zero byte, then the value, with no
        // terminator.
        foreach (var (key, value) in image.Text)
        {
            using var chunk = new MemoryStream();
            chunk.Write(Encoding.Latin1.GetBytes(key));
            chunk.WriteByte(0);
            chunk.Write(Encoding.Latin1.GetBytes(value));
            WriteChunk(file, "tEXt", chunk.ToArray());
        }

        // All pixel data goes into one IDAT chunk, and IEND must come last.
        WriteChunk(file, "IDAT", Deflate(raw));
        WriteChunk(file, "IEND", []);
        return file.ToArray();
    }

    public static PngImage Decode(ReadOnlySpan<byte> data)
    {
        if (data.Length < 8 || !data[..8].SequenceEqual(Signature))
            throw new FormatException("Not a PNG file.");

        var width = 0;
        var height = 0;
        var depth = 0;
        // Stays at -1 until an IHDR chunk is read, which is how a file with no IHDR is detected
        // after the loop.
        var type = -1;
        int[]? palette = null;
        byte[]? alpha = null;
        var text = new Dictionary<string, string>();

        using var compressed = new MemoryStream();

        var at = 8;
        var sawEnd = false;
        // Each chunk needs at least 12 bytes (length, type, CRC); the loop stops at IEND or when
        // fewer remain, and ignores anything after IEND.
        while (at + 12 <= data.Length && !sawEnd)
        {
            var length = ReadBigEndian(data, at);
            // A length with its top bit set reads back negative, so this catches both huge lengths
            // and chunks cut off by the end of the file.
            if (length < 0 || at + 12 + length > data.Length) throw new FormatException("PNG chunk runs past the end of the file.");

            var typeName = Encoding.ASCII.GetString(data.Slice(at + 4, 4));
            var payload = data.Slice(at + 8, length);
            var crc = (uint)ReadBigEndian(data, at + 8 + length);

            // Chunks of every type are checked, including ones the switch then skips.
            if (Crc32.Compute(data.Slice(at + 4, 4 + length)) != crc)
                throw new FormatException($"PNG chunk {typeName} has a bad checksum.");

            switch (typeName)
            {
                case "IHDR":
                    if (length != 13) throw new FormatException("Bad IHDR.");
                    width = ReadBigEndian(payload, 0);
                    height = ReadBigEndian(payload, 4);
                    depth = payload[8];
                    type = payload[9];
                    if (payload[12] != 0) throw new NotSupportedException("Interlaced PNG files are not supported; export without interlacing.");
                    break;

                case "PLTE":
                    // Each entry starts fully opaque; a tRNS chunk can lower its alpha later, once
                    // the palette is known.
                    palette = new int[length / 3];
                    for (var i = 0; i < palette.Length; i++)
                        palette[i] = unchecked((int)0xFF000000) | payload[i * 3] << 16 | payload[i * 3 + 1] << 8 | payload[i * 3 + 2];
                    break;

                case "tRNS":
                    alpha = payload.ToArray();
                    break;

                case "tEXt":
                    var split = payload.IndexOf((byte)0);
                    // A chunk that starts with a zero byte has an empty key and is dropped; a
                    // repeated key keeps the value of its last chunk.
                    if (split > 0) text[Encoding.Latin1.GetString(payload[..split])] = Encoding.Latin1.GetString(payload[(split + 1)..]);
                    break;

                case "IDAT":
                    // PNG allows the image data to be split over several IDAT chunks, so they are
                    // joined here and inflated as one stream.
                    compressed.Write(payload);
                    break;

                case "IEND":
                    sawEnd = true;
                    break;
            }
            at += 12 + length;
        }

        if (type < 0) throw new FormatException("PNG has no IHDR.");
        if (width <= 0 || height <= 0) throw new FormatException("PNG has no size.");

        // Gives bytes per pixel at depth 8: RGB 3, indexed 1, RGBA 4; greyscale types are refused.
        var channels = type switch { 2 => 3, 3 => 1, 6 => 4, _ => throw new NotSupportedException($"PNG colour type {type} is not supported; use indexed, RGB or RGBA.") };
        if (type == 3 ? depth is not (1 or 2 or 4 or 8) : depth != 8)
            throw new NotSupportedException($"PNG bit depth {depth} is not supported for colour type {type}.");

        var bitsPerPixel = channels * depth;
        // Row bytes round up to whole bytes; a 5-pixel 2-bit indexed row uses 10 bits, so 2 bytes,
        // and the raw row with its filter byte is 3.
        var rowBytesLong = ((long)width * bitsPerPixel + 7) / 8;
        var rawLength = (long)height * (1 + rowBytesLong);
        if (rawLength > Array.MaxLength || (long)width * height > Array.MaxLength)
            throw new FormatException($"PNG size {width}x{height} is too large.");
        /// <summary>Deflate expands at most 1032:1, so image data shorter than that cannot fill the image.</summary>
        if (rawLength > compressed.Length * 1032L) throw new FormatException("PNG image data ends early.");
        var rowBytes = (int)rowBytesLong;
        /// <summary>Adam7's sub-byte widths differ from these, but Adam7 <i>is</i> refused above.</summary>
        var step = Math.Max(1, bitsPerPixel / 8);

        // The stream must be rewound before inflating, since writing the IDAT payloads left it at
        // the end.
        compressed.Position = 0;
        var raw = new byte[height * (1 + rowBytes)];
        using (var zlib = new ZLibStream(compressed, CompressionMode.Decompress))
        {
            var got = 0;
            while (got < raw.Length)
            {
                // Read may return fewer bytes than asked for, so the loop keeps reading until the
                // buffer is full; it only fails when the stream runs out first.
                var read = zlib.Read(raw, got, raw.Length - got);
                if (read == 0) throw new FormatException("PNG image data ends early.");
                got += read;
            }
        }

        var pixels = new byte[height * rowBytes];
        // Stays all zeros, because the first row is unfiltered as if the row above it were zero.
        var previous = new byte[rowBytes];
        for (var y = 0; y < height; y++)
        {
            // Filters are undone in row order, because filters 2 to 4 predict from the row above,
            // which must already be decoded.
            var filter = raw[y * (1 + rowBytes)];
            var line = raw.AsSpan(y * (1 + rowBytes) + 1, rowBytes);
            var row = pixels.AsSpan(y * rowBytes, rowBytes);
            var above = y > 0 ? pixels.AsSpan((y - 1) * rowBytes, rowBytes) : previous.AsSpan();

            for (var i = 0; i < rowBytes; i++)
            {
                // Step is at least one byte, so at depths below 8 the left neighbour is the
                // previous byte, not the previous pixel.
                var left = i >= step ? row[i - step] : 0;
                var up = above[i];
                var upLeft = i >= step ? above[i - step] : 0;
                var predict = filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, upLeft),
                    _ => throw new FormatException($"Unknown PNG row filter {filter}.")
                };
                // Adds modulo 256 through the byte cast, the inverse of the subtraction the
                // encoder made.
                row[i] = (byte)(line[i] + predict);
            }
        }

        if (type == 3)
        {
            if (palette is null) throw new FormatException("Indexed PNG has no palette.");
            // Only the first tRNS-length entries get their alpha changed; entries past the end of
            // tRNS stay opaque.
            if (alpha is not null) for (var i = 0; i < Math.Min(alpha.Length, palette.Length); i++) palette[i] = (palette[i] & 0x00FFFFFF) | alpha[i] << 24;

            /// <summary>Indices unpack to one byte each.</summary>
            var indices = new byte[width * height];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var bit = x * depth;
                    // Pixels are packed from the most significant bits down; at depth 2, x = 5 is
                    // bit 10, so byte 1 shifted right by 4 and masked with 3.
                    indices[y * width + x] = (byte)(pixels[y * rowBytes + bit / 8] >> (8 - depth - bit % 8) & ((1 << depth) - 1));
                }
            // An index beyond the palette makes CreateIndexed throw, so corrupt index data never
            // comes back inside an image.
            var image = PngImage.CreateIndexed(width, height, indices, palette);

            foreach (var (key, value) in text) image.Text[key] = value;
            return image;
        }

        var argb = new int[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var at8 = y * rowBytes + x * channels;
                // RGB images have no alpha channel, so every pixel is treated as opaque.
                var a = channels == 4 ? pixels[at8 + 3] : 255;
                argb[y * width + x] = a << 24 | pixels[at8] << 16 | pixels[at8 + 1] << 8 | pixels[at8 + 2];
            }
        var result = PngImage.CreateArgb(width, height, argb);
        foreach (var (key, value) in text) result.Text[key] = value;
        return result;
    }

    /// <summary>
    /// The Paeth predictor: it returns whichever of left, up or upper-left is closest to left + up
    /// - upper-left, with ties going to left and then up.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var da = Math.Abs(p - a);
        var db = Math.Abs(p - b);
        var dc = Math.Abs(p - c);
        return da <= db && da <= dc ? a : db <= dc ? b : c;
    }

    private static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output readable, and disposing the ZLibStream before ToArray flushes the
        // final deflate block; reading inside the using block would give truncated data.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(data);
        return output.ToArray();
    }

    /// <summary>
    /// Casting each character to a byte assumes the chunk type is exactly four ASCII characters.
    /// </summary>
    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        var length = new byte[4];
        BigEndian(length, 0, data.Length);
        s.Write(length);

        var typeAndData = new byte[4 + data.Length];
        for (var i = 0; i < 4; i++) typeAndData[i] = (byte)type[i];
        data.CopyTo(typeAndData, 4);
        s.Write(typeAndData);

        var crc = new byte[4];
        // The CRC is computed over the type and data buffer exactly as written, so it matches the
        // check Decode makes.
        BigEndian(crc, 0, unchecked((int)Crc32.Compute(typeAndData)));
        s.Write(crc);
    }

    private static void BigEndian(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    /// <summary>
    /// Packs four bytes most-significant first into an int, so a value of 2^31 or more comes back
    /// negative.
    /// </summary>
    private static int ReadBigEndian(ReadOnlySpan<byte> data, int offset) => data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
}

/// <summary>One decoded image: either indexed (palette + one byte per pixel) or ARGB.</summary>
public sealed class PngImage
{
    public int Width { get; }
    public int Height { get; }

    /// <summary>One byte per pixel, <i>not</i> packed: the encoder writes 8 bits each, always.</summary>
    public byte[]? Indices { get; }

    /// <summary>0xAARRGGBB. <see langword="null"/> for an ARGB image; an indexed pixel's colour is <i>Palette[Indices[i]]</i>.</summary>
    public int[]? Palette { get; }

    public int[]? Argb { get; }

    public bool IsIndexed => Indices is not null;

    /// <summary>tEXt metadata.</summary>
    public Dictionary<string, string> Text { get; } = new();

    /// <summary>
    /// Private so that every image passes through a factory that checks its pixel count and palette
    /// first.
    /// </summary>
    private PngImage(int width, int height, byte[]? indices, int[]? palette, int[]? argb)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("An image needs a positive size.");
        Width = width;
        Height = height;
        Indices = indices;
        Palette = palette;
        Argb = argb;
    }

    /// <summary>
    /// Rejects a palette of 0 or more than 256 entries, and any index that would point past the
    /// last entry.
    /// </summary>
    public static PngImage CreateIndexed(int width, int height, byte[] indices, int[] palette)
    {
        if (indices.Length != width * height) throw new ArgumentException("Pixel count does not match size.");
        if (palette.Length is < 1 or > 256) throw new ArgumentException("A PNG palette holds 1-256 entries.");
        /// <summary>Checked once, here, instead of at every read site.</summary>
        foreach (var i in indices) if (i >= palette.Length) throw new ArgumentException($"Pixel index {i} is outside the {palette.Length}-entry palette.");
        return new PngImage(width, height, indices, palette, null);
    }

    public static PngImage CreateArgb(int width, int height, int[] argb)
    {
        if (argb.Length != width * height) throw new ArgumentException("Pixel count does not match size.");
        return new PngImage(width, height, null, null, argb);
    }

    /// <summary>Colour at one pixel, resolving the palette.</summary>
    public int ColorAt(int x, int y) => IsIndexed ? Palette![Indices![y * Width + x]] : Argb![y * Width + x];
}
