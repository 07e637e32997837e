/*
 * Composes a 256 by 224 picture of colour indices and then RGB texels from one screen file. The
 * constructor loads the screen, its stored tile maps and its palette. A caller may reset the maps,
 * put words into them and set scrolls, wraps and tile sizes, and then calls Compose. Compose
 * builds and lights the palette, runs the background pass, which is skipped while its inputs hash
 * the same, draws the sprites, and merges both per pixel into Texels, blending where a colour
 * effect applies. The scratch buffers are shared by these passes and reused from one Compose to
 * the next.
 */
using System.Runtime.CompilerServices;
using Synolor.Assets.Pack;
using Synolor.Assets.Png;
using Synolor.Core.Objects;
using Microsoft.Xna.Framework;

namespace Synolor.Game;

/// <summary>The view's picture, composed in software from one screen file: its tile
/// layers with their scrolls and wraps, the sprites laid over them, and an optional
/// colour effect, all at a given brightness.</summary>
public sealed class MenuPicture
{
    /// <summary>
    /// Every scratch buffer and Texels are sized from these two values, and pixel index is row
    /// times Width plus column.
    /// </summary>
    public const int Width = 256;
    public const int Height = 224;

    private const int CgramCount = 256;
    /// <summary>
    /// Layer bits tested against Screen.MainLayers; any layer not named bg1 or bg2 is checked
    /// against the bg3 bit.
    /// </summary>
    private const int MainBg1 = 1;
    private const int MainBg2 = 2;
    private const int MainBg3 = 4;
    private const int MainObjects = 16;
    /// <summary>
    /// Lower rank wins a pixel. Layer ranks run from 0 to 8 and sprite ranks from 1 to 9, so any
    /// opaque pixel beats this backdrop rank.
    /// </summary>
    private const int MainBackdropRank = 10;
    /// <summary>
    /// Sprite colours start at entry 128 with 16 per palette, so sprite palettes 0 to 3 span 128 to
    /// 191, which is the reason for the 192 test in Compose.
    /// </summary>
    private const int SpriteColourBase = 128;

    private readonly Pack _pack;
    private readonly Dictionary<string, int[]> _baseMaps;
    private readonly int[] _baseColours;
    /// <summary>
    /// Copied from the constructor's argument, so later SetVScroll calls leave the caller's
    /// dictionary unchanged.
    /// </summary>
    private readonly Dictionary<string, int> _vscroll;
    private readonly Dictionary<string, PngImage> _sheets = [];
    private readonly Dictionary<string, int> _hscroll = [];
    private readonly Dictionary<string, int> _wrap = [];
    private readonly HashSet<string> _large = [];

    public ScreenFile Screen { get; }
    public Dictionary<string, int[]> Maps { get; private set; } = [];
    public Color[] Texels { get; } = new Color[Width * Height];

    // Per-pixel compose scratch, allocated once; every entry is overwritten each
    // pass, or cleared where cleared.
    private readonly int[] _bgColour = new int[Width * Height];
    private readonly int[] _bgRank = new int[Width * Height];
    private readonly int[] _objIndex = new int[Width * Height];
    private readonly int[] _objPriority = new int[Width * Height];
    private readonly int[] _subIndex = new int[Width * Height];
    private readonly bool[] _taken = new bool[Width * Height];
    private readonly int[] _palette = new int[CgramCount];
    private readonly Color[] _rgb = new Color[CgramCount];

    // Stable maps don't move between composes; remember the last input to the
    // background pass and skip the recompute when it is unchanged.
    private long _mapsHash = -1;

    public MenuPicture(Pack pack, string name, IReadOnlyDictionary<string, int> vscroll)
    {
        _pack = pack;
        Screen = pack.Screen(name);
        _baseMaps = ScreenMaps.Build(pack, Screen);
        _baseColours = pack.ReadJson<PaletteFile>(Screen.Palette).Raw.ToArray();
        _vscroll = new Dictionary<string, int>(vscroll);
        ResetMaps();
    }

    /// <summary>Back to the screens as stored - what they look like with nothing put
    /// into them.</summary>
    public void ResetMaps()
    {
        // Each buffer is cloned so that Put writes into the copy; without the clone a reset would
        // bring back the animated words.
        Maps = _baseMaps.ToDictionary(p => p.Key, p => (int[])p.Value.Clone());
    }

