/*
 * Builds the GPU textures for a flooded side-view stage once, then on each Update rewrites the
 * per-line scroll table and re-uploads the BG1 map, BG3 surface, CHR tiles, palette and HUD only
 * when the frame view hands over different data. Every texture stores palette or tile indices in
 * colour channels rather than final colours. The whole picture comes from one effect pass over a
 * single quad. Update must run before Draw so the effect parameters hold the current frame. The
 * _loadsShown/_loadsApplied pair lets tile loads appended to the same list be applied
 * incrementally instead of replayed.
 */
using Synolor.Assets.Pack;
using Synolor.Assets.Png;
using Synolor.Core.Player;
using Synolor.Core.Stage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Synolor.Game;

/// <summary>
/// Renders a water-flooded side-view stage: per-line horizontal scroll and priority, vertical scroll,
/// palette changes, tile loads and the animated BG3 water surface.
/// </summary>
public sealed class FloodedViewRenderer : IStageRenderer
{
    /// <summary> The visible picture's width and height in pixels. </summary>
    public const int Width = 256, Lines = 224;

    /// <summary>
    /// ChrHeight also serves as the wrap range for the BG1 and BG3 scroll values in Update, and
    /// Bg2Repeat (128) is the wrap range for BG2's horizontal scroll.
    /// </summary>
    private const int ChrWidth = 128, ChrHeight = 512, Bg3Rows = 64, Bg2Repeat = 1 << 7;
    /// <summary>
    /// MapWidth is the fixed row stride of the BG3 map texture, RippleTable is the wrap length for
    /// ripple lookups, and MeterGlow is the palette slot that GlowColour overwrites.
    /// </summary>
    private const int MapWidth = 32, RippleTable = 32, HudLines = 32, MeterGlow = 142;

    private readonly GraphicsDevice _device;
    private readonly StageSession _session;
    private readonly SideScrollFile _scroll;
    private readonly Effect _effect;
    private readonly SpriteBatch _batch;
    private readonly Texture2D _bg1Map, _bg2Map, _chr, _palette;
    private readonly Texture2D _bg3Map, _bg3Chr;
    private readonly Texture2D _white, _lineScroll;
    private readonly Bg3File _bg3;
    private readonly SpriteLayer _sprites;
    private readonly GpuSpriteLayer _spriteGpu;
    private readonly Dictionary<string, PngImage> _loadSheets = [];
    /// <summary>
    /// One entry per screen line: X and Y are BG1's horizontal and vertical scroll, Z is BG2's
    /// horizontal scroll and W holds the priority bits; the array is uploaded to _lineScroll.
    /// </summary>
    private readonly Vector4[] _rows = new Vector4[Lines];
    /// <summary>
    /// Sized 64x64 to match _bg1Map, one texel per tilemap entry.
    /// </summary>
    private readonly Color[] _bg1Texels = new Color[Bg3Rows * Bg3Rows];
    private readonly Color[] _bg3Texels = new Color[MapWidth * Bg3Rows];
    /// <summary>
    /// _loadedColours keeps the palette as read from the file, and _paletteColours is the working
    /// copy that is reset from it whenever overrides change.
    /// </summary>
    private readonly Color[] _paletteColours;
    private readonly Color[] _loadedColours;
    /// <summary>
    /// _chrBase holds the CHR with no tile loads, and _chrTexels holds the base plus every load
    /// applied so far.
    /// </summary>
    private readonly Color[] _chrBase;
    private readonly Color[] _chrTexels;
    /// <summary>
    /// Keyed by each load's Argument; ToDictionary throws if two loads share one.
    /// </summary>
    private readonly Dictionary<int, TileLoadInfo> _loads;
    /// <summary>
    /// _loadsShown is the list the CHR was last built from, and _loadsApplied counts how many of
    /// its entries are baked into _chrTexels.
    /// </summary>
    private IReadOnlyList<int> _loadsShown;
    private int _loadsApplied;
    private IReadOnlyDictionary<int, ushort> _colours;
    /// <summary>
    /// Once a glow colour is set it persists across frames whose view has no GlowColour.
    /// </summary>
    private int? _glow;
    /// <summary>
    /// Compared by reference, so the BG1 map is only re-uploaded when a different array instance
    /// arrives.
    /// </summary>
    private ushort[] _bg1Shown;
    /// <summary>
    /// Starts at -1 so the first Update uploads the surface frame whenever the BG3 data has an
    /// animation.
    /// </summary>
    private int _surfaceShown = -1;
    private readonly HudLayer _hud;
    private readonly Texture2D _hudTex;
    private readonly RenderTarget2D _reference;

