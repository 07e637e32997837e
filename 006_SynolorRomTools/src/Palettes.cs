namespace Synolor.RomTools;

/// <summary>Palette blocks in bank 4: each item is a count word followed by count + 1 bytes,
/// written to a palette buffer at its destination minus Base (CGRAM entry = byte offset / 2).</summary>
public static class Palettes
{
    /// <summary>
    /// Destinations are this value plus a byte offset into the palette buffer.
    /// </summary>
    public const int Base = 0x2200;
    public const int StageListTable = 0x018E3F;
    public const int RequestListTable = 0x01E9CE;

    public sealed record Item(int Address, int Destination, byte[] Bytes);

    public static Item ReadItem(SnesRom rom, int address, int destination)
    {
        // The stored count is one less than the byte count: 0x1F means 32 bytes, or 16 colours.
        var bytes = rom.Word(0x04, address) + 1;
        var data = new byte[bytes];
        for (var i = 0; i < bytes; i++)
        {
            data[i] = rom.Byte(0x04, address + 2 + i);
        }

        return new Item(address, destination, data);
    }

    /// <summary>Reads to the 0000 terminator.</summary>
    public static IReadOnlyList<Item> ReadList(SnesRom rom, int listAddress)
    {
        var items = new List<Item>();
        // The first three bytes of the list are skipped. Word pairs follow (a source in bank 4,
        // then a destination), ending at a source of 0.
        var at = listAddress + 3;
        while (true)
        {
            var address = rom.Word(1, at);
            if (address == 0)
            {
                return items;
            }

            items.Add(ReadItem(rom, address, rom.Word(1, at + 2)));
            at += 4;
        }
    }

    /// <summary>The stage's palette list address.</summary>
    public static int StageList(SnesRom rom, int stageIndex) => rom.Word(0x01, 0x8E3F + stageIndex * 2);

    /// <summary>The request's palette list address.</summary>
    public static int RequestList(SnesRom rom, int request) => rom.Word(0x01, 0xE9CE + request * 2);

    /// <summary>The word image of a list: destination offset, byte count, then the bytes.</summary>
    public static List<int> Encode(IEnumerable<Item> items)
    {
        var words = new List<int>();
        foreach (var item in items)
        {
            // A destination of 0x2220 becomes byte offset 0x20, which is CGRAM entry 0x10.
            words.Add(item.Destination - Base);
            // This is the actual byte count, one more than the count word stored in the ROM.
            words.Add(item.Bytes.Length);
            words.AddRange(item.Bytes.Select(b => (int)b));
        }

        return words;
    }

    /// <summary>Applies items to a palette buffer, skipping bytes outside it.</summary>
    public static void Apply(byte[] palette, IEnumerable<Item> items)
    {
        foreach (var item in items)
        {
            for (var i = 0; i < item.Bytes.Length; i++)
            {
                // Bytes are clipped one at a time, and where items overlap the later item wins.
                var destination = item.Destination - Base + i;
                if (destination >= 0 && destination < palette.Length)
                {
                    palette[destination] = item.Bytes[i];
                }
            }
        }
    }

    /// <summary>The BGR555 colour of a CGRAM entry in a palette buffer.</summary>
    public static int Colour(byte[] palette, int index) => palette[index * 2] | palette[index * 2 + 1] << 8;
}