    public void SetVScroll(string layer, int value)
    {
        _vscroll[layer] = value;
    }

    public void SetHScroll(string layer, int value)
    {
        _hscroll[layer] = value;
    }

    public void SetLarge(string layer, int wrapPixels)
    {
        _mapsHash = -1;
        _large.Add(layer);
        _wrap[layer] = wrapPixels;
    }

    public void SetWrap(string layer, int wrapPixels)
    {
        _mapsHash = -1;
        _wrap[layer] = wrapPixels;
    }

    /// <summary>Sets one word of whichever layer's plane holds its address - the means
    /// by which a screen is animated.</summary>
    public void Put(int word, int value)
    {
        ScreenMaps.Put(Screen, Maps, word, value);
    }

    private PngImage Sheet(string key)
    {
        // Each sheet is read from the pack on first use and cached under its key.
        return _sheets.TryGetValue(key, out var sheet) ? sheet : _sheets[key] = _pack.ReadPng(Screen.Chr[key].File);
    }

    /// <summary>
    /// Maps sprite priority 0 to 3 to a rank. Priority 3 gives rank 1, which beats every layer but
    /// a high bg3 tile at rank 0. Priority 0 gives rank 9, which beats only the backdrop.
    /// </summary>
    private static readonly int[] ObjRank = [9, 7, 4, 1];
    public void Compose(IReadOnlyList<OamEntry> sprites, IReadOnlyDictionary<int, ushort>? colours,
        int brightness, IReadOnlyList<int>? baseColours = null, MenuMath? math = null)
    {
        // The source must hold at least 256 entries; the colours argument then overrides single
        // registers on top of it.
        var paletteSource = baseColours ?? _baseColours;
        for (var i = 0; i < CgramCount; i++)
        {
            _palette[i] = paletteSource[i];
        }

        if (colours != null)
        {
            foreach (var (register, colour) in colours)
            {
                _palette[register] = colour;
            }
        }

        // Brightness is clamped to 0..15 and scales each channel linearly: 15 leaves colours as
        // they are, 0 gives black, and 5 gives one third.
        var scale = Math.Clamp(brightness, 0, 15) / 15f;
        Color Out(int c)
        {
            var lit = StageRenderer.Bgr555(c);
            return new Color((int)(lit.R * scale), (int)(lit.G * scale), (int)(lit.B * scale));
        }

        for (var i = 0; i < CgramCount; i++)
        {
            _rgb[i] = Out(_palette[i]);
        }

        PaintBackground();

        // Sprites are redrawn on every call, so their buffers are cleared first, unlike the cached
        // background.
        System.Array.Clear(_objIndex);
        System.Array.Clear(_subIndex);
        PaintSprites(sprites);
        // The sprite rows above the effect's start go behind it, to be blended rather
        // than drawn.
        if (math != null)
        {
            // The first SubSpritesBefore rows of sprites move into the back buffer and are taken
            // off the main picture.
            for (var i = 0; i < math.SubSpritesBefore * Width; i++)
            {
                _subIndex[i] = _objIndex[i];
                _objIndex[i] = 0;
            }
        }

        // When objects are not on the main screen, sprites never cover a pixel, though rows moved
        // behind can still feed the blend.
        var spritesOnMain = (Screen.MainLayers & MainObjects) != 0;
        for (var i = 0; i < Width * Height; i++)
        {
            var colour = _bgColour[i];
            var spriteTop = false;
            // A sprite wins only when its rank is strictly lower than the layer rank already at
            // that pixel.
            if (spritesOnMain && _objIndex[i] != 0 && ObjRank[_objPriority[i]] < _bgRank[i])
            {
                colour = _objIndex[i];
                spriteTop = true;
            }

            var row = i / Width;
            var column = i % Width;
            var window = math?.Window[row];
            // Pixels are drawn plainly when there is no effect, no window for the row, or the
            // column lies outside the window's inclusive bounds.
            if (math == null || window == null || column < window[0] || column > window[1]
                // Sprite palettes 0 through 3 are exempt from the colour effect.
                || (spriteTop && colour < 192))
            {
                Texels[i] = _rgb[colour];
                continue;
            }

            // Additive blend, each channel clamped at 31. The back colour is the sprite
            // part held behind, or else the row's fixed colour.
            var main = _palette[colour];
            // Example: main red 20 plus back red 15 gives 35, clamped to 31. The sum is then lit
            // by Out at the current brightness.
            var sub = _subIndex[i] != 0 ? _palette[_subIndex[i]] : math.Fixed(row);
            Texels[i] = Out(Math.Min(31, (main & 31) + (sub & 31))
                            | Math.Min(31, ((main >> 5) & 31) + ((sub >> 5) & 31)) << 5
                            | Math.Min(31, ((main >> 10) & 31) + ((sub >> 10) & 31)) << 10);
        }
    }