    /// <summary> A renderer for <paramref name="session"/>, which must be a side-view stage. </summary>
    public FloodedViewRenderer(GraphicsDevice device, StageSession session, string shaderPath)
    {
        _device = device;
        _session = session;
        _scroll = session.SideScroll ?? throw new InvalidOperationException(session.Name + " is not a side-view stage");
        _effect = new Effect(device, File.ReadAllBytes(shaderPath));
        _batch = new SpriteBatch(device);
        Pack pack = session.Pack;
        StageFile stage = session.Stage;
        _bg3 = pack.Bg3(session.Name, stage) ?? throw new InvalidDataException(session.Name + " has no bg3.json");
        _bg1Map = new Texture2D(device, Bg3Rows, Bg3Rows);
        StageGrid bg2 = session.Layers[1];
        _bg2Map = new Texture2D(device, bg2.WidthInTiles, bg2.HeightInTiles);
        // BG2's map is uploaded once here and never changes afterwards.
        _bg2Map.SetData(StageRenderer.MapTexels(bg2));

        PngImage chr = pack.ReadPng(stage.Chr[stage.Layers[0].Chr].File);
        _chrBase = new Color[ChrWidth * ChrHeight];
        // The copy is bounded by both lengths, so a smaller PNG leaves the remaining texels all
        // zero.
        for (int i = 0; i < chr.Indices.Length && i < _chrBase.Length; i++)
        {
            _chrBase[i] = new Color((int)chr.Indices[i], 0, 0, 255);
        }

        // A copy, so _chrBase stays untouched and can restore the CHR before loads are replayed.
        _chrTexels = (Color[])_chrBase.Clone();
        _chr = new Texture2D(device, ChrWidth, ChrHeight);
        _chr.SetData(_chrTexels);
        _loads = (stage.TileLoads ?? []).ToDictionary(l => l.Argument);
        for (int row = 0; row < _bg3.Rows; row++)
        {
            for (int column = 0; column < _bg3.Columns; column++)
            {
                // BG3 rows are placed from FirstRow downward with a fixed 32-entry stride,
                // whatever the entry count per row.
                _bg3Texels[(row + _bg3.FirstRow) * MapWidth + column] =
                    Entry(_bg3.Entries[row * _bg3.Columns + column]);
            }
        }

        _bg3Map = new Texture2D(device, MapWidth, Bg3Rows);
        PngImage surface = pack.ReadPng(stage.Chr[_bg3.Chr].File);
        _bg3Chr = new Texture2D(device, surface.Width, surface.Height);
        _bg3Chr.SetData(surface.Indices.Select(i => new Color((int)i, 0, 0, 255)).ToArray());
        _loadedColours = pack.ReadJson<PaletteFile>(stage.Palette).Raw.Select(StageRenderer.Bgr555).ToArray();

        _paletteColours = (Color[])_loadedColours.Clone();
        _palette = new Texture2D(device, _paletteColours.Length, 1);
        _palette.SetData(_paletteColours);
        _white = new Texture2D(device, 1, 1);
        _white.SetData([Color.White]);
        // One Vector4 texel per screen line, 224 by 1, holding _rows.
        _lineScroll = new Texture2D(device, Lines, 1, false, SurfaceFormat.Vector4);
        _reference = new RenderTarget2D(device, Width, Lines);
        _sprites = new SpriteLayer(pack, stage, SpriteLayer.LoadoutOf(session.Run.Weapons.Slots));
        // The sprite shader is looked up beside the main shader; with no directory the name is
        // used as a relative path.
        _spriteGpu = new GpuSpriteLayer(device, _sprites, Path.Combine(Path.GetDirectoryName(shaderPath) ?? "", "Sprites.mgfxo"));
        // The HUD exists only when both the session layout and the pack's HUD data are present;
        // otherwise _hud and _hudTex stay null.
        if (session.HudLayout is not null && pack.Hud() is { } hud)
        {
            _hud = new HudLayer(pack, hud, session.HudLayout);
            _hudTex = new Texture2D(device, Width, HudLines);
            _effect.Parameters["HudTex"].SetValue(_hudTex);
        }

        EffectParameterCollection e = _effect.Parameters;
        e["Bg1MapTex"].SetValue(_bg1Map);
        e["Bg2MapTex"].SetValue(_bg2Map);
        e["ChrTex"].SetValue(_chr);
        e["PaletteTex"].SetValue(_palette);
        e["Bg3MapTex"].SetValue(_bg3Map);
        e["Bg3ChrTex"].SetValue(_bg3Chr);
        e["LineScrollTex"].SetValue(_lineScroll);
        e["Bg2MapSize"].SetValue(new Vector2(_bg2Map.Width, _bg2Map.Height));
        e["Bg2Repeat"].SetValue((float)Bg2Repeat);
        e["ChrSize"].SetValue(new Vector2(ChrWidth, ChrHeight));
        e["Bg3ChrSize"].SetValue(new Vector2(_bg3Chr.Width, _bg3Chr.Height));
        e["Bg3FirstTile"].SetValue((float)_bg3.FirstTile);
    }

