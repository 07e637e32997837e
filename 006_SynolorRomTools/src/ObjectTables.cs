namespace Synolor.RomTools;

/// <summary>The object motion tables: three signed sine tables and a perspective table,
/// 256 entries each.</summary>
public sealed record ObjectMotionTables(
    int[] SineE129,
    int[] SineE329,
    int[] SineE529,
    int[] Perspective);

public static class ObjectTables
{
    public const int SineTableE129 = 0x01_E129;
    public const int SineTableE329 = 0x01_E329;
    public const int SineTableE529 = 0x01_E529;
    public const int PerspectiveTable = 0x01_E729;
    public const int Entries = 0x100;
    public const int GroundTiles = 0x0400;
    public const int Stage1FillBlock = 0x0696E8;
    public const int Stage1Quarter3Block = 0x0D948C;

    public static ObjectMotionTables Read(SnesRom rom)
    {
        // Words are sign-extended through short, so 0xFFF0 reads as -16. Each table spans 0x200
        // bytes, which is why the next one starts 0x200 later.
        int[] Words(int start) => Enumerable.Range(0, Entries)
            .Select(i => (int)(short)rom.Word(start >> 16, (start & 0xFFFF) + 2 * i))
            .ToArray();
        // The perspective table holds 256 unsigned bytes rather than words.
        return new ObjectMotionTables(
            Words(SineTableE129),
            Words(SineTableE329),
            Words(SineTableE529),
            Enumerable.Range(0, Entries).Select(i => (int)rom.Byte(1, 0xE729 + i)).ToArray());
    }

    /// <summary>The stage 1 ground: the decompressed fill block repeated over all four quarters,
    /// with the third quarter replaced by its own decompressed block.</summary>
    public static byte[] Stage1Ground(SnesRom rom)
    {
        var ground = new byte[GroundTiles];
        var quarter = Lz.Decompress(rom, 0x06, 0x96E8).Data;
        for (var q = 0; q < 4; q++)
        {
            // Only the first 0x100 bytes of a block are used, and a shorter block throws.
            quarter.AsSpan(0, Entries).CopyTo(ground.AsSpan(q * Entries));
        }

        // This must run after the fill loop, which would otherwise overwrite it. Offset 0x200 is
        // the start of quarter index 2.
        Lz.Decompress(rom, 0x0D, 0x948C).Data.AsSpan(0, Entries).CopyTo(ground.AsSpan(0x200));
        return ground;
    }
}