    /// <summary>The background pass: the layers' colours and ranks per pixel,
    /// recomputed only when the maps, the scrolls, the wraps or the tile sizes change.</summary>
    private void PaintBackground()
    {
        // Each map word and scroll is folded in as hash times 31 plus value. The order follows
        // dictionary enumeration, and long overflow wraps in the default unchecked context.
        var hash = 17L;
        foreach (var buffer in Maps.Values)
        {
            for (var i = 0; i < buffer.Length; i++)
            {
                hash = hash * 31 + buffer[i];
            }
        }

        foreach (var y in _vscroll.Values)
        {
            hash = hash * 31 + y;
        }

        foreach (var x in _hscroll.Values)
        {
            hash = hash * 31 + x;
        }

        if (hash == _mapsHash)
        {
            return;
        }

        _mapsHash = hash;

        System.Array.Clear(_bgColour);
        // Every pixel starts at colour 0 and the backdrop rank, so layers only fill in their
        // opaque pixels.
        Array.Fill(_bgRank, MainBackdropRank);
        // In the file's order; where two layers meet at the same rank, the earlier one
        // keeps the pixel.
        foreach (var layer in Screen.Layers)
        {
            var bit = layer.Name switch { "bg1" => MainBg1, "bg2" => MainBg2, _ => MainBg3 };
            if ((Screen.MainLayers & bit) == 0)
            {
                continue;
            }

            // High and low ranks for each layer. A bg1 tile with its priority bit set gets rank 2
            // and one without gets rank 5; any other layer gets 0 or 8.
            var (high, low) = layer.Name switch { "bg1" => (2, 5), "bg2" => (3, 6), _ => (0, 8) };
            PaintLayer(layer, high, low);
        }
    }

    private void PaintLayer(ScreenLayerInfo layer, int highRank, int lowRank)
    {
        var sheet = Screen.Chr[layer.Chr];
        var chr = Sheet(layer.Chr);
        // A 2-bit sheet has 4 colours per palette and otherwise 16, so the palette number is
        // shifted left by 2 or by 4.
        var shift = sheet.BitsPerPixel == 2 ? 2 : 4;
        var large = _large.Contains(layer.Name);
        var tileSpan = large ? 16 : 8;
        // Unless a wrap is set, the plane repeats at its own height in pixels.
        var wrap = _wrap.GetValueOrDefault(layer.Name, layer.Rows * 8);
        var vscroll = 1 + _vscroll.GetValueOrDefault(layer.Name);
        var hscroll = _hscroll.GetValueOrDefault(layer.Name);
        var map = Maps[layer.Name];
        for (var row = 0; row < Height; row++)
        {
            // The double modulo maps negative positions into 0..wrap-1: row 0 with scroll -5 and a
            // wrap of 512 gives -5, then 507.
            var pixelY = ((row + vscroll) % wrap + wrap) % wrap;
            var tileRow = pixelY / tileSpan;
            // Rows past the plane's height stay transparent rather than repeating.
            if (tileRow >= layer.Rows)
            {
                continue;
            }

            for (var column = 0; column < Width; column++)
            {
                var pixelX = ((column + hscroll) % wrap + wrap) % wrap;
                var tileColumn = pixelX / tileSpan;
                if (tileColumn >= layer.Columns)
                {
                    continue;
                }

                // The low 10 bits are the tile, bits 10 to 12 the palette, bit 13 the priority,
                // bit 14 the horizontal flip and bit 15 the vertical flip.
                var entry = map[(tileRow * layer.Columns) + tileColumn];
                var flipX = (entry & 0x4000) != 0;
                var flipY = (entry & 0x8000) != 0;
                var tile = (entry & 0x3FF) + layer.TileOffset;
                if (large)
                {
                    var cellX = pixelX % 16 / 8;
                    var cellY = pixelY % 16 / 8;
                    // A large tile is four 8-pixel cells, with the right cell one tile on and the
                    // lower cell 16 tiles on. A flip swaps the cells, so a left-half pixel of an
                    // X-flipped tile uses tile plus 1.
                    tile += (flipX ? 1 - cellX : cellX) + (16 * (flipY ? 1 - cellY : cellY));
                }

                if (tile >= sheet.TileCount)
                {
                    continue;
                }

                var pixel = TilePixel(chr, tile, flipX, flipY, pixelX % 8, pixelY % 8);
                if (pixel == 0)
                {
                    continue;
                }

                var rank = (entry & 0x2000) != 0 ? highRank : lowRank;
                var index = (row * Width) + column;
                // Strictly lower rank is needed, so at equal rank the earlier layer keeps the
                // pixel.
                if (rank >= _bgRank[index])
                {
                    // The earliest layer at the best rank keeps the pixel.
                    continue;
                }

                _bgRank[index] = rank;
                // Example: palette 3 at 4 bits per pixel with pixel value 5 gives index 48 plus 5,
                // which is 53.
                _bgColour[index] = ((((entry >> 10) & 0x7) << shift) + pixel);
            }
        }
    }

