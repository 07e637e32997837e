/*
 * Builds a 32 KiB source image per stage from two Lz.Decompress results: the main block at 0 and
 * the first 0xC00 bytes of the second block at 0x6000. It reads frame offsets from a word table in
 * bank 1. Tiles copies two 0x100-byte slices of the image, one at a frame's offset and one 0x200
 * further on, into a 0x400-byte tile buffer. Passing the previous result carries forward the
 * quarters that a frame does not replace.
 */
namespace Synolor.RomTools;

/// <summary>Reads ordinary ship animation frames, then LZ artwork for the ordinary and destruction blocks.</summary>
public static class ShipGraphics
{
    public const int FrameOffsetTable = 0x1DCBF;
    public const int FrameCount = 22;
    public const int HalfFrame = 1;
    public const int MainBlock = 0xAECBB;
    public const int ExplosionBlock = 0xCEC88;
    public const int ExplosionBytes = 0xC00;
    public const int MainAddress = 0x0000;
    public const int ExplosionAddress = 0x6000;

    public static int[] FrameOffsets(SnesRom rom)
        => Enumerable.Range(0, FrameCount).Select(i => rom.Word(1, 0xDCBF + 2 * i)).ToArray();

    public static byte[] Stage1Source(SnesRom rom)
    {
        byte[] data = new byte[0x8000];
        Lz.Decompress(rom, 0x0A, 0xECBB).Data.CopyTo(data, MainAddress);
        // CopyTo throws if the main result is longer than 0x8000 bytes, and AsSpan throws if the
        // second result is shorter than 0xC00 bytes.
        Lz.Decompress(rom, 0x0C, 0xEC88).Data.AsSpan(0, ExplosionBytes).CopyTo(data.AsSpan(ExplosionAddress));
        return data;
    }

    public static byte[] Stage2Source(SnesRom rom)
    {
        byte[] data = new byte[0x8000];
        Lz.Decompress(rom, 0x0A, 0xE29D).Data.CopyTo(data, MainAddress);
        Lz.Decompress(rom, 0x0A, 0xF65A).Data.AsSpan(0, ExplosionBytes).CopyTo(data.AsSpan(ExplosionAddress));
        return data;
    }

    public static byte[] Tiles(byte[] source, int[] offsets, int frame, byte[]? previous = null)
    {
        // previous is cloned, so the caller's buffer is left unchanged. Frame 0 returns either
        // blank tiles or that copy.
        byte[] tiles = previous is null ? new byte[0x400] : (byte[])previous.Clone();
        int animation = offsets[frame];
        if (frame == 0) return tiles;
        // Frame 1 fills the second and fourth quarters, while every other frame fills the first
        // and third. For an offset of 0x1200, bytes 0x1200-0x12FF and 0x1400-0x14FF are copied.
        if (frame == 1)
        {
            source.AsSpan(animation, 0x100).CopyTo(tiles.AsSpan(0x100));
            source.AsSpan(animation + 0x200, 0x100).CopyTo(tiles.AsSpan(0x300));
            return tiles;
        }

        source.AsSpan(animation, 0x100).CopyTo(tiles);
        source.AsSpan(animation + 0x200, 0x100).CopyTo(tiles.AsSpan(0x200));
        return tiles;
    }
}
