// Stand-in for the asset pack built from a player's ROM: writes a complete pack from made-up data
// (simple patterns, small maps, invented tables) through the project's own PackWriter and records,
// so the game can run here without the ROM. Nothing in it comes from the ROM or passes its checks.
// Usage: dotnet run --project stubs/MadeUpPack -- <output folder>
using Synolor.Assets.Pack;
using Synolor.Assets.Png;

namespace Synolor.Stubs;

public static class Program
{
    public const string Generator = "MadeUpPack (stand-in for the pack built from a player's ROM)";

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: MadeUpPack <output folder>");
            return 2;
        }
        var manifest = Write(args[0]);
        Console.WriteLine($"wrote {manifest.Files.Count} files to {args[0]}");
        return 0;
    }

    static readonly object Writing = new();

    /// <summary>Writes the whole made-up pack into <paramref name="root"/>; one write at a time, as the
    /// screens' texts are gathered in a static table.</summary>
    public static Manifest Write(string root)
    {
        lock (Writing)
        {
            var w = new PackWriter(root);
            MadeUpStages.Write(w);
            MadeUpScreens.Write(w);
            MadeUpEnemies.Write(w);
            MadeUpSound.Write(w);
            return w.Finish(Generator, "none: made-up data, not built from a ROM");
        }
    }
}

/// <summary>Small pieces the made-up files share: colours, palettes and tile sheets.</summary>
public static class MadeUp
{
    /// <summary>A BGR555 word from 5-bit red, green and blue.</summary>
    public static int Bgr(int r, int g, int b) => (r & 31) | (g & 31) << 5 | (b & 31) << 10;

    /// <summary>A made-up colour: palette row by row a ramp of one hue, entry 0 of each row dark.</summary>
    public static int Colour(int index, int tint)
    {
        int row = index >> 4, i = index & 15;
        // A grey: the logo brightens colour 0 to white one step of each field at a time.
        if (i == 0) return Bgr(1, 1, 1);
        int hue = (row * 5 + tint) % 6, level = 8 + i * 23 / 15;
        // Row 7 is dim, for quiet backgrounds.
        if (row == 7) return Bgr(level / 5, level / 5, level / 3);
        return hue switch
        {
            0 => Bgr(level, level / 3, level / 4),
            1 => Bgr(level / 4, level, level / 3),
            2 => Bgr(level / 3, level / 2, level),
            3 => Bgr(level, level, level / 4),
            4 => Bgr(level, level / 4, level),
            _ => Bgr(level, level, level),
        };
    }

    public static List<int> Colours(int count, int tint) => [.. Enumerable.Range(0, count).Select(i => Colour(i, tint))];

    /// <summary>Writes palettes/<paramref name="name"/>.json: 256 made-up colours.</summary>
    public static string Palette(PackWriter w, string name, int tint)
    {
        var raw = Colours(256, tint);
        var path = $"palettes/{name}.json";
        w.WriteJson(path, new PaletteFile(name,
            [.. raw.Select(c => $"#{(c & 31) * 8:X2}{(c >> 5 & 31) * 8:X2}{(c >> 10 & 31) * 8:X2}")],
            raw, raw, "Made-up colours (a stand-in for the ROM's)."));
        return path;
    }

    /// <summary>
    /// Writes chr/<paramref name="name"/>.png: <paramref name="tiles"/> 8x8 tiles, 16 a row, 128 px
    /// wide, indexed; every tile a box in its own colour with a stripe, index 0 transparent.
    /// </summary>
    public static ChrSheetInfo Sheet(PackWriter w, string name, int tiles, int bitsPerPixel)
    {
        int colours = 1 << bitsPerPixel, height = (tiles + 15) / 16 * 8;
        var pixels = new byte[128 * height];
        for (int t = 0; t < tiles; t++)
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                {
                    int border = 1 + t % (colours - 1);
                    // Tile 0 of each 256 is blank: the font's space, an empty map cell.
                    int value = t % 256 == 0 ? 0 : x == 0 || y == 0 || x == 7 || y == 7 ? border
                        : (x + y + t) % 4 == 0 ? 1 + (t * 7 + 3) % (colours - 1)
                        : bitsPerPixel == 8 ? 1 + (t * 4 + x + y) % 255 : 0;
                    pixels[(t / 16 * 8 + y) * 128 + t % 16 * 8 + x] = (byte)value;
                }
        var path = $"chr/{name}.png";
        var greys = Enumerable.Range(0, colours).Select(i => unchecked((int)0xFF000000) | (i * 255 / (colours - 1)) * 0x010101).ToArray();
        w.WritePng(path, PngImage.CreateIndexed(128, height, pixels, greys));
        return new ChrSheetInfo(path, bitsPerPixel, tiles, "made up");
    }

    /// <summary>A BG map word: tile, palette row, priority.</summary>
    public static int Entry(int tile, int palette, bool priority = false)
        => (tile & 0x3FF) | (palette & 7) << 10 | (priority ? 0x2000 : 0);
}
