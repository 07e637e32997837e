/*
 * Records the palette entries the stage has changed, keyed by index 0 to 255, and advances Version
 * on writes and removals so that Changed or a Snapshot can be seen to be stale. Every write goes
 * through Put, which also counts writes to the glow entry. The static Mix, Whiten and Scale work
 * on colours packed as three 5-bit channels.
 */
namespace Synolor.Core.Stage;

public sealed class PaletteBuffer
{
    public const int BufferAddress = 0x2200, GlowEntry = 142;
    private readonly Dictionary<int, ushort> _changed = [];

    public IReadOnlyDictionary<int, ushort> Changed => _changed;
    public int Version { get; private set; }

    public IReadOnlyDictionary<int, ushort> Snapshot() => new Dictionary<int, ushort>(_changed);

    public int GlowEntryWrites { get; private set; }

    // Only the low eight bits of the entry index are kept
    private void Put(int entry, int colour)
    {
        entry &= 0xFF;
        _changed[entry] = (ushort)colour;
        if (entry == GlowEntry)
            GlowEntryWrites++;
    }

    public void Restore(int first, int count)
    {
        for (int entry = first; entry < first + count; entry++)
            if (_changed.Remove(entry))
                Version++;
    }

    public int End { get; private set; }
    public int SourceEnd { get; private set; }

    /// <summary>
    /// list[0] is the source address and list[1] the destination address; colour words follow from
    /// list[2] up to a zero word. A word with bit 15 set holds a repeat count in its low byte, and
    /// the word after it is written to that many consecutive entries, each blended with the next
    /// colour in colours.
    /// </summary>
    public ushort Blend(IReadOnlyList<int> list, IReadOnlyList<int> colours, int weight)
    {
        // target and previous always sum to 127, so each channel becomes (target*new +
        // previous*old)/128, truncated.
        int target = weight & 0x7F, previous = 127 - target;
        int destination = (list[1] - BufferAddress) >> 1, source = 0, position = 2;
        ushort added = 0;
        for (;;)
        {
            int repeat = 1;
            do
            {
                int words = list[position];
                if (words == 0)
                {
                    // End and SourceEnd hold the byte addresses just past the last entries written
                    // and read.
                    End = unchecked((ushort)(BufferAddress + 2 * destination));
                    SourceEnd = unchecked((ushort)(list[0] + 2 * source));
                    return added;
                }
                if ((words & 0x8000) != 0)
                {
                    repeat = words & 0xFF;
                    words = list[++position];
                }
                var (tgtR, tgtG, tgtB) = Channels(words);
                var (prevR, prevG, prevB) = Channels(colours[source++]);

                // Each sum is shifted so that its bits 7 to 11 land in the stored channel: weight
                // 127 with new red 31 gives 3937 << 1 = 7874, and its high byte, 30, becomes red.
                added = unchecked((ushort)((target * tgtR + previous * prevR) << 1));
                int green = target * tgtG + previous * prevG << 4 & 0xFFFF;
                int blue = ((target * tgtB + previous * prevB <<1) & 0xFFFF & 0xFF00 | green >> 8) << 2 & 0xFFFF;
                Put(destination++, unchecked((ushort)(blue & 0xFF00 | (blue & 0xE0) | added >> 8)));
                ++Version;
                repeat = unchecked((ushort)(repeat - 1));
            } while (repeat != 0);
            position++;
        }
    }

    public void Load(int first, IReadOnlyList<int> colours)
    {
        for (int i = 0; i < colours.Count; i++)
            Put(first + i, colours[i]);
        ++Version;
    }

    // Runs of colour bytes, each as [byteOffset, byteCount, bytes...]; an odd count sets only the
    // low byte of its last entry
    public void LoadItems(IReadOnlyList<int> items)
    {
        for (int position = 0; position < items.Count;)
        {
            int first = items[position], bytes = items[position + 1];
            for (int i = 0; i + 1 < bytes; i += 2)
                Put((first + i) / 2, unchecked((ushort)(items[position + 2 + i] | items[position + 3 + i] << 8)));
            if (bytes % 2 == 1)
            {
                // A trailing odd byte changes only the low byte, and only of an entry that has
                // already been changed; otherwise it is dropped.
                int entry = (first + bytes - 1) / 2 & 0xFF;
                if (_changed.TryGetValue(entry, out ushort colour))
                    Put(entry, unchecked((ushort)((colour & 0xFF00) | items[position + 1 + bytes])));
            }
            position += 2 + bytes;
        }
        ++Version;
    }

    public void Glow(IReadOnlyList<int> list, IReadOnlyList<int> colours, int clock)
    {
        // The phase rises and falls over 128 clock ticks, and the multiplier runs from 64 to 318:
        // clock 0 gives 64, clock 32 gives 192, and from 256 on colours are written unscaled.
        int phase = unchecked((ushort)(clock << 1)) & 0xFF;
        if (phase >= 0x80)
            phase ^= 0xFF;
        phase <<= 1;
        int multiplier = phase + 64;
        int position = 2, index = 0;
        while (list[position] != 0)
        {
            int colour = colours[index];
            if (multiplier < 256)
                colour = Scale(colour, multiplier);
            Put(list[position], colour);
            position++; index++;
        }
        ++Version;
    }

    public void Set(int entry, int colour)
    {
        Put(entry, colour);
        ++Version;
    }

    // A channel moves from its own value towards the table's by weight/256, arithmetic shift and all
    public static ushort Mix(int colour, int target, int weight)
    {
        // For example, 10 moving towards 20 at weight 128 gives 10 + (10*128 >> 8) = 15.
        int Channel(int from, int to, int w) =>
            from < to ? from + ((to - from) * w >> 8) : from - ((from - to) * w >> 8);

        weight &= 0xFF;
        return unchecked((ushort)(Channel(colour & 0x1F, target & 0x1F, weight) |
            Channel(colour >> 5 & 0x1F, target >> 5 & 0x1F, weight) << 5 |
            Channel(colour >> 10 & 0x1F, target >> 10 & 0x1F, weight) << 10));
    }

    public static ushort Whiten(int colour, int weight)
    {
        // The weight is the share of the original that stays: weight 0 gives 31, and 0 at weight
        // 128 gives 31 - 15 = 16.
        int Channel(int c, int w) => 31 - ((31 - c) * w >> 8);

        weight &= 0xFF;
        return unchecked((ushort)(Channel(colour & 0x1F, weight) |
            Channel(colour >> 5 & 0x1F, weight) << 5 |
            Channel(colour >> 10 & 0x1F, weight) << 10));
    }

    public static ushort Scale(int colour, int multiplier)
    {
        // A multiplier of 256 masks to 0 and gives black; Glow calls this only below 256.
        multiplier &= 0xFF;
        int blue = colour & 0x1F, green = colour >> 5 & 0x1F, red = colour >> 10 & 0x1F;
        return unchecked((ushort)((blue * multiplier >> 8) | (green * multiplier >> 8 << 5) |
            (red * multiplier >> 8 << 10)));
    }

    private static (int R, int G, int B) Channels(int colour) =>
        (colour & 0x1F, colour >> 5 & 0x1F, (colour & 0xFFFF) >> 10);
}
