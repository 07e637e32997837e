/*
 * Turns the pack's intro and ending sections into the typed tables their scenes use. Each Tables
 * method returns null when its section is absent from the pack, and otherwise converts the stored
 * integer lists, casting colour values to ushort and sprite pieces to signed offsets. The ending
 * also needs motion tables, which Motion builds from the pack's general tables, so Motion is
 * called before EndingData.Tables.
 */
using Synolor.Assets.Pack;
using Synolor.Core.Flow;

namespace Synolor.Game;

/// <summary>
/// The intro scene's constant data, from the pack: its scenes and palette loads, colour tables,
/// cloud script, sprite frames and the continue countdown tables.
/// </summary>
public static class IntroData
{
    public static IntroTables? Tables(Pack pack)
    {
        var f = pack.Intro();
        // A pack without an intro section yields null, so every caller must handle a missing
        // intro.
        if (f is null) return null;
        // A palette load whose Into equals "live" sets the flag to true; any other value,
        // including a different spelling, sets it to false.
        var scenes = new List<IntroScene>(f.Scenes.Select(s => new IntroScene(s.Name,
            new List<IntroColours>(s.PaletteLoads.Select(l => new IntroColours(l.Into == "live", l.FirstColour, l.Colours.Select(c => (ushort)c).ToList()))),
            s.Mode, s.Main, s.Sub, s.Math)));
        var start = f.StartTarget.Select(c => (ushort)c).ToList();
        var citylights = new List<IReadOnlyList<ushort>>(f.CityLights.Select(r => r.Select(c => (ushort)c).ToList()));
        var earth = f.PlanetBlue.Select(c => (ushort)c).ToList();
        var redPlanet = f.PlanetRed.Select(c => (ushort)c).ToList();
        var darkPlanet = f.PlanetDark.Select(c => (ushort)c).ToList();
        var fade = f.CloudFade.Select(c => (ushort)c).ToList();
        var cloudColours = new List<IReadOnlyList<ushort>>(f.CloudColours.Select(r => r.Select(c => (ushort)c).ToList()));
        // Each script entry keeps only its first two numbers, so an entry with fewer than two
        // throws.
        var cloudScript = new List<(int, int)>(f.CloudScript.Select(e => (e[0], e[1])));
        // Frame numbers are parsed as hex from the fifth character of the key on: a key with a
        // four-character prefix followed by "1A" becomes frame 26. A key shorter than four
        // characters throws, and two keys that parse to the same number make ToDictionary throw.
        var frames = f.Frames.ToDictionary(
            kv => System.Convert.ToInt32(kv.Key[4..], 16),
            kv => (IReadOnlyList<Synolor.Core.Objects.SpritePiece>)new List<Synolor.Core.Objects.SpritePiece>(kv.Value.Select(p => new Synolor.Core.Objects.SpritePiece((sbyte)p[0], (sbyte)p[1], (ushort)p[2]))));
        return new IntroTables(scenes, start, citylights, earth, redPlanet, darkPlanet, fade, cloudColours, cloudScript, frames, ContinueData.Tables(pack.ContinueCountdown()));
    }
}

/// <summary>The ending scene's constant data.</summary>
public static class EndingData
{
    public static EndingTables? Tables(Pack pack, Synolor.Core.Objects.MotionTables motion)
    {
        // The same key parsing and piece conversion as the intro frames, shared by the full-size
        // and small frame sets.
        IReadOnlyDictionary<int, IReadOnlyList<Synolor.Core.Objects.SpritePiece>> Frames(System.Collections.Generic.SortedDictionary<string, System.Collections.Generic.List<int[]>> frames) =>
            frames.ToDictionary(
                kv => System.Convert.ToInt32(kv.Key[4..], 16),
                kv => (IReadOnlyList<Synolor.Core.Objects.SpritePiece>)new List<Synolor.Core.Objects.SpritePiece>(kv.Value.Select(p => new Synolor.Core.Objects.SpritePiece((sbyte)p[0], (sbyte)p[1], (ushort)p[2]))));
        var f = pack.Ending();
        if (f is null)
            return null;
        var scenes = f.Scenes.Select(s => new IntroScene(s.Name,
            new List<IntroColours>(s.PaletteLoads.Select(l => new IntroColours(l.Into == "live", l.FirstColour, l.Colours.Select(c => (ushort)c).ToList()))),
            s.Mode, s.Main, s.Sub, s.Math)).ToList();
        var ship = f.ShipColours.Select(c => (ushort)c).ToList();
        var text = new List<(int, int)>(f.PilotText.Select(e => (e[0], e[1])));
        var staff = new List<IReadOnlyList<int>>(f.StaffPages.Select(p => (IReadOnlyList<int>)p));
        return new EndingTables(scenes, ship, text,
            staff,
            f.HardText, f.EasyText,
            f.StaffColours.Select(c => (ushort)c).ToList(), f.StaffColours2.Select(c => (ushort)c).ToList(),
            f.StarColours.Select(c => (ushort)c).ToList(), f.EarthColours.Select(c => (ushort)c).ToList(),
            f.MatrixAngles, f.MatrixIndices, f.MatrixTable,
            Frames(f.Frames), Frames(f.SmallFrames), motion);
    }

    /// <summary>
    /// The four arrays go to MotionTables in this order.
    /// </summary>
    public static Synolor.Core.Objects.MotionTables Motion(Pack pack)
    {
        var t = pack.Tables();
        return new Synolor.Core.Objects.MotionTables(t.SineE129, t.SineE329, t.SineE529, t.Perspective);
    }
}
