using System;
using System.Collections.Generic;

namespace Synolor.RomTools;

/// <summary>
/// The two load routines, recognized by their byte pattern rather than by
/// address. Decompress unpacks a compressed stream into WRAM; Upload copies
/// WRAM to the picture memory.
/// </summary>
public static class LoadRoutines
{
    public abstract record Step(int Site);

    public sealed record Decompress(
        int Site, int SourceBank, int Source, int DestinationBank, int Destination)
        : Step(Site);

    public sealed record Upload(
        int Site, int SourceBank, int Source, int ByteCount, int VramWord) : Step(Site);

    /// <summary>
    /// Recognizes both routines at every position between the two long
    /// addresses. The operand bytes are not matched, only recorded.
    /// </summary>
    public static IReadOnlyList<Step> Parse(SnesRom rom, int startLong, int endLong)
    {
        var data = rom.Bytes;
        int start = SnesRom.Offset(startLong), end = SnesRom.Offset(endLong);
        var steps = new List<Step>();
        for (int i = start; i < end; i++)
        {
            // Both tests share the bound i + 18, the furthest byte the Upload pattern reads.
            if (i + 18 < data.Length && data[i] == 0xA2 && data[i + 3] == 0xA9
                && data[i + 5] == 0xEB && data[i + 6] == 0xA0 && data[i + 9] == 0xA9
                && data[i + 11] == 0x22 && data[i + 12] == 0x22 && data[i + 13] == 0x89 && data[i + 14] == 0)
            {
                // Site is the CPU address of the byte at i + 11. Each address operand is a
                // little-endian word with a separate bank byte.
                steps.Add(new Decompress(SnesRom.CpuAddress(i + 11), data[i + 4],
                    data[i + 1] | data[i + 2] << 8, data[i + 10],
                    data[i + 7] | data[i + 8] << 8));
                // Moves to the last byte of the match, so the loop's increment resumes after it
                // and matches never overlap.
                i += 14;
            }
            else if (i + 18 < data.Length && data[i] == 0xA9 && data[i + 2] == 0x85
                && data[i + 3] == 0x92 && data[i + 4] == 0xC2 && data[i + 5] == 0x20
                && data[i + 6] == 0xA2 && data[i + 9] == 0xA9 && data[i + 12] == 0xA0
                && data[i + 15] == 0x22 && data[i + 16] == 0x05 && data[i + 17] == 0x88 && data[i + 18] == 0)
            {
                steps.Add(new Upload(SnesRom.CpuAddress(i + 15), data[i + 1],
                    data[i + 7] | data[i + 8] << 8, data[i + 10] | data[i + 11] << 8,
                    data[i + 13] | data[i + 14] << 8));
                i += 18;
            }
        }
        return steps;
    }

    /// <summary>
    /// Replays steps into WRAM and the upload into the picture memory.
    /// </summary>
    public static void Run(SnesRom rom, IEnumerable<Step> steps, LoadedMemory memory)
    {
        // Steps run in order, so an upload reads WRAM as the earlier decompressions left it.
        foreach (var step in steps)
        {
            switch (step)
            {
                case Decompress d:
                {
                    var image = Lz.Decompress(rom, d.SourceBank, d.Source).Data;
                    var wram = memory.Wram(d.DestinationBank);
                    // A stream longer than the rest of the bank is cut at the bank's end.
                    int count = Math.Min(image.Length, wram.Length - d.Destination);
                    Array.Copy(image, 0, wram, d.Destination, count);
                    break;
                }
                case Upload u:
                {
                    var wram = memory.Wram(u.SourceBank);
                    for (int n = 0; n < u.ByteCount; n++)
                    {
                        // VramWord counts 16-bit words, so it is doubled to give a byte index.
                        // Both indexes wrap at 64 KiB: word 0x7FFF plus four bytes lands at
                        // 0xFFFE, 0xFFFF, 0x0000 and 0x0001.
                        int word = (u.VramWord * 2 + n) & 0xFFFF;
                        memory.Vram[word] = wram[(u.Source + n) & 0xFFFF];
                        memory.VramWritten[word] = true;
                    }
                    break;
                }
            }
        }
    }
}
