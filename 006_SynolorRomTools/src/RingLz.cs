/*
 * Expands a stream that begins with a little-endian word giving the packed length counted from
 * start, length word included. Command bytes then pick back-references into a 1 KiB ring, literal
 * runs, literals interleaved with zeros, or fills. Every output byte is also stored in the ring at
 * output position mod 0x400, so back-references read earlier output.
 */
namespace Synolor.RomTools;

/// <summary>Raw Ring-LZ used inside Synolor's packed sound sets.</summary>
public static class RingLz
{
    public sealed record Result(byte[] Data, int CompressedLength);

    public static Result Decompress(SnesRom rom, int bank, int address)
        => Decompress(rom.Bytes, SnesRom.Offset(bank, address));

    public static Result Decompress(ReadOnlySpan<byte> source, int start)
    {
        int packedLength = source[start] | source[start + 1] << 8;
        byte[] ring = new byte[0x400];
        List<byte> output = new(0x4000);
        int at = 2;
        void Put(byte value) { ring[output.Count & 0x3FF] = value; output.Add(value); }
        byte Next(ReadOnlySpan<byte> src) => src[start + at++];

        // The position includes the two length bytes, so the loop ends once packedLength bytes
        // from start have been read.
        while (at < packedLength)
        {
            int command = Next(source);
            if (command < 0x80)
            {
                // The ring position is absolute, not relative to the output. For example, command
                // $04 followed by $00 gives ($0400 - $3DF) & $3FF = $21, and (4 >> 2) + 2 = 3
                // bytes are copied from there.
                int source0 = ((command << 8 | Next(source)) - 0x3DF) & 0x3FF;
                int count = (command >> 2) + 2;
                for (; count > 0; count--) { Put(ring[source0]); source0 = (source0 + 1) & 0x3FF; }
            }
            else if (command < 0xA0)
                for (int count = command & 0x1F; count > 0; count--) Put(Next(source));
            else if (command < 0xC0)
            {
                // Each count writes a zero and then one stream byte, so $A0 gives 2 pairs, which
                // is 4 output bytes.
                for (int count = (command & 0x1F) + 2; count > 0; count--) { Put(0); Put(Next(source)); }
            }
            else
            {
                // $C0-$DF repeat the next stream byte and $E0-$FF repeat zero, each (low 5 bits +
                // 2) times.
                byte value = command < 0xE0 ? Next(source) : (byte)0;
                for (int count = (command & 0x1F) + 2; count > 0; count--) Put(value);
            }
        }

        return new Result(output.ToArray(), packedLength);
    }
}
