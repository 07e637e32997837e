using Synolor.Assets.Pack;
using Synolor.Assets.Png;
using Synolor.Core.Stage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Synolor.Game;

/// <summary>
/// Renders a top-view stage (stages 1, 3 and 5) through the Stage effect: BG1 and BG2 from their
/// VRAM planes (the stage maps as the fetch has streamed them in) read per line through the scroll
/// tables and the horizon bend, the tile loads, the cells routines write or clear, the palette
/// with its overrides and glow colour, the haze and backdrop colour maths, sprites, the HUD and
/// stage 3's extras. Also holds the two helpers every picture uses, <see cref="Bgr555"/> and
/// <see cref="MapTexels"/>.
/// </summary>
public sealed class StageRenderer : IStageRenderer
{
    /// <summary> The visible picture's width and height in pixels. </summary>
    public const int Width = 256, Lines = 224;

    private const int ChrWidth = 128, ChrHeight = 512, PlaneRows = 64, Columns = 32;
    private const int HudLines = 32, MeterGlow = 142, StatusLines = 24, WaveBand = 8;

    private readonly GraphicsDevice _device;
    private readonly StageSession _session;
    private readonly ScrollFile _scroll;
    private readonly Effect _effect;
    private readonly SpriteBatch _batch;
    private readonly Texture2D _bg1Map, _bg2Map, _bg1Chr, _bg2Chr, _palette;
    private readonly Texture2D _white, _lineScroll, _lineExtra, _columns;
    private readonly RenderTarget2D _reference;
    private readonly SpriteLayer _sprites;
    private readonly GpuSpriteLayer _spriteGpu;
    private readonly HudLayer? _hud;
    private readonly Texture2D? _hudTex;
    private readonly Vector4[] _rows = new Vector4[Lines], _extra = new Vector4[Lines];
    private readonly Vector4[] _columnTexels = new Vector4[Columns];
    private readonly Color[] _bg1Texels, _bg2Texels;
    private readonly int[] _haze;
    private readonly Color[] _loadedColours, _paletteColours;
    private readonly Color[] _bg1ChrBase, _bg2ChrBase, _bg1ChrTexels, _bg2ChrTexels;
    private readonly bool _sharedChr;
    private readonly Dictionary<int, TileLoadInfo> _loads;
    private readonly Dictionary<string, PngImage> _loadSheets = [];
    private IReadOnlyList<int>? _loadsShown;
    private int _loadsApplied;
    private bool _bg2Shown = true;
    private IReadOnlyDictionary<int, ushort>? _colours;
    private int? _glow;
    private object? _bg1Key, _bg2Key;

    /// <summary> The options menu's smooth bend: at more than 224 lines, the horizon's rows are
    /// interpolated between the original lines. </summary>
    public bool Smooth { get; set; }

