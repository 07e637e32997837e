
namespace Synolor.Game;

/// <summary>
/// Display labels for <see cref="DisplayFilter"/>, as the menu shows them.
/// </summary>
public static class DisplayFilters
{
    /// <summary>Menu label for each filter.</summary>
    public static string Label(DisplayFilter f) => f switch
    {
        DisplayFilter.Off => "off",
        DisplayFilter.SharpBilinear => "sharp bilinear",
        DisplayFilter.Scanlines => "scanlines",
        DisplayFilter.ShadowMask => "shadow mask",
        DisplayFilter.Bloom => "soft bloom",
        DisplayFilter.Grade => "colour grade",
        DisplayFilter.Crt => "CRT (all of them)",
        DisplayFilter.CrtLight => "CRT v2 light",
        _ => "CRT v2 heavy"
    };

    /// <summary>The next filter, wrapping; Left and Right both move one step.</summary>
    public static DisplayFilter Next(DisplayFilter f, int step = 1)
    {
        // The count is taken from the enum, so a new filter joins the cycle automatically. The
        // cast below is only correct while the values run contiguously from zero.
        var count = Enum.GetValues<DisplayFilter>().Length;
        // Adding count keeps the dividend non-negative for step -1, which matters because C# %
        // keeps the sign of the dividend. Steps below -count would still go negative.
        return (DisplayFilter)(((int)f + step + count) % count);
    }
}
