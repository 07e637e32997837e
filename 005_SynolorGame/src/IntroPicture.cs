namespace Synolor.Game;

using Synolor.Core.Objects;
using Synolor.Assets.Pack;
using Synolor.Assets.Png;
using Microsoft.Xna.Framework;

/// <summary>
/// The intro or ending backdrop for one frame: bg1 and bg2 composited per
/// the main/sub layer selection with their priorities, sprites ranked among
/// them, colour maths between main and sub, and the Mode‑7 floor sampled
/// per pixel from bg1's plane with the recorded matrix.
/// </summary>
public sealed class IntroPicture(
    Pack pack,
    bool ending = false)
{
    public const int Width = 256, Height = 224;
    readonly IReadOnlyList<IntroSceneInfo> infos =
        ending ? pack.Ending().Scenes : pack.Intro().Scenes;
    readonly Dictionary<int,Scene> scenes = [];

    /// <summary>Object colour index recorded per pixel.</summary>
    readonly int[] objIndex = new int[256 * 224];

    /// <summary>Rank of the object colour recorded per pixel.</summary>
    readonly int[] objRank = new int[256 * 224];

    /// <summary>Patch values per shape, decoded once.</summary>
    List<List<int[]>>? patches;

    /// <summary>
    /// Serves three roles. It is the rank of an empty pixel, which any real layer rank (0 to 14)
    /// beats. It is the OBJ bit in the layer masks. It is the colour count per background
    /// sub-palette.
    /// </summary>
    const int Backdrop = 16;
    const int Mode7LineOffset = 1;

    public Color[] Texels { get; } = new Color[Width * Height];

    Scene Load(int index)
    {
        // Scenes and their sheets are loaded once per index and then reused.
        if (scenes.TryGetValue(index, out var s)) return s;
        var info = infos[index];
        var screen = pack.Screen(info.Screen);
        var sheets = screen.Chr.ToDictionary(
            c => c.Key, c => pack.ReadPng(c.Value.File));
        return scenes[index] = new(
            screen,
            screen.Layers.FirstOrDefault(l => l.Name == "bg1"),
            screen.Layers.FirstOrDefault(l => l.Name == "bg2"),
            sheets,
            info.Mode == 7);
    }

    static readonly int[] ObjRank = [14, 12, 6, 0];

    static readonly int[] EarthMaps =
        [0x0800, 0x0C00, 0x1000, 0x1400, 0x1800];

    /// <summary>
    /// A loaded scene: its screen, bg1 and bg2 layers, chr sheets, and
    /// whether bg1 is drawn as a Mode‑7 floor.
    /// </summary>
    sealed record Scene(
        ScreenFile Screen,
        ScreenLayerInfo Bg1,
        ScreenLayerInfo? Bg2,
        Dictionary<string, PngImage> Sheets,
        bool Mode7);

    /// <param name="Scene">Index, or a negative value for the black field.</param>
    /// <param name="Bg1">Explicit bg1 tilemap entries, or null for the screen's own.</param>
    sealed record Frame(
        int Scene,
        IReadOnlyList<ushort> Palette,
        int Bg1H,
        int Bg1V,
        int Bg2H,
        int Bg2V,
        int Main,
        int Sub,
        int Math,
        (int A, int B, int C, int D) Matrix,
        int CentreX,
        int CentreY,
        int[]? Bg1,
        IReadOnlyList<OamEntry> Sprites,
        int Brightness);

    public void Paint(Synolor.Core.Flow.IntroView v) => Paint(new Frame(
        v.Scene,
        v.Palette,
        v.Bg1H,
        v.Bg1V,
        v.Bg2H,
        v.Bg2V,
        v.Main,
        v.Sub,
        v.Math,
        (v.Mode7Scale, 0, 0, v.Mode7Scale),
        128,
        768,
        null,
        v.Sprites,
        v.Brightness));

    public void Paint(Synolor.Core.Flow.EndingView v)
    {
        if (v.Scene < 0)
        {
            Array.Fill(Texels, Color.Black);
            return;
        }
        var s = Load(v.Scene);
        // Example: Bg1Map 2 selects the layer "bg1-1000". A value of 0 keeps the scene's own bg1.
        var bg1 = v.Bg1Map == 0
            ? s.Bg1
            : s.Screen.Layers.First(l => l.Name == $"bg1-{EarthMaps[v.Bg1Map]:X4}");
        // The copy lets the text and the patches change this frame without altering the cached
        // layer.
        var bg1Entries = bg1.Entries.ToArray();
        foreach (var (w, entry) in v.Text)
            if (w - bg1.MapWord is var i && i >= 0 && i < bg1Entries.Length)
                bg1Entries[i] = entry;
        patches ??= pack.Ending().ShipPatches;
        foreach (var p in (int[])[v.ShipPatch.Item1, v.ShipPatch.Item2])
            if (p >= 0 && s.Mode7) foreach (var e in patches[p])
                bg1Entries[e[0]] = e[1];
        Paint(new Frame(
            v.Scene,
            v.Palette,
            v.Bg1H,
            v.Bg1V,
            v.Bg2H,
            v.Bg2V,
            v.Main,
            v.Sub,
            v.Math,
            v.Matrix,
            v.CentreX,
            v.CentreY,
            bg1Entries,
            v.Sprites,
            v.Brightness));
    }

    void Paint(Frame v)
    {
        if (v.Scene < 0)
        {
            Array.Fill(Texels, Color.Black);
            return;
        }
        var s = Load(v.Scene);
        var pal = v.Palette;
        /// Master brightness: 15 is full, each channel carried down by the level.
        var scale = Math.Clamp(v.Brightness, 0, 15) / 15f;
        Color Out(int colour)
        {
            var c = StageRenderer.Bgr555(colour);
            return new((int)(c.R * scale), (int)(c.G * scale), (int)(c.B * scale));
        }
        var bg1 = v.Bg1 ?? s.Bg1?.Entries.ToArray();

        /// Sprites first: their front-most pixel per cell, with the OBJ's
        /// four priority groups mapped onto the same ranking the backgrounds
        /// use.
        PaintSprites(s, v.Sprites);
        // A layer is sampled if either the main or the sub screen selects it.
        var layers = v.Main | v.Sub;
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
            {
                var i = y * Width + x;
                int b1 = 0, b2 = 0, b1r = Backdrop, b2r = Backdrop;
                if ((layers & 1) != 0 && bg1 != null)
                {
                    if (s.Mode7)
                    {
                        b1 = Mode7Pixel(s, bg1, v, x, y);
                        b1r = 13;
                    }
                    else (b1, b1r) = BgPixel(s, s.Bg1!, bg1,
                        x + v.Bg1H, y + 1 + v.Bg1V, 2, 8);
                }
                // Mode-7 scenes never draw bg2.
                if ((layers & 2) != 0 && !s.Mode7 && s.Bg2 != null)
                    (b2, b2r) = BgPixel(s, s.Bg2, s.Bg2.Entries,
                        x + v.Bg2H, y + 1 + v.Bg2V, 4, 10);
                var (o, oRank) = (objIndex[i] != 0
                    ? (objIndex[i], objRank[i]) : (0, Backdrop));
                /// The lowest rank among the selected opaque layers wins:
                /// bit 1 selects bg1, bit 2 bg2 and bit 16 the OBJ layer.
                int Front(int layers, int b1, int r1, int b2, int r2,
                    int o, int ro)
                {
                    var (best, rank, kind) = (0, Backdrop, 0);
                    if ((layers & 1) != 0 && b1 != 0 && r1 < rank)
                        (best, rank, kind) = (b1, r1, 1);
                    if ((layers & 2) != 0 && b2 != 0 && r2 < rank)
                        (best, rank, kind) = (b2, r2, 2);
                    if ((layers & Backdrop) != 0 && o != 0 && ro < rank)
                        (best, kind) = (o, 3);
                    // Packs the winner as kind << 8 | colour. Kind 0 is the backdrop, 1 bg1, 2 bg2
                    // and 3 a sprite. Example: bg2 colour 37 gives 549.
                    return kind << 8 | best;
                }
                var (front, frontK) = (Front(v.Main, b1, b1r, b2, b2r, o, oRank) & 255,
                    Front(v.Main, b1, b1r, b2, b2r, o, oRank) >> 8);
                var (under, underK) = (Front(v.Sub, b1, b1r, b2, b2r, o, oRank) & 255,
                    Front(v.Sub, b1, b1r, b2, b2r, o, oRank) >> 8);
                var main = pal[front];
                /// Colour maths applies by the main layer's kind: bits 1 and 2
                /// for bg1 and bg2, 16 for sprites in palettes 192 and up,
                /// 32 for the backdrop.
                var spriteMaths = (v.Math & Backdrop) != 0 && front >= 192;
                var selected = frontK switch
                {
                    1 => (v.Math & 1) != 0,
                    2 => (v.Math & 2) != 0,
                    3 => spriteMaths,
                    _ => (v.Math & 32) != 0
                };
                if (!selected)
                {
                    Texels[i] = Out(main);
                    continue;
                }
                /// 128: subtract the sub screen instead of adding, clamping
                /// at zero. 64: halve the result when the sub screen shows
                /// a layer.
                var sub = underK != 0 ? pal[under] : 0;
                var subtract = (v.Math & 128) != 0;
                var halve = (v.Math & 64) != 0 & (underK != 0);
                int Channel(int shift)
                {
                    var m = main >> shift & 31;
                    var a = sub >> shift & 31;
                    var c = subtract ? Math.Max(0, m - a) : m + a;
                    // Clamps additive overflow. Example: 20 + 20 gives 31, or 20 when halved.
                    return Math.Min(31, halve ? c >> 1 : c);
                }
                Texels[i] = Out(Channel(0) | Channel(5) << 5 | Channel(10) << 10);
            }
    }

    /// <summary>
    /// One background's pixel at a scroll position: its palette index
    /// (sub-palette, then colour) and rank, or zero at the backdrop's rank
    /// where the tile is transparent.
    /// </summary>
    static (int, int) BgPixel(Scene scene, ScreenLayerInfo layer,
        IReadOnlyList<int> entries, int mx, int my, int highRank, int lowRank)
    {
        /// Tilemaps wrap at the layer's extent.
        var width = layer.Columns * 8;
        var height = layer.Rows * 8;
        // Adding the width before the second modulo makes negative scrolls wrap. Example: -3 on a
        // 256-pixel layer gives 253.
        mx = (mx % width + width) % width;
        my = (my % height + height) % height;
        var raw = entries[my / 8 * layer.Columns + mx / 8];
        // Entry bits 0 to 9 are the tile, bits 10 to 12 the sub-palette, bit 13 the priority, and
        // bits 14 and 15 the flips.
        var (tile, palette) = (raw & 1023, raw >> 10 & 7);
        var xx = (raw & 16384) != 0 ? 7 - mx % 8 : mx % 8;
        var yy = (raw & 32768) != 0 ? 7 - my % 8 : my % 8;
        var pix = TilePixel(scene.Sheets[layer.Chr], tile + layer.TileOffset, xx, yy);
        /// Colour 0 is transparent: the pixel falls through at the
        /// backdrop's rank.
        return pix == 0 ? (0, Backdrop)
            : (palette * Backdrop + pix, (raw & 8192) != 0 ? highRank : lowRank);
    }

    /// <summary>
    /// The Mode7 floor at one screen pixel: bg1's plane sampled with the
    /// frame's matrix and centre, 1024x1024 texels over the 128x128-cell
    /// plane, wrapping under the 13-bit clip.
    /// </summary>
    static int Mode7Pixel(Scene scene, int[] map, Frame v, int x, int y)
    {
        int Signed16(int v) => (short)(v & 0xFFFF);
        int Signed13(int v) => (v & 0x1000) != 0 ? (v & 0x1FFF) - 0x2000 : v & 0x1FFF;
        // Keeps 10 bits, but a value with bit 13 set stays negative. Example: 1030 gives 6, and -5
        // stays -5.
        int Clip(int n) => (n & 0x2000) != 0 ? n | -1024 : n & 1023;
        var (pa, pb, pc) = (
            Signed16(v.Matrix.A),
            Signed16(v.Matrix.B),
            Signed16(v.Matrix.C));
        var pd = Signed16(v.Matrix.D);
        var cx = Signed13(v.CentreX);
        var cy = Signed13(v.CentreY);
        var a = Clip(Signed13(v.Bg1H) - cx);
        var b = Clip(Signed13(v.Bg1V - Mode7LineOffset) - cy);
        /// The vertical term is taken at the next scanline.
        var ay = y + 1;
        var xx = pa * a & ~63;
        var xy = pb * b & ~63;
        var xv = pb * ay & ~63;
        var yx = pc * a & ~63;
        var yy = pd * b & ~63;
        var yv = pd * ay & ~63;
        // u and w are in 1/256 texel steps. Shifting right by 8 and masking with 1023 wraps them
        // onto the 1024-texel plane.
        var u = xx + xy + xv + cx * 256 + pa * x;
        var w = yx + yy + yv + cy * 256 + pc * x;
        var ui = u >> 8 & 1023;
        var wi = w >> 8 & 1023;
        /// Each map entry is a bare tile index.
        var index = map[wi / 8 * 128 + ui / 8];
        return TilePixel(scene.Sheets[scene.Bg1!.Chr], index, ui % 8, wi % 8);
    }

    /// <summary>
    /// The OBJ layer: the first opaque sprite pixel per screen pixel, with
    /// its palette index and the rank of its priority group (group 3 in
    /// front of bg1 … 0 behind). Sprites are 8x8 or 16x16; X from 256 up
    /// wraps to the left edge.
    /// </summary>
    void PaintSprites(Scene scene, IReadOnlyList<OamEntry> sprites)
    {
        // Only objIndex is cleared. objRank is read only where objIndex is non-zero, so stale
        // ranks never matter.
        Array.Clear(objIndex);
        foreach (var sprite in sprites)
        {
            var size = sprite.Large ? 16 : 8;
            // Example: X 500 becomes -12, so the sprite starts off the left edge.
            var x0 = sprite.X >= Width ? sprite.X - 512 : sprite.X;
            for (var dy = 0; dy < size; dy += 8)
                for (var dx = 0; dx < size; dx += 8)
                {
                    var fx = sprite.FlipX ? size - 8 - dx : dx;
                    var fy = sprite.FlipY ? size - 8 - dy : dy;
                    // The sheet holds 16 tiles per row, so each 8-pixel step of a large sprite
                    // adds 1 to the column nibble and 16 to the row nibble. Each nibble wraps on
                    // its own and bit 8 keeps the page. Example: tile 0x2F with dx 8 gives tile
                    // 0x20.
                    var tile = sprite.Tile & 256
                        | (sprite.Tile & 240) + fy / 8 * 16 & 240
                        | sprite.Tile + fx / 8 & 15;
                    if (!scene.Sheets.TryGetValue(
                        tile >= 256 ? "obj-page1" : "obj-page0", out var sheet))
                        continue;
                    for (var yy = 0; yy < 8; yy++)
                        for (var xx = 0; xx < 8; xx++)
                        {
                            var sx = x0 + dx + xx;
                            // Y wraps at 256, and rows 224 to 255 are dropped.
                            var sy = sprite.Y + dy + yy & 255;
                            if (sx < 0 || sx >= Width || sy >= Height) continue;
                            var i = sy * Width + sx;
                            // The earliest sprite in the list keeps a pixel it has already
                            // claimed.
                            if (objIndex[i] != 0) continue;
                            var pix = TilePixel(sheet, tile & 255,
                                sprite.FlipX ? 7 - xx : xx,
                                sprite.FlipY ? 7 - yy : yy);
                            if (pix == 0) continue;
                            // Sprite colours start at 128. Palettes 4 to 7 land at 192 and up,
                            // which is the range the colour-maths sprite test checks.
                            objIndex[i] = 128 + sprite.Palette * 16 + pix;
                            // Priority 3 maps to rank 0, in front of everything. Priority 0 maps
                            // to rank 14, behind even the Mode-7 floor at 13.
                            objRank[i] = ObjRank[sprite.Priority];
                        }
                }
        }
    }

    static int TilePixel(PngImage chr, int tile, int x, int y)
    {
        var tileColumns = chr.Width / 8;
        var px = tile % tileColumns * 8 + x;
        var py = tile / tileColumns * 8 + y;
        // Rows past the sheet's height read as transparent.
        return py < chr.Height ? chr.Indices[py * chr.Width + px] : 0;
    }
}
