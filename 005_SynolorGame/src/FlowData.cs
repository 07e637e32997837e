using Synolor.Assets.Pack;
using Synolor.Core.Flow;
using Synolor.Core.Player;
using Synolor.Core.Stage;

namespace Synolor.Game;

/// <summary> Loads the prebuilt title, logo and demo tables out of a stage pack. </summary>
public static class FlowData
{
    /// <summary> The title's fly-in tables, or null when the pack has no fly-in. </summary>
    public static TitleTables? Title(Pack pack)
    {
        // With no fly-in, the title palette is never read.
        if (pack.TitleFlyIn() is not { } flyIn)
        {
            return null;
        }

        PaletteFile title = pack.ReadJson<PaletteFile>(pack.Screen("title").Palette);
        // The casts are unchecked, so out-of-range values wrap. Gold entries are an x and y offset
        // read as sbyte, then a ushort.
        return new TitleTables([.. title.Raw.Select(c => (ushort)c)],
            [.. flyIn.Sparkles.Select(b => (byte)b)],
            [.. flyIn.Gold.Select(x => new Synolor.Core.Objects.SpritePiece((sbyte)x[0], (sbyte)x[1], (ushort)x[2]))]);
    }

    /// <summary> The logo sequence's palette colours, or null when the pack has none. </summary>
    public static IReadOnlyList<ushort>? LogoPalette(Pack pack) => pack.Logo() is null ? null : [.. pack.ReadJson<PaletteFile>(pack.Screen("logo").Palette).Raw.Select(c => (ushort)c)];

    /// <summary> The logo sequence's timed row loads, or null when the pack has none. </summary>
    public static IReadOnlyList<LogoLoad>? LogoLoads(Pack pack) => pack.Logo() is not { } logo ? null : [.. logo.RowLoads.Select(r => new LogoLoad(r.Number, r.FirstColour, r.Colours.Select(c => (ushort)c).ToArray()))];

    /// <summary> The recorded demos, or null when the pack has none. </summary>
    public static IReadOnlyList<DemoRecording>? Demos(Pack pack)
    {
        // A pack without demos yields null, not an empty list.
        if (pack.Demos() is not { } file)
        {
            return null;
        }

        // Each input entry's first value is narrowed to ushort and read as Pad.
        return [.. file.Demos.Select(r => new DemoRecording(r.Stage, r.RapidFire, r.Difficulty, (ushort)r.Random,
            (ushort)r.Clock, [.. r.Slots.Select(s => (ushort)s)],
            [.. r.Input.Select(p => ((Pad)(ushort)p[0], p[1]))]))];
    }
}
