namespace Synolor.RomTools;

/// <summary>Reads the enemies' animated sprite tiles of stage 1.</summary>
public static class EnemyGraphics
{
    public const int FrameTable = 0x1DCEB;
    public const int FrameCount = 13;
    public const int FrameBytes = 36 * 32;

    /// <summary>
    /// The 13 frames of 36 tiles each, one after the other. $0A:8FB0 decompresses to $7F:2000 and
    /// $0A:9FE8 to $7F:4000; frame n starts at the $7F address in word $01:DCEB + 2 x n.
    /// </summary>
    public static byte[] Stage1Cycle(SnesRom rom)
    {
        byte[] ram = new byte[0x10000];
        Lz.Decompress(rom, 0x0A, 0x8FB0).Data.CopyTo(ram, 0x2000);
        Lz.Decompress(rom, 0x0A, 0x9FE8).Data.CopyTo(ram, 0x4000);
        byte[] frames = new byte[FrameCount * FrameBytes];
        for (int frame = 0; frame < FrameCount; frame++)
            ram.AsSpan(rom.Word(1, 0xDCEB + 2 * frame), FrameBytes).CopyTo(frames.AsSpan(frame * FrameBytes));
        return frames;
    }
}