    private void PaintSprites(IReadOnlyList<OamEntry> sprites)
    {
        // A pixel goes to the first sprite in the list that covers it opaquely, so earlier sprites
        // lie over later ones.
        System.Array.Clear(_taken);

        var objIndex = _objIndex;
        var objPriority = _objPriority;
        var taken = _taken;
        foreach (var sprite in sprites)
        {
            var size = sprite.Large ? 16 : 8;
            for (var rowOffset = 0; rowOffset < size; rowOffset += 8)
            {
                for (var columnOffset = 0; columnOffset < size; columnOffset += 8)
                {
                    // In a flipped sprite the cells are read in mirrored order while screen
                    // offsets keep their order.
                    var cellColumn = sprite.FlipX ? (size - 8) - columnOffset : columnOffset;
                    var cellRow = sprite.FlipY ? (size - 8) - rowOffset : rowOffset;
                    // The cell's row and column wrap within the name's high and low
                    // nibble; the page bit is kept.
                    var tile = (sprite.Tile & 0x100) | (((sprite.Tile & 0xF0) + ((cellRow / 8) * 16)) & 0xF0)
                        | ((sprite.Tile + (cellColumn / 8)) & 0x0F);
                    var page = tile >= 0x100 ? "obj-page1" : "obj-page0";
                    if (!Screen.Chr.ContainsKey(page))
                    {
                        continue;
                    }

                    var chr = Sheet(page);
                    for (var intraRow = 0; intraRow < 8; intraRow++)
                    {
                        for (var intraColumn = 0; intraColumn < 8; intraColumn++)
                        {
                            // X wraps at 512 and Y at 256, so positions past the right or bottom
                            // edge are skipped, while sprites near the wrap point reappear at the
                            // left or top.
                            var x = (sprite.X + columnOffset + intraColumn) & 0x1FF;
                            var y = (sprite.Y + rowOffset + intraRow) & 0xFF;
                            if (x >= Width || y >= Height)
                            {
                                continue;
                            }

                            var pixel = TilePixel(chr, tile & 0xFF, sprite.FlipX, sprite.FlipY, intraColumn, intraRow);
                            var index = (y * Width) + x;
                            if (pixel == 0 || taken[index])
                            {
                                continue;
                            }

                            taken[index] = true;
                            // Example: palette 4 with pixel 1 gives 193, which is at or above 192
                            // and so stays subject to the colour effect.
                            objIndex[index] = SpriteColourBase + (sprite.Palette * 16) + pixel;
                            objPriority[index] = sprite.Priority;
                        }
                    }
                }
            }
        }
    }

    private static int TilePixel(PngImage chr, int tile, bool flipX, bool flipY, int x, int y)
    {
        var tileColumns = chr.Width / 8;
        var sourceX = ((tile % tileColumns) * 8) + (flipX ? 7 - x : x);
        var sourceY = ((tile / tileColumns) * 8) + (flipY ? 7 - y : y);
        // Pixels from rows past the sheet's height read as 0, which callers treat as transparent.
        return sourceY >= chr.Height ? 0 : chr.Indices[(sourceY * chr.Width) + sourceX];
    }
}