    /// <summary> A renderer for <paramref name="session"/>, which must be a top-view stage. </summary>
    public StageRenderer(GraphicsDevice device, StageSession session, string shaderPath)
    {
        _device = device;
        _session = session;
        // Only top-view stages carry a scroll file; any other stage fails here, before any GPU
        // resource is created.
        _scroll = session.ScrollData ?? throw new InvalidOperationException(session.Name + " is not a top-view stage");
        _effect = new Effect(device, File.ReadAllBytes(shaderPath));
        _batch = new SpriteBatch(device);
        Pack pack = session.Pack;
        StageFile stage = session.Stage;

        _bg1Map = new Texture2D(device, PlaneWidth(session.Layers[0]), PlaneRows);
        _bg2Map = new Texture2D(device, PlaneWidth(session.Layers[1]), PlaneRows);
        _bg1Texels = new Color[_bg1Map.Width * PlaneRows];
        _bg2Texels = new Color[_bg2Map.Width * PlaneRows];
        _sharedChr = stage.Layers[0].Chr == stage.Layers[1].Chr;
        _bg1ChrBase = ChrTexels(pack.ReadPng(stage.Chr[stage.Layers[0].Chr].File));
        _bg2ChrBase = _sharedChr ? _bg1ChrBase : ChrTexels(pack.ReadPng(stage.Chr[stage.Layers[1].Chr].File));
        // Tile loads write into these copies; the bases stay as read so the loads can be replayed.
        _bg1ChrTexels = (Color[])_bg1ChrBase.Clone();
        _bg2ChrTexels = _sharedChr ? _bg1ChrTexels : (Color[])_bg2ChrBase.Clone();
        _bg1Chr = new Texture2D(device, ChrWidth, ChrHeight);
        _bg1Chr.SetData(_bg1ChrTexels);
        _bg2Chr = new Texture2D(device, ChrWidth, ChrHeight);
        _bg2Chr.SetData(_bg2ChrTexels);
        // ToDictionary throws if two tile loads share an Argument.
        _loads = (stage.TileLoads ?? []).ToDictionary(l => l.Argument);

        _haze = FixedColours(_scroll.Haze);
        _loadedColours = pack.ReadJson<PaletteFile>(stage.Palette).Raw.Select(Bgr555).ToArray();
        _paletteColours = (Color[])_loadedColours.Clone();
        _palette = new Texture2D(device, _paletteColours.Length, 1);
        _palette.SetData(_paletteColours);
        _white = new Texture2D(device, 1, 1);
        _white.SetData([Color.White]);
        _lineScroll = new Texture2D(device, Lines, 1, false, SurfaceFormat.Vector4);
        _lineExtra = new Texture2D(device, Lines, 1, false, SurfaceFormat.Vector4);
        _columns = new Texture2D(device, Columns, 1, false, SurfaceFormat.Vector4);
        _reference = new RenderTarget2D(device, Width, Lines);
        _sprites = new SpriteLayer(pack, stage, SpriteLayer.LoadoutOf(session.Run.Weapons.Slots));
        _spriteGpu = new GpuSpriteLayer(device, _sprites, Path.Combine(Path.GetDirectoryName(shaderPath) ?? "", "Sprites.mgfxo"));
        if (session.HudLayout is not null && pack.Hud() is { } hud)
        {
            _hud = new HudLayer(pack, hud, session.HudLayout);
            _hudTex = new Texture2D(device, Width, HudLines);
            _effect.Parameters["HudTex"].SetValue(_hudTex);
        }

        EffectParameterCollection e = _effect.Parameters;
        e["Bg1MapTex"].SetValue(_bg1Map);
        e["Bg2MapTex"].SetValue(_bg2Map);
        e["Bg1ChrTex"].SetValue(_bg1Chr);
        e["Bg2ChrTex"].SetValue(_bg2Chr);
        e["PaletteTex"].SetValue(_palette);
        e["LineScrollTex"].SetValue(_lineScroll);
        e["LineExtraTex"].SetValue(_lineExtra);
        e["ColumnTex"].SetValue(_columns);
        e["Bg1MapSize"].SetValue(new Vector2(_bg1Map.Width, PlaneRows));
        e["Bg2MapSize"].SetValue(new Vector2(_bg2Map.Width, PlaneRows));
        e["Bg1ChrSize"].SetValue(new Vector2(ChrWidth, ChrHeight));
        e["Bg2ChrSize"].SetValue(new Vector2(ChrWidth, ChrHeight));
        e["BackdropMaths"].SetValue(_scroll.BackdropMaths ? 1f : 0f);
        e["HazeSubtracts"].SetValue(_scroll.HazeSubtracts ? 1f : 0f);
    }

    /// <summary>A BGR555 colour expanded to 8 bits a channel, the top bits copied into the low ones
    /// (RomTools' Bgr555.ToRgb): 0 stays 0 and 31 becomes 255, 16 becomes 132. Bits above 15 are
    /// ignored.</summary>
    public static Color Bgr555(int colour)
    {
        static int Expand(int v) => (v << 3) | (v >> 2);
        return new Color(Expand(colour & 0x1F), Expand((colour >> 5) & 0x1F), Expand((colour >> 10) & 0x1F));
    }

    /// <summary>A stage layer's map entries as texels, one per 8x8 tile (WidthInTiles ×
    /// HeightInTiles): the low byte in R, the high byte in G. An empty cell, or one whose
    /// metatile the tables lack, gives entry 0.</summary>
    public static Color[] MapTexels(StageGrid grid)
    {
        var texels = new Color[grid.WidthInTiles * grid.HeightInTiles];
        for (int y = 0; y < grid.HeightInTiles; y++)
            for (int x = 0; x < grid.WidthInTiles; x++)
                texels[y * grid.WidthInTiles + x] = Entry(GridEntry(grid, x, y));
        return texels;
    }

