using System.Linq;

namespace Synolor.RomTools;

/// Bank $13's data from $8000 to $A000: a path table at $13:8080 and the six-byte path
/// entries that follow it.
public static class WindLaser
{
    public const int Bank = 0x13;
    public const int First = 0x8000, End = 0xA000;
    /// <summary>
    /// FirstPath follows the table's 12 words: 0x8080 + 2 * 12 = 0x8098.
    /// </summary>
    public const int PathTable = 0x8080, Paths = 12, FirstPath = 0x8098;   // 6-byte entries till a tile of 128 or more

    public static byte[] Data(SnesRom rom) => Enumerable.Range(WindLaser.First, 0x2000).Select(a => rom.Byte(WindLaser.Bank, a)).ToArray();

    /// The six-byte path entries from FirstPath, up to the first tile of 128 or more.
    public static System.Collections.Generic.IReadOnlyList<(int Address, int P, int Q, int Tile)> PathEntries(SnesRom rom)
    {
        var entries = new System.Collections.Generic.List<(int, int, int, int)>();
        // Stops before an entry would run past End.
        for (int a = WindLaser.FirstPath; a + 6 <= WindLaser.End; a += 6)
        {
            int tile = rom.Word(WindLaser.Bank, a + 4);
            // Bit 15 is masked out of the end test, so it only marks the colour count.
            if ((tile & 0x7FFF) >= 128)
                break;
            entries.Add((a, rom.Word(WindLaser.Bank, a), rom.Word(WindLaser.Bank, a + 2), tile));
        }
        return entries;
    }

    /// The pieces the path entries draw, by address, with 16 colours where any entry sets
    /// bit 15 of its tile, else 8.
    public static System.Collections.Generic.IReadOnlyList<(int Address, int Colours)> Pieces(SnesRom rom) =>
        PathEntries(rom).GroupBy(e => WindLaser.First | e.Item4).OrderBy(g => g.Key)
            .Select(g => (g.Key, g.Any(e => (e.Item4 & WindLaser.First) != 0) ? 16 : 8)).ToList();
}
