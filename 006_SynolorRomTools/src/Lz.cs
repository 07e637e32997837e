using System;
using System.Collections.Generic;
using System.IO;

namespace Synolor.RomTools;

/// <summary>
/// The <c>Unpack</c> decompressor, reading one control byte per eight flags
/// in the stream's own order: a set flag is a one-byte literal; flags 0, 0
/// take two more flag bits for a length of 2-5 and one byte for the
/// distance; flags 0, 1 take two bytes holding a 13-bit distance and a
/// three-bit length, a zero length meaning a further length byte follows,
/// and a length byte of 0 ends the stream.
/// </summary>
public static class Lz
{
    // Limit on the output, guarding against runaway streams.
    public const int MaxOutput = 0x20000;

    public sealed record Result(byte[] Data, int CompressedLength);

    public static Result Decompress(SnesRom rom, int bank, int address)
        => Decompress(rom.Bytes, SnesRom.Offset(bank, address));

    public static Result Decompress(ReadOnlySpan<byte> source, int start)
    {
        var output = new List<byte>(8192);
        int position = start;
        int flags = 0, flagsLeft = 0;

        // Flags are taken high bit first. A new control byte is read only when the next flag is
        // needed, so it can sit between operand bytes.
        int NextFlag(ReadOnlySpan<byte> src)
        {
            if (flagsLeft == 0)
            {
                flags = Read(src);
                flagsLeft = 8;
            }
            int value = (flags >> 7) & 1;
            flags = (flags << 1) & 0xFF;
            flagsLeft--;
            return value;
        }

        int Read(ReadOnlySpan<byte> src)
        {
            if (position >= src.Length)
            {
                throw new InvalidDataException($"Compressed stream at 0x{start:X6} runs past the end of the data.");
            }
            return src[position++];
        }

        while (true)
        {
            // The limit is checked once per item, so a result can exceed MaxOutput by up to 256
            // bytes, one longest copy.
            if (output.Count > MaxOutput)
            {
                throw new InvalidDataException(
                    $"Compressed stream at 0x{start:X6} produces more than {MaxOutput} bytes.");
            }

            if (NextFlag(source) == 1)
            {
                output.Add((byte)Read(source));
                continue;
            }

            int length, distance;
            if (NextFlag(source) == 0)
            {
                // C# evaluates left to right, so the first flag is the high bit. The length is
                // 2-5.
                length = ((NextFlag(source) << 1) | NextFlag(source)) + 2;
                // The distance is 1-256: byte 0xFF gives 1 and byte 0 gives 256.
                distance = 256 - Read(source);
            }
            else
            {
                int hi = Read(source);
                int lo = Read(source);
                // The distance is 1-8192: bytes FF F8 give 1 and bytes 00 00 give 8192.
                distance = 65536 - ((((hi << 8) | lo) >> 3) | 0xE000);
                int low3 = lo & 7;
                if (low3 != 0)
                {
                    length = low3 + 2;
                }
                else
                {
                    int extra = Read(source);
                    if (extra == 0)
                    {
                        break;
                    }
                    // This form gives lengths 2-256. The short form gives 3-9.
                    length = extra + 1;
                }
            }

            if (distance > output.Count)
            {
                throw new InvalidDataException(
                    $"Compressed stream at 0x{start:X6} copies from before its start.");
            }
            // Copying one byte at a time lets a distance shorter than the length repeat bytes
            // written earlier in this same copy.
            for (int i = 0; i < length; i++)
            {
                output.Add(output[output.Count - distance]);
            }
        }

        // CompressedLength includes the terminating zero byte.
        return new Result(output.ToArray(), position - start);
    }
}