    /// <summary> Sets this frame's state from a view of the stage. </summary>
    public void Update(StageFrameView view, ViewMotion? motion = null)
    {
        ViewMotion drift = motion ?? ViewMotion.None;
        List<int> curve1 = _scroll.Layers[0].Curve, curve2 = _scroll.Layers[1].Curve;
        IReadOnlyList<int>? wave = view.Boss3?.Wave;
        for (int line = 0; line < Lines; line++)
        {
            // Vertical: the sky lines keep the sky scroll, the rest read the bend shifted by the
            // table position. Before the tables are built, and for the flat band, there is no bend.
            int v1 = view.Bg1Flat ? view.Bg1HScrollGround
                : view.TablesBuilt ? StageScroll.VerticalScroll(curve1, _scroll.SkyLines, _scroll.SkyScroll, view.Bg1TablePosition, line)
                : view.Bg1TablePosition;
            int v2 = view.TablesBuilt ? StageScroll.VerticalScroll(curve2, _scroll.SkyLines, _scroll.SkyScroll, view.Bg2TablePosition, line)
                : view.Bg2TablePosition;
            bool top = line < _scroll.Bg1GroundHScrollLine;
            // Horizontal: BG1 takes the top scroll above the ground line, the ground scroll below;
            // the boss's wave gives each 8-line band its own, the flat band the top scroll.
            float x1 = wave is { Count: > 0 } ? wave[line / WaveBand % wave.Count] + SideViewRenderer.DriftAt(drift.Wave, line / WaveBand % wave.Count)
                : view.Bg1Flat || top ? view.Bg1HScrollTop + drift.Bg1TopX : view.Bg1HScrollGround + drift.Bg1.X;
            float x2 = view.Bg2HLines is { } h && line < h.Count ? (short)h[line] + SideViewRenderer.DriftAt(drift.Bg2HLines, line)
                : view.Bg2HScroll + drift.Bg2.X;
            // From the strip's line down, BG2 starts at the strip's leading column and tile.
            if (view.Bg2Strip is { } strip && line >= strip.Line) x2 = strip.Column * 8 + strip.Tile;
            _rows[line] = new Vector4(x1, ((v1 + line) & 0x1FF) + drift.Bg1.Y, x2, ((v2 + line) & 0x1FF) + drift.Bg2.Y);

            // Flags: 1 BG1 drawn on the line (not among the death fade's hidden rows), 2 BG2 drawn
            // (not in its hidden lines, no bg2map load), 4 BG1 on the main screen.
            bool bg1 = !(line >= StatusLines && line < StatusLines + 2 * view.Bg1HiddenLines);
            bool bg2 = _bg2Shown && !(line >= _scroll.Bg2HiddenFirstLine && line < _scroll.Bg2HiddenLastLine);
            int flags = (bg1 ? 1 : 0) | (bg2 ? 2 : 0) | (view.Bg1Shown ? 4 : 0);
            _extra[line] = new Vector4(_haze[line], line < _scroll.Backdrop.Count ? _scroll.Backdrop[line] : -1, flags, 0);
        }
        TextureUpload.Set(_lineScroll, _rows);
        TextureUpload.Set(_lineExtra, _extra);

        // BG1's own rows per 8 px column, where the picture walks them.
        if (view.Bg1VLines is { Count: > 0 } vlines)
        {
            for (int c = 0; c < Columns; c++)
            {
                int i = c * vlines.Count / Columns;
                _columnTexels[c] = new Vector4(1, vlines[i] + SideViewRenderer.DriftAt(drift.Bg1VLines, i), 0, 0);
            }
            TextureUpload.Set(_columns, _columnTexels);
        }

        UpdatePlanes(view);
        ApplyTileLoads(view.TileLoads);
        _spriteGpu.Update(view.Sprites, view.ShipFrame, view.EnemyTileFrame, view.TileLoads);
        _spriteGpu.Offsets = drift.Sprites;
        // The palette is rebuilt when the override dictionary is a new instance or a different
        // glow colour arrives. A null glow keeps the last one.
        if (!ReferenceEquals(view.Colours, _colours) || (view.GlowColour is not null && view.GlowColour != _glow))
        {
            Array.Copy(_loadedColours, _paletteColours, _loadedColours.Length);
            foreach ((int i, ushort c) in view.Colours ?? new Dictionary<int, ushort>())
                _paletteColours[i] = Bgr555(c);
            // Glow is written after the overrides, so it wins at index 142.
            if ((view.GlowColour ?? _glow) is { } glow) _paletteColours[MeterGlow] = Bgr555(glow);
            TextureUpload.Set(_palette, _paletteColours);
            _colours = view.Colours;
            _glow = view.GlowColour ?? _glow;
        }

        EffectParameterCollection parameters = _effect.Parameters;
        parameters["Columns"].SetValue(view.Bg1VLines is { Count: > 0 } ? 1f : 0f);
        parameters["Mosaic"].SetValue((float)(view.Boss3?.MosaicSize ?? 1));
        parameters["Bg1Maths"].SetValue(view.Bg1Maths ? 1f : 0f);
        parameters["Bg1Sub"].SetValue(view.Bg1Sub ? 1f : 0f);
        parameters["SpritesAbove"].SetValue(view.SpritesAbove ? 1f : 0f);
        // Brightness 15 gives full intensity and 0 gives black.
        parameters["Brightness"].SetValue(view.Brightness / 15f);
        bool hud = _hud is not null && view.Hud is not null;
        if (hud)
        {
            // Painted after the palette rebuild so the HUD uses this frame's colours.
            _hud!.Paint(view.Hud!, _paletteColours);
            TextureUpload.Set(_hudTex!, _hud.Texels);
        }
        parameters["HudShown"].SetValue(hud ? 1f : 0f);
    }