    /// <summary>
    /// Splits an entry into its low byte (red) and next byte (green), e.g. 0x1234 gives red 0x34
    /// and green 0x12; higher bits are dropped.
    /// </summary>
    private static Color Entry(int e) => new(e & 0xFF, (e >> 8) & 0xFF, 0, 255);

    /// <summary> Sets this frame's state from a view of the stage. </summary>
    public void Update(StageFrameView view, ViewMotion? motion = null)
    {
        // Keeps the result in [0, modulus) for negative inputs too, e.g. Mod(-3, 512) is 509.
        int Mod(int value, int modulus) => ((value % modulus) + modulus) % modulus;
        ViewMotion drift = motion ?? ViewMotion.None;
        SideViewFrame side = view.Side ?? throw new InvalidOperationException("a side-view picture needs the frame view's Side");
        for (int line = 0; line < Lines; line++)
        {
            WaterPicture water = side.Water ?? throw new InvalidOperationException("stage 4's picture needs the frame view's Water");
            // With a BG1 wave, even lines take Item1 and odd lines Item2; otherwise every line
            // uses the same Bg1HScroll.
            int scroll = water.Bg1Wave is { } w ? (line & 1) != 0 ? w.Item2 : w.Item1 : side.Bg1HScroll;
            int bg2 = water.Ripple is { } r && line >= water.WaterLine ? r[Mod(line - water.WaterLine, RippleTable)] : side.Bg2HScroll;
            // bit 0: the row's BG1 shows; bit 1: the row is at or below line 24.
            float priority = line >= water.Bg1FirstLine && line < water.Bg1EndLine ? 1 : 0;
            priority += line >= 24 ? 2 : 0;
            // Y adds 1 plus the line so each line samples the next row down, and Z subtracts 512
            // before wrapping to 128, e.g. bg2 10 with offset 0 gives Mod(-502, 128) = 10.
            _rows[line] = new Vector4(Mod(scroll, ChrHeight), Mod(side.Bg1VScroll + 1 + line, ChrHeight),
                Mod(bg2 + _scroll.MapXOffset - ChrHeight, Bg2Repeat), priority);
            // Decides whether BG2 drift comes from Bg2.X or from the ripple offsets.
            bool beneath = water.Ripple is not null && line >= water.WaterLine;
            ref float x = ref _rows[line].X;
            // Motion offsets are added after the wrap, so stored values can leave those ranges. A
            // wave offset applies only when drift.Wave has exactly two entries.
            x += water.Bg1Wave is null ? drift.Bg1.X : drift.Wave is { Length: 2 } w2 ? w2[line & 1] : 0;
            _rows[line].Y += drift.Bg1.Y;
            ref float z = ref _rows[line].Z;
            // Below the water line, ripple drift applies only when drift.Ripple has exactly 32
            // entries.
            z += !beneath ? drift.Bg2.X : drift.Ripple is { Length: RippleTable } w3
                ? w3[Mod(line - water.WaterLine, RippleTable)] : 0;
        }

        TextureUpload.Set(_lineScroll, _rows);
        if (side.Water.Bg1Tilemap is { } map && !ReferenceEquals(map, _bg1Shown))
        {
            for (int i = 0; i < map.Length; i++)
            {
                _bg1Texels[i] = Entry(map[i]);
            }

            _bg1Map.SetData(_bg1Texels);
            _bg1Shown = map;
        }

        // Uploads only when the frame index changes; when the stage has no animation,
        // _surfaceShown is left unchanged.
        if (side.Water.SurfaceFrame != _surfaceShown && _bg3.Animation is { } bg3Animation)
        {
            for (int i = 0; i < bg3Animation.Rows * _bg3.Columns; i++)
            {
                // Each frame row goes in from FirstRow with a fixed stride of 32 entries.
                _bg3Texels[(bg3Animation.FirstRow + i / _bg3.Columns) * MapWidth + i % _bg3.Columns] =
                    Entry(bg3Animation.Frames[side.Water.SurfaceFrame][i]);
            }

            _surfaceShown = side.Water.SurfaceFrame;
            _bg3Map.SetData(_bg3Texels);
        }

        EffectParameterCollection parameters = _effect.Parameters;
        // The +1 matches the per-line +1 in BG1's vertical scroll, and drift is added after the
        // wrap.
        parameters["Bg2V"].SetValue(Mod(side.Bg2VScroll + 1, ChrHeight) + drift.Bg2.Y);
        parameters["Bg3V"].SetValue(Mod(side.Water.Bg1V + 1, ChrHeight) + drift.Bg3Y);

        // Tile uploads: the CHR texture is the base plus each applied load, replayed from the first
        // when the loads list is new.
        ApplyTileLoads(view.TileLoads);
        // Sprites receive the same tile-load list, so their tiles follow the same loads.
        _spriteGpu.Update(view.Sprites, view.ShipFrame, view.EnemyTileFrame, view.TileLoads);
        _spriteGpu.Offsets = drift.Sprites;
        // The palette is rebuilt when the Colours instance changes or a non-null glow differs from
        // the last one; a null glow never triggers a rebuild.
        if (!ReferenceEquals(view.Colours, _colours) || (view.GlowColour is not null && view.GlowColour != _glow))
        {
            // Starting from the loaded palette makes overrides dropped from the new map revert to
            // their file colours.
            Array.Copy(_loadedColours, _paletteColours, _loadedColours.Length);
            if (view.Colours is not null)
            {
                foreach ((int i, ushort c) in view.Colours)
                {
                    _paletteColours[i] = StageRenderer.Bgr555(c);
                }
            }
            if ((view.GlowColour ?? _glow) is { } glow)
            {
                _paletteColours[MeterGlow] = StageRenderer.Bgr555(glow);
            }
            TextureUpload.Set(_palette, _paletteColours);
            _colours = view.Colours;
            _glow = view.GlowColour ?? _glow;
        }

        // Brightness runs 0 to 15, so 15 gives full 1.0 and 0 gives black.
        parameters["Brightness"].SetValue(view.Brightness / 15f);
        bool hud = _hud is not null && view.Hud is not null;
        if (hud)
        {
            // Painted after the palette rebuild so the HUD uses this frame's colours.
            _hud!.Paint(view.Hud!, _paletteColours);
            TextureUpload.Set(_hudTex, _hud.Texels);
        }

        parameters["HudShown"].SetValue(hud ? 1f : 0f);
    }