    /// <summary> Draws the picture into <paramref name="area"/> of the current back buffer. </summary>
    public void Draw(Rectangle area, bool reference)
    {
        if (reference)
        {
            // RenderReference leaves the back buffer bound, so the caller's targets are saved and
            // restored around it.
            RenderTargetBinding[] prior = _device.GetRenderTargets();
            RenderReference();
            _device.SetRenderTargets(prior);
            _batch.Begin(samplerState: SamplerState.PointClamp);
            _batch.Draw(_reference, area, Color.White);
            _batch.End();
            return;
        }

        Compose(area);
    }

    /// <summary> Draws the picture at its native size into the reference target, returning it. </summary>
    public RenderTarget2D RenderReference()
    {
        _device.SetRenderTarget(_reference);
        Compose(new Rectangle(0, 0, Width, Lines));
        _device.SetRenderTarget(null);
        return _reference;
    }

    /// <summary> Draws the picture into a target of <paramref name="width"/>x<paramref name="height"/> and returns it. </summary>
    public RenderTarget2D RenderNative(int width, int height)
    {
        // Each call makes a new target, which the caller owns and must dispose.
        RenderTarget2D target = new(_device, width, height);
        _device.SetRenderTarget(target);
        _device.Clear(Color.Black);
        Compose(new Rectangle(0, 0, width, height));
        _device.SetRenderTarget(null);
        return target;
    }

    private void Compose(Rectangle area)
    {
        // The bend is interpolated only where there are more output rows than lines.
        _effect.Parameters["Smooth"].SetValue(Smooth && area.Height > Lines ? 1f : 0f);
        _effect.Parameters["SpriteTex"].SetValue(_spriteGpu.Prepare(area.Width, area.Height));
        _batch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, effect: _effect);
        // One white quad covers the area, and the effect computes every pixel.
        _batch.Draw(_white, area, Color.White);
        _batch.End();
    }

    /// <summary>Rebuilds the two VRAM planes when what they show changed: BG1 from the run's
    /// ground (its demolished and written cells included), the boss's tilemap or the picture's
    /// bottom row, with the routines' written and cleared cells over it; BG2 from its map as
    /// fetched.</summary>
    private void UpdatePlanes(StageFrameView view)
    {
        StageGrid bg1 = _session.Layers[0], bg2 = _session.Layers[1];
        StageGround? ground = view.Bg1Fetched >= 0 && view.Boss3 is null && view.Bg1BottomRow < 0 ? _session.Run?.Ground : null;
        int fetched1 = view.Bg1Fetched >= 0 ? view.Bg1Fetched : (ushort)-view.Bg1TablePosition >> 1;
        int fetched2 = view.Bg2Fetched >= 0 ? view.Bg2Fetched : (ushort)-view.Bg2TablePosition >> 2;
        object key1 = (view.Boss3?.Tilemap, view.Boss3?.TilemapVersion, ground?.Version, fetched1, view.Bg1BottomRow,
            view.MapBlankPastTop, view.Bg1Written, view.Bg1WrittenVersion, view.Bg1Cleared);
        if (!key1.Equals(_bg1Key))
        {
            int width = _bg1Map.Width, first = _session.Stage.Layers[0].FirstRowRead;
            for (int row = 0; row < PlaneRows; row++)
                for (int column = 0; column < width; column++)
                {
                    int entry = view.Boss3?.Tilemap is { } boss ? boss[(row * 64 + column) & 0xFFF]
                        : ground is not null ? ground.EntryAt(column, row)
                        : view.Bg1BottomRow >= 0 ? BottomEntry(bg1, view.Bg1BottomRow, column, row)
                        : PlaneEntry(bg1, first, fetched1, column, row, view.MapBlankPastTop);
                    _bg1Texels[row * width + column] = Entry(entry);
                }
            // Cleared cells first, so a cell written again shows the write.
            foreach (var cells in new[] { view.Bg1Cleared, view.Bg1Written })
                foreach (((int c, int r), ushort entry) in cells ?? new Dictionary<(int, int), ushort>())
                    _bg1Texels[(r & (PlaneRows - 1)) * width + (c % width + width) % width] = Entry(entry);
            TextureUpload.Set(_bg1Map, _bg1Texels);
            _bg1Key = key1;
        }
        object key2 = fetched2;
        if (!key2.Equals(_bg2Key))
        {
            int width = _bg2Map.Width, first = _session.Stage.Layers[1].FirstRowRead;
            for (int row = 0; row < PlaneRows; row++)
                for (int column = 0; column < width; column++)
                    _bg2Texels[row * width + column] = Entry(PlaneEntry(bg2, first, fetched2, column, row, false));
            TextureUpload.Set(_bg2Map, _bg2Texels);
            _bg2Key = key2;
        }
    }

    /// <summary>The entry at a plane cell as StageGround streams the map in (it reads BG1 the same
    /// way): the plane holds 16 metatile rows; the fetch count advances one map row per
    /// WidthInMetatiles, and each plane row shows the latest fetched map row that lands on it,
    /// counted down from the first row read. 0 where nothing was fetched or outside the map;
    /// with blankPastTop, rows above the first read stay empty instead of wrapping.</summary>
    private static int PlaneEntry(StageGrid grid, int firstRowRead, int fetched, int column, int row, bool blankPastTop)
    {
        int mapColumn = column >> 2, mapRow = row >> 2;
        int end = (int)Math.Floor((fetched - 1 - mapColumn) / (double)grid.WidthInMetatiles);
        if (end < 0) return 0;
        int mapRowOf = end - Mod(end - (14 - mapRow), 16);
        if (mapRowOf > firstRowRead && blankPastTop) return 0;
        while (mapRowOf > firstRowRead) mapRowOf -= 16;
        if (mapRowOf < 0) return 0;
        int tileRow = 4 * (firstRowRead - mapRowOf) + (row & 3);
        return tileRow >= grid.HeightInTiles ? 0 : GridEntry(grid, column, tileRow);
    }

    /// <summary>The picture's plane: the 64 map tile rows that end at the bottom row, each on the
    /// plane row it wraps to.</summary>
    private static int BottomEntry(StageGrid grid, int bottomRow, int column, int row)
    {
        int tileRow = bottomRow - Mod(bottomRow - row, PlaneRows);
        return tileRow < 0 || tileRow >= grid.HeightInTiles ? 0 : GridEntry(grid, column, tileRow);
    }

    private static int GridEntry(StageGrid grid, int x, int y)
    {
        if (x < 0 || x >= grid.WidthInTiles || y < 0 || y >= grid.HeightInTiles) return 0;
        int number = grid.Cell(x / 4, y / 4).Number;
        return number < 0 || !grid.HasMetatile(number) ? 0 : grid.EntryAt(x, y);
    }

    /// <summary>A VRAM plane is at most 64 tiles wide; a narrower layer gives a narrower plane.</summary>
    private static int PlaneWidth(StageGrid grid) => Math.Clamp(grid.WidthInTiles, 1, 64);

    /// <summary>
    /// Splits a 16-bit map entry into two bytes, low byte in red and high byte in green. For
    /// example, 0x1234 gives R=0x34 and G=0x12. Bits above 16 are dropped.
    /// </summary>
    private static Color Entry(int e) => new(e & 0xFF, (e >> 8) & 0xFF, 0, 255);

    /// <summary>The per-line COLDATA writes as colours: each write's low five bits go to the channels
    /// its bits 5, 6 and 7 choose (red, green, blue); the others keep the previous line's value.
    /// Lines past the table keep the last colour.</summary>
    private static int[] FixedColours(IReadOnlyList<int> writes)
    {
        var colours = new int[Lines];
        int red = 0, green = 0, blue = 0;
        for (int line = 0; line < Lines; line++)
        {
            int value = line < writes.Count ? writes[line] : 0, intensity = value & 0x1F;
            if ((value & 0x20) != 0) red = intensity;
            if ((value & 0x40) != 0) green = intensity;
            if ((value & 0x80) != 0) blue = intensity;
            colours[line] = red | green << 5 | blue << 10;
        }
        return colours;
    }

    /// <summary>A CHR sheet's colour numbers (in R) in a 128x512 texture; what does not fit is cut
    /// off, and a smaller sheet leaves the rest transparent.</summary>
    private static Color[] ChrTexels(PngImage chr)
    {
        var texels = new Color[ChrWidth * ChrHeight];
        for (int i = 0; i < chr.Indices.Length && i < texels.Length; i++)
            texels[i] = new Color((int)chr.Indices[i], 0, 0, 255);
        return texels;
    }

    /// <summary>Tile uploads: the CHR is the base plus each applied load, replayed from the first
    /// when the list is new or shorter. "bg" loads go to BG2's sheet (and BG1's when they share
    /// one); a "bg2map" load hides BG2 until the list is next reset.</summary>
    private void ApplyTileLoads(IReadOnlyList<int>? loads)
    {
        loads ??= [];
        if (!ReferenceEquals(loads, _loadsShown) || loads.Count < _loadsApplied)
        {
            if (_loadsApplied > 0)
            {
                Array.Copy(_bg1ChrBase, _bg1ChrTexels, _bg1ChrBase.Length);
                Array.Copy(_bg2ChrBase, _bg2ChrTexels, _bg2ChrBase.Length);
                UploadChr();
            }
            _bg2Shown = true;
            _loadsShown = loads;
            _loadsApplied = 0;
        }
        if (loads.Count == _loadsApplied) return;
        for (; _loadsApplied < loads.Count; _loadsApplied++)
        {
            // Unknown arguments are skipped but still count as applied.
            if (!_loads.TryGetValue(loads[_loadsApplied], out TileLoadInfo? load)) continue;
            if (load.Target == TileLoadInfo.Bg2Map) _bg2Shown = false;
            if (load.Target != TileLoadInfo.Bg) continue;
            if (!_loadSheets.TryGetValue(load.Chr, out PngImage? sheet))
                sheet = _loadSheets[load.Chr] = _session.Pack.ReadPng(_session.Stage.Chr[load.Chr].File);
            for (int t = 0; t < load.TileCount; t++)
            {
                // Tiles are 8x8, 16 per row of a 128-pixel sheet. Index 37 lands at x=40, y=16.
                int index = load.FirstTile + t;
                (int sheetX, int sheetY) = (t % 16 * 8, t / 16 * 8);
                (int x, int y) = (index % 16 * 8, index / 16 * 8);
                if (y + 8 > ChrHeight || (sheetY + 8) * sheet.Width > sheet.Indices.Length) continue;
                for (int row = 0; row < 8; row++)
                    for (int column = 0; column < 8; column++)
                        _bg2ChrTexels[(y + row) * ChrWidth + x + column] = new Color(
                            (int)sheet.Indices[(sheetY + row) * sheet.Width + sheetX + column], 0, 0, 255);
            }
        }
        UploadChr();
    }

    private void UploadChr()
    {
        _bg1Chr.SetData(_bg1ChrTexels);
        _bg2Chr.SetData(_bg2ChrTexels);
    }

    /// <summary>
    /// The result is never negative: Mod(-3, 16) is 13, where -3 % 16 would be -3.
    /// </summary>
    private static int Mod(int value, int modulus) => (value % modulus + modulus) % modulus;

    /// <summary> Frees the GPU resources. </summary>
    public void Dispose()
    {
        foreach (Texture2D texture in new[] { _bg1Map, _bg2Map, _bg1Chr, _bg2Chr, _palette, _white, _lineScroll, _lineExtra, _columns, _reference })
        {
            texture.Dispose();
        }

        // The HUD texture exists only when the session has a HUD layout and the pack has a HUD.
        _hudTex?.Dispose();
        _spriteGpu.Dispose();
        _effect.Dispose();
        _batch.Dispose();
    }
}