    /// <summary> Draws the picture into <paramref name="area"/> of the current back buffer. </summary>
    public void Draw(Rectangle area, bool reference)
    {
        if (reference)
        {
            // RenderReference switches back to the back buffer, so the caller's targets are saved
            // and restored around it before scaling the native picture into area with point
            // sampling.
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
        // A new target is created on every call, and Dispose does not free it.
        RenderTarget2D target = new(_device, width, height);
        _device.SetRenderTarget(target);
        _device.Clear(Color.Black);
        Compose(new Rectangle(0, 0, width, height));
        _device.SetRenderTarget(null);
        return target;
    }

    private void Compose(Rectangle area)
    {
        // The sprite texture is prepared at the area's size before the effect is bound.
        _effect.Parameters["SpriteTex"].SetValue(_spriteGpu.Prepare(area.Width, area.Height));
        // Immediate mode applies the effect to the single quad, and Opaque writes its output
        // without blending.
        _batch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, effect: _effect);
        _batch.Draw(_white, area, Color.White);
        _batch.End();
    }

    private void ApplyTileLoads(IReadOnlyList<int> loads)
    {
        loads ??= [];
        // A different list instance or a shorter list forces a replay from the base; otherwise
        // only entries past _loadsApplied are applied.
        if (!ReferenceEquals(loads, _loadsShown) || loads.Count < _loadsApplied)
        {
            // Restores the base only when earlier loads have changed _chrTexels.
            if (_loadsApplied > 0)
            {
                Array.Copy(_chrBase, _chrTexels, _chrBase.Length);
            }

            _loadsShown = loads;
            _loadsApplied = 0;
            // With nothing to apply, the restored base is uploaded here, since the loop below
            // would not run.
            if (loads.Count == 0)
            {
                _chr.SetData(_chrTexels);
                return;
            }
        }

        if (loads.Count == _loadsApplied)
        {
            return;
        }

        for (; _loadsApplied < loads.Count; _loadsApplied++)
        {
            // Unknown arguments and loads that don't target "bg" are skipped but still counted as
            // applied.
            if (!_loads.TryGetValue(loads[_loadsApplied], out TileLoadInfo load) || load.Target != "bg")
            {
                continue;
            }

            // Load sheets are read once per Chr index and cached.
            if (!_loadSheets.TryGetValue(load.Chr, out PngImage? sheet))
            {
                sheet = _loadSheets[load.Chr] = _session.Pack.ReadPng(_session.Stage.Chr[load.Chr].File);
            }

            for (int t = 0; t < load.TileCount; t++)
            {
                // Tiles are 8x8 in a 16-tile-wide grid: sheet tile t comes from the sheet, and CHR
                // tile index lands at column index%16 and row index/16, e.g. index 35 goes to x
                // 24, y 16.
                int index = load.FirstTile + t;
                (int sheetX, int sheetY) = ((t % 16) * 8, t / 16 * 8);
                (int x, int y) = ((index % 16) * 8, index / 16 * 8);
                for (int row = 0; row < 8; row++)
                {
                    for (int column = 0; column < 8; column++)
                    {
                        _chrTexels[(y + row) * ChrWidth + x + column] = new Color(
                            (int)sheet.Indices[(sheetY + row) * sheet.Width + sheetX + column], 0, 0, 255);
                    }
                }
            }
        }

        _chr.SetData(_chrTexels);
    }

    /// <summary> Frees the GPU resources. </summary>
    public void Dispose()
    {
        // _hudTex is disposed separately because it can be null.
        foreach (Texture2D texture in new[] { _bg1Map, _bg2Map, _chr, _palette, _bg3Map, _bg3Chr, _white, _lineScroll, _reference })
        {
            texture.Dispose();
        }

        _hudTex?.Dispose();
        _spriteGpu.Dispose();
        _effect.Dispose();
        _batch.Dispose();
    }
}
