/*
 * Turns a side-view stage session into GPU state for a single shader pass. The constructor reads
 * the stage's character sheets, maps, palette and HUD out of the pack into textures and binds them
 * once as effect parameters. Each Update packs one frame view into per-line Vector4 rows and
 * column offsets, and uploads any maps, tile loads or colours that changed. Drawing is one white
 * quad with the effect over the target rectangle, so the shader produces every pixel from what the
 * last Update uploaded. Frames of the six take their own per-line path plus UpdateSix, which runs
 * after the ordinary Bg2Pos and Glow are set and replaces them.
 */
using Synolor.Assets.Pack;
using Synolor.Assets.Png;
using Synolor.Core.Enemies;
using Synolor.Core.Stage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Synolor.Game;

/// <summary>The <see cref="StageSession"/> a side-view stage has, drawn by the side-view shader —
/// row-scrolled BGs, the stars, the per-column offsets, and Mode 7 for the boss. Everything comes
/// out of the snapshot, the session's data out of the PAK.</summary>
public sealed class SideViewRenderer : IStageRenderer, IDisposable
{
    /// <summary>
    /// Native frame size in pixels; Lines is also the width of each per-line texture and the length
    /// of each row array, one entry per scanline.
    /// </summary>
    public const int Width = 256;
    public const int Lines = 224;
    /// <summary>The sheet the shader reads for the Mode 7 characters, under this name.</summary>
    public const string Mode7Sheet = "boss-mode7";
    /// <summary>
    /// Texel width of the character texture: 16 tiles of 8 pixels per row, which the tile-load
    /// addressing in ApplyTileLoads relies on.
    /// </summary>
    private const int ChrWidth = 128;

    // ── The 4bpp BG plane. ──────────────────────────────────────────────────────────────────
    //
    // Each level's character graphics sit at a base: at 0 for most, further down for the six.
    // The character texture is 128 wide and level-tall; tile loads are written at the base.
    private readonly bool _six;
    /// <summary>
    /// Tile index added to every loaded tile's position: 0 normally, Width (256) for the six, so
    /// loads there start at texel row 256 / 16 * 8 = 128.
    /// </summary>
    private readonly int _loadBase;
    /// <summary>
    /// BG1 and BG2 maps last uploaded for the six, kept by reference so UpdateSix re-uploads only
    /// when the view hands over a different array.
    /// </summary>
    private ushort[] _six1Shown, _six2Shown;

    private readonly GraphicsDevice _device;
    private readonly StageSession _session;
    private readonly SideScrollFile _scroll;
    private readonly Effect _effect;
    private readonly SpriteBatch _batch;
    private readonly Texture2D _bg1Map, _bg2Map;
    private readonly Texture2D _chr, _palette;
    /// <summary>
    /// Readonly, yet raised to 1024 in the constructor for the six, before any texture or array
    /// that takes its size from it is made.
    /// </summary>
    private readonly int ChrHeight = 512;
    /// <summary>
    /// Scratch texels for one 64x64 map upload of the six, reused for both BG maps.
    /// </summary>
    private readonly Color[] _sixTexels = new Color[64 * 64];
    private readonly Texture2D _bg3Map, _bg3Chr, _font;
    private readonly Texture2D _mode7Map, _mode7Chr;
    private readonly Texture2D _white;
    private readonly Texture2D _lineScroll, _lineMode7, _lineExtra, _columns;
    /// <summary>
    /// One Vector4 per scanline, rebuilt in every Update and uploaded whole to the matching line
    /// texture.
    /// </summary>
    private readonly Vector4[] _scrollRows = new Vector4[Lines], _mode7Rows = new Vector4[Lines], _extraRows = new Vector4[Lines];
    private readonly Vector4[] _columnTexels = new Vector4[32];
    /// <summary>
    /// 128x128 texels: the first 0x3800 (112 rows, the same as BandRow) hold the Mode 7 map, and
    /// the band tilemap follows from there.
    /// </summary>
    private readonly Color[] _mode7Texels = new Color[128 * 128];
    /// <summary>
    /// Sheets read for tile loads, cached by name so each sheet is read from the pack only once per
    /// renderer.
    /// </summary>
    private readonly Dictionary<string, PngImage> _loadSheets = new();
    /// <summary>
    /// The Mode 7 map last copied into _mode7Texels, compared by reference.
    /// </summary>
    private byte[] _mode7MapShown;

    private const int BandRow = 112;
    private ushort[] _bandShown;
    private readonly SpriteLayer _sprites;
    private readonly GpuSpriteLayer _spriteGpu;
    private readonly HudLayer _hud;
    private readonly Texture2D _hudTex;
    private float _brightness = 1f;
    private readonly Bg3File _bg3;
    private readonly RenderTarget2D _reference;
    /// <summary>
    /// _loadedColours is the palette as read and is never written; _paletteColours is rebuilt from
    /// it whenever the frame's colour overrides change.
    /// </summary>
    private readonly Color[] _paletteColours, _loadedColours;
    /// <summary>
    /// _chrBase is the sheet as loaded; _chrTexels is the working copy that tile loads write into,
    /// reset from _chrBase when the loads restart.
    /// </summary>
    private readonly Color[] _chrBase, _chrTexels;
    /// <summary>
    /// The stage's tile loads keyed by Argument; ToDictionary throws if two loads share an
    /// argument.
    /// </summary>
    private readonly Dictionary<int, TileLoadInfo> _loads;
    /// <summary>
    /// _loadsShown is the load list last seen and _loadsApplied how many of its entries have been
    /// written, so a list that only grows gets just its new entries applied.
    /// </summary>
    private IReadOnlyList<int> _loadsShown;
    private int _loadsApplied;
    /// <summary>
    /// The overrides and glow colour the palette texture was last built from; _glow keeps the last
    /// non-null glow across frames.
    /// </summary>
    private IReadOnlyDictionary<int, ushort> _colours;
    private int? _glow;
    private bool _hudShown;

    public SideViewRenderer(GraphicsDevice device, StageSession session, string shaderPath)
    {
        _device = device;
        _session = session;
        // Throws for a session without side-scroll data, before any GPU resource is created.
        _scroll = session.SideScroll ?? throw new InvalidOperationException($"{session.Name} is not a side-view stage");
        _effect = new(device, File.ReadAllBytes(shaderPath));
        _batch = new(device);

        var pack = session.Pack;
        var stage = session.Stage;
        _six = session.Run.Six != null;
        if (_six) { ChrHeight = 1024; _loadBase = Width; }
        // The six's own stage areas are drawn with its full character page, not the byte-record
        // tile codes the ordinary stages use — the levels run past $FF and the set changes
        // underneath them.
        _bg1Map = _six ? new Texture2D(device, 64, 64) : MapTexture(session.Layers[0]);
        _bg2Map = _six ? new Texture2D(device, 64, 64) : MapTexture(session.Layers[1]);

        var chr = pack.ReadPng(stage.Chr[stage.Layers[0].Chr].File);
        _chrBase = new Color[128 * ChrHeight];
        // The base sheet goes in at texel ChrWidth * 256 (row 256) for the six and at 0 otherwise;
        // bounding on both lengths drops whatever of the sheet would run past the texture.
        int sixBase = _six ? ChrWidth * 256 : 0;
        for (int i = 0; i < chr.Indices.Length && sixBase + i < _chrBase.Length; i++)
            _chrBase[sixBase + i] = new(chr.Indices[i], 0, 0);   // the palette code in R
        _chrTexels = (Color[])_chrBase.Clone();
        _chr = new Texture2D(device, 128, ChrHeight);
        _chr.SetData(_chrTexels);
        // A stage without tile loads gets an empty lookup.
        _loads = (stage.TileLoads ?? []).ToDictionary(l => l.Argument);

        _bg3 = pack.Bg3(session.Name, stage);
        // Without BG3 a 1x1 transparent texture is bound, so the shader parameters are always set;
        // each 16-bit map entry is split into R (low byte) and G (high byte).
        _bg3Map = _bg3 == null ? Texture1([Color.Transparent])
            : Texture(_bg3.Columns, _bg3.Rows, _bg3.Entries.Select(e => new Color(e & 0xFF, e >> 8 & 0xFF, 0)).ToArray());
        _bg3Chr = _bg3 == null ? Texture1([Color.Transparent])
            : IndexTexture(pack.ReadPng(stage.Chr[_bg3.Chr].File));
        // The HUD's glyphs, and the boss's Mode 7 characters where the stage has them.
        var hud = pack.Hud();
        _font = hud != null ? IndexTexture(pack.ReadPng(hud.Chr)) : Texture1([Color.Transparent]);
        _mode7Chr = stage.Chr.TryGetValue(Mode7Sheet, out var mode7Sheet) ? IndexTexture(pack.ReadPng(mode7Sheet.File))
            : Texture1([Color.Transparent]);
        // 128x128: the Mode 7 map, then the band's tilemap after it.
        _mode7Map = new Texture2D(device, 128, 128);

        // The loaded palette stays as read; the frame's colours are written over a copy of it.
        _loadedColours = pack.ReadJson<PaletteFile>(stage.Palette).Raw.Select(StageRenderer.Bgr555).ToArray();
        _paletteColours = (Color[])_loadedColours.Clone();
        _palette = Texture1(_paletteColours);
        _white = Texture1([Color.White]);
        // Vector4 textures with one texel per scanline, or per column for _columns, refilled
        // during Update.
        _lineScroll = new Texture2D(device, Lines, 1, false, SurfaceFormat.Vector4);
        _lineMode7 = new Texture2D(device, Lines, 1, false, SurfaceFormat.Vector4);
        _lineExtra = new Texture2D(device, Lines, 1, false, SurfaceFormat.Vector4);
        _columns = new Texture2D(device, 32, 1, false, SurfaceFormat.Vector4);
        // Target for the native 256x224 frame, which Draw scales in reference mode.
        _reference = new RenderTarget2D(device, Width, Lines);

        _sprites = new(pack, stage, SpriteLayer.LoadoutOf(session.Run.Weapons.Slots));
        // The sprite shader is looked for beside the side-view shader; a path with no directory
        // leaves a relative file name.
        _spriteGpu = new(device, _sprites, Path.Combine(Path.GetDirectoryName(shaderPath) ?? "", "Sprites.mgfxo"));
        // HudTex is bound only when the session has a layout and the pack has a HUD; otherwise
        // _hud and _hudTex stay null and HudShown keeps the HUD off.
        if (session.HudLayout != null && pack.Hud() is { } hudFile)
        {
            _hud = new HudLayer(pack, hudFile, session.HudLayout);
            _hudTex = new Texture2D(device, Width, 32);
            _effect.Parameters["HudTex"].SetValue(_hudTex);
        }

        var parameters = _effect.Parameters;
        parameters["Bg1MapTex"].SetValue(_bg1Map);
        parameters["Bg2MapTex"].SetValue(_bg2Map);
        parameters["ChrTex"].SetValue(_chr);
        parameters["PaletteTex"].SetValue(_palette);
        parameters["Bg3MapTex"].SetValue(_bg3Map);
        parameters["Bg3ChrTex"].SetValue(_bg3Chr);
        parameters["FontTex"].SetValue(_font);
        parameters["Mode7MapTex"].SetValue(_mode7Map);
        parameters["Mode7ChrTex"].SetValue(_mode7Chr);
        parameters["LineScrollTex"].SetValue(_lineScroll);
        parameters["LineMode7Tex"].SetValue(_lineMode7);
        parameters["LineExtraTex"].SetValue(_lineExtra);
        parameters["ColumnTex"].SetValue(_columns);
        // Map sizes are read back from the textures, so the six's 64x64 maps and the ordinary
        // stages' grid sizes go through the same parameters.
        parameters["Bg1MapSize"].SetValue(new Vector2(_bg1Map.Width, _bg1Map.Height));
        parameters["Bg2MapSize"].SetValue(new Vector2(_bg2Map.Width, _bg2Map.Height));
        parameters["ChrSize"].SetValue(new Vector2(128, ChrHeight));
        parameters["Bg3MapSize"].SetValue(new Vector2(_bg3Map.Width, _bg3Map.Height));
        parameters["Bg3FirstRow"].SetValue((float)(_bg3?.FirstRow ?? 0));
        parameters["Bg3FirstTile"].SetValue((float)(_bg3?.FirstTile ?? 0));
        parameters["Bg3ChrSize"].SetValue(new Vector2(_bg3Chr.Width, _bg3Chr.Height));
        parameters["FontSize"].SetValue(new Vector2(_font.Width, _font.Height));
        parameters["Mode7ChrSize"].SetValue(new Vector2(_mode7Chr.Width, _mode7Chr.Height));
        // Tile count of the Mode 7 sheet in 8x8 tiles, e.g. 128x128 gives 16 * 16 = 256; it is
        // zero without such a sheet even though a 1x1 placeholder is bound.
        parameters["Mode7Tiles"].SetValue(mode7Sheet == null ? 0f : (_mode7Chr.Width / 8) * (_mode7Chr.Height / 8));
        parameters["Bg2Shown"].SetValue(1f);
        parameters["Bg1Shown"].SetValue(1f);
        parameters["MapWrap"].SetValue(_six ? 1f : 0f); // ordinary stages clamp out of bound taps
        parameters["BandAdd"].SetValue(Vector3.Zero);
        parameters["BandSprites"].SetValue(0f);
        parameters["ChrBase"].SetValue(0f);
        parameters["MainMask"].SetValue(0f);
        // Example: a MapXOffset of 512 gives 0, the same correction Update applies to each line's
        // H scroll.
        parameters["BandXOffset"].SetValue(512f - _scroll.MapXOffset);
        // List.FindIndex gives -1 when no layer has the gradient layer's name.
        parameters["GradientLayer"].SetValue((float)stage.Layers.FindIndex(l => l.Name == _scroll.GradientLayer));
    }

    /// <summary>Move one frame of the snapshot to the GPU — the column offsets and the per-line
    /// scroll, Mode 7 rows and brightness. The colours are uploaded when the frame's palette
    /// changes.</summary>
    public void Update(StageFrameView view, ViewMotion? motion = null)
    {
        // Any frame without side-view data is rejected rather than drawn.
        SideViewFrame frame = view.Side ?? throw new InvalidOperationException("a side-view picture needs the frame view's Side");
        Mode7View mode7 = frame.Mode7;
        // Without a motion, every drift term comes from ViewMotion.None.
        ViewMotion drift = motion ?? ViewMotion.None;
        for (int line = 0; line < Lines; line++)
        {
            // The six fills its rows here, and the continue below skips the ordinary path.
            if (frame.Six is { } six)
            {
                var stars = six.Stars;
                int star = stars != null && line >= 24 ? stars[(line - 24) % stars.Count] : 0;
                var band = frame.Band is { } b && line >= b.FirstLine && line < b.EndLine ? b : (Bg1Band?)null;
                var rows = six.Bg1Wave;
                // X is the band's scroll, else the single BG1 scroll when there is no wave, else
                // the line's wave entry masked to ten bits; W is 20 with a window picture and 4
                // without.
                _scrollRows[line] = new(
                    band is { } bh ? bh.HScroll
                        : rows == null ? frame.Bg1HScroll
                        : rows[line == 0 ? 0 : 1 + (line - 1) % 32] & 0x3FF,
                    (band is { } bv ? bv.VScroll : frame.Bg1VScroll) + 1 + line,
                    star,
                    six.Window != null ? 20 : 4);
                _scrollRows[line].X += band != null ? drift.Band.X
                    : rows != null ? DriftAt(drift.Wave, line == 0 ? 0 : 1 + (line - 1) % 32) : drift.Bg1.X;
                _scrollRows[line].Y += band != null ? drift.Band.Y : drift.Bg1.Y;
                if (stars != null && line >= 24) _scrollRows[line].Z += DriftAt(drift.Stars, (line - 24) % stars.Count);
                // The window picture holds four values per line, read from 4 * line onward.
                _extraRows[line] = six.Window is { } picture
                    ? new(picture[4 * line], picture[4 * line + 1], picture[4 * line + 2], picture[4 * line + 3])
                    : Vector4.Zero;
                // The laser and the flash take over their rows.
                if (six.Laser is (var first, var count, var firstLane, var lastLane, _))
                    if (line >= first && line < first + count)
                    {
                        _scrollRows[line].W = 20;
                        _extraRows[line] = new(firstLane, lastLane, 1, 0);
                    }
                // A flash row is taken only where its low byte is no greater than its high byte,
                // e.g. 0x1005 gives the pair (5, 16), while 0x0510 is skipped.
                if (six.Flash is { } flash && flash.Item1[line] is var c && (c & 255) <= c >> 8)
                {
                    _scrollRows[line].W = 20;
                    _extraRows[line] = new(c & 255, c >> 8, 1, 0);
                }
                continue;
            }
            // The band's own scroll holds on its lines; it may offset per 8px column.
            var vband = frame.Band is { } inBand && line >= inBand.FirstLine && line < inBand.EndLine ? inBand : (Bg1Band?)null;
            bool offsetPerTile = vband is { OffsetPerTile: true };
            int hscroll = vband is { } bn ? bn.HScroll : frame.Bg1HScroll;
            int vscroll = vband is { } b2 ? b2.VScroll : frame.Bg1VScroll;
            var frameStars = frame.Stars;
            int frameStar = frameStars != null && line >= _scroll.StarsFirstLine ? frameStars[(line - _scroll.StarsFirstLine) % _scroll.StarLines] : 0;
            bool mode7Here = mode7 != null && mode7.OnLine(line);
            bool arena = frame.ArenaScreen && line >= 24;
            // Bit flags for the shader: 1 per-tile band, 2 Mode 7 on this line, 4 BG3 where there
            // is neither a per-tile band nor the arena, 8 arena. Example: a per-tile band line on
            // a stage with BG3 gives 1, because the band suppresses the 4.
            int use = (offsetPerTile ? 1 : 0) | (mode7Here ? 2 : 0) | (_bg3 != null && !offsetPerTile && !arena ? 4 : 0)
                | (arena ? 8 : 0);
            // X adds the map's X offset and subtracts 0x200, so with an offset of 0x200 the scroll
            // passes through unchanged; Y adds 1 plus the line, so each row samples its own map
            // row.
            _scrollRows[line] = new(hscroll + _scroll.MapXOffset - 0x200, vscroll + 1 + line, frameStar, use);
            _scrollRows[line].X += vband != null ? drift.Band.X : drift.Bg1.X;
            _scrollRows[line].Y += vband != null ? drift.Band.Y : drift.Bg1.Y;
            if (frame.Stars != null && line >= _scroll.StarsFirstLine) _scrollRows[line].Z += DriftAt(drift.Stars, (line - _scroll.StarsFirstLine) % _scroll.StarLines);
            if (mode7Here)
            {
                var m = mode7.Matrix;
                // Each line's start point is the matrix times its offset from the centre in 8.8
                // fixed point. The integer part plus the centre goes to X and Z, and the fraction
                // goes to Y and W. Example: A=256, B=0, dx=10 gives sx=2560, so X = 10 + CentreX
                // and Y = 0.
                int dx = mode7.ScrollX - mode7.CentreX, dy = line + 1 + mode7.ScrollY - mode7.CentreY;
                int sx = m.A * dx + m.B * dy, sy = m.C * dx + m.D * dy;
                _mode7Rows[line] = new((sx >> 8) + mode7.CentreX, sx & 0xFF, (sy >> 8) + mode7.CentreY, sy & 0xFF);
                var mode7Drift = drift.Mode7;
                // Sway and distance from the motion are added to the fractional terms, and only
                // when the Mode 7 drift is non-zero.
                if (!mode7Drift.IsZero)
                {
                    var (sway, distance) = ViewMotion.Mode7Shift(mode7, drift.Mode7, line);
                    _mode7Rows[line].Y += (float)sway;
                    _mode7Rows[line].W += (float)distance;
                }
            }
            // The scroll file's gradient colour for this line, or 0 when the frame has the
            // gradient off.
            int gradient = frame.Gradient ? _scroll.Gradient[line] : 0;
            // In the arena with a Mode 7 window, W gains 16 and the window's four values for the
            // line take the place of the gradient.
            if (mode7?.Window is { Length: > 0 } window && frame.ArenaScreen)
            {
                int i = 4 * line;
                _scrollRows[line].W += 16;
                _extraRows[line] = new(mode7.Window[i], mode7.Window[i + 1], mode7.Window[i + 2], mode7.Window[i + 3]);
            }
            else
            {
                // Otherwise the gradient is split into three 5-bit fields, e.g. 0x7C00 gives (0,
                // 0, 31), and W carries hscroll & 7, the pixel within the tile, plus the drift.
                _extraRows[line] = new(gradient & 31, gradient >> 5 & 31, gradient >> 10 & 31, hscroll & 7);
                _extraRows[line].W += vband != null ? drift.Band.X : drift.Bg1.X;
            }
        }
        // All three line textures are uploaded every frame, whether they changed or not.
        _lineScroll.Set(_scrollRows);
        _lineMode7.Set(_mode7Rows);
        _lineExtra.Set(_extraRows);

        // When a frame has no column offsets, the previous texels stay on the GPU. Example: 0x2005
        // gives a flagged column with offset 5 plus that column's drift.
        if (frame.ColumnOffsets is { } offsets)
        {
            for (int i = 0; i < 32; i++)
                // Bit 13 marks an offset column; the low ten bits are its offset.
                _columnTexels[i] = new((offsets[i] & 0x2000) != 0 ? 1 : 0, (offsets[i] & 0x03FF) + DriftAt(drift.Columns, i), 0, 0);
            _columns.Set(_columnTexels);
        }

        bool changed = false;
        // Map arrays are compared by reference, so a new array with equal contents is copied
        // again; exactly 0x3800 entries are read from it.
        if (mode7 != null && mode7.Map != _mode7MapShown)
        {
            for (int i = 0; i < 0x3800; i++)
                _mode7Texels[i] = new(mode7.Map[i], 0, 0);
            _mode7MapShown = mode7.Map;
            changed = true;
        }
        var bandMap = frame.BandTilemap;
        // Band tilemap entries are 16 bits, with the low byte in R and the high byte in G, written
        // from texel 0x3800 onward.
        if (bandMap != null && !ReferenceEquals(bandMap, _bandShown))
        {
            for (int i = 0; i < bandMap.Length; i++)
                _mode7Texels[0x3800 + i] = new(bandMap[i] & 0xFF, bandMap[i] >> 8, 0);
            _bandShown = bandMap;
            changed = true;
        }
        // A single upload covers both the Mode 7 change and the band change.
        if (changed) _mode7Map.Set(_mode7Texels);
        var parameters = _effect.Parameters;
        // The motion's matrix shift is added to the A and C terms for all of the Mode 7 screen.
        if (mode7 != null)
        {
            parameters["Mode7AC"].SetValue(new Vector2(mode7.Matrix.A + drift.Mode7.A, mode7.Matrix.C + drift.Mode7.C));
            parameters["Dissolved"].SetValue((float)mode7.Dissolved);
        }
        parameters["White"].SetValue((float)(mode7?.White ?? 0));

        // Glow is three 5-bit fields, e.g. 0x03E0 gives (0, 31, 0), and it is 0 without Mode 7.
        var gl = mode7?.Glow ?? 0;
        parameters["Glow"].SetValue(new Vector3(gl & 0x1F, (gl >> 5) & 0x1F, (gl >> 10) & 0x1F));
        // BG2's position in the screen convention, with the map offset and the +1 the screens
        // are drawn with.
        parameters["Bg2Pos"].SetValue(new Vector2((float)frame.Bg2HScroll + _scroll.MapXOffset - 512,
            (float)frame.Bg2VScroll + 1) + drift.Bg2);
        // Tile loads are applied before the sprite update, which receives the same list.
        ApplyTileLoads(view.TileLoads);
        _spriteGpu.Update(view.Sprites, view.ShipFrame, view.EnemyTileFrame, view.TileLoads);
        _spriteGpu.Offsets = drift.Sprites;
        // The palette is rebuilt when the overrides are a different object, or when a new non-null
        // glow colour differs from the last one; a null glow keeps the previous one.
        if (!ReferenceEquals(view.Colours, _colours) || (view.GlowColour != null && view.GlowColour != _glow))
        {
            // Starting again from the loaded copy drops overrides from earlier frames that are no
            // longer listed.
            Array.Copy(_loadedColours, _paletteColours, _loadedColours.Length);
            foreach (var (code, colour) in view.Colours ?? new Dictionary<int, ushort>())
                _paletteColours[code] = StageRenderer.Bgr555(colour);
            // The glow goes into palette entry 142 after the overrides, so it takes precedence
            // over any override of that entry.
            if ((view.GlowColour ?? _glow) is int glow) _paletteColours[142] = StageRenderer.Bgr555(glow);
            _palette.Set(_paletteColours);
            _colours = view.Colours;
            _glow = view.GlowColour ?? _glow;
        }
        // Runs after the Bg2Pos and Glow set above, so the six's own values replace them.
        if (frame.Six is { } six6) UpdateSix(frame, six6, drift.Bg2);
        // A brightness of 15 maps to 1.0 and 0 maps to 0, e.g. 9 gives 0.6.
        _brightness = view.Brightness / 15f;
        parameters["Brightness"].SetValue(_brightness);
        // The HUD is painted with this frame's palette, after the overrides have been applied.
        _hudShown = _hud != null && view.Hud != null;
        if (_hudShown)
        {
            _hud.Paint(view.Hud, _paletteColours);
            _hudTex.Set(_hud.Texels);
        }
        parameters["HudShown"].SetValue(_hudShown ? 1f : 0f);
    }

    /// <summary>The six's own layers for the frame: BG2's position, the colour maths and masks,
    /// and its BG maps when they change.</summary>
    private void UpdateSix(SideViewFrame frame, Stage6View six, Vector2 bg2Motion)
    {
        var parameters = _effect.Parameters;
        // Unlike the ordinary Bg2Pos, no map X offset is applied here.
        parameters["Bg2Pos"].SetValue(new Vector2((float)frame.Bg2HScroll, (float)frame.Bg2VScroll + 1) + bg2Motion);
        parameters["ChrBase"].SetValue((float)six.ChrBase);
        parameters["Subtract"].SetValue(new Vector3(six.Subtract & 31, (six.Subtract >> 5) & 31, (six.Subtract >> 10) & 31));
        // Golds come from the laser's fifth item, else the flash's second, else 0, and are split
        // into 5-bit fields for BandAdd.
        var golds = six.Laser is { } l ? l.Item5 : six.Flash is { } f ? f.Item2 : 0;
        parameters["BandSprites"].SetValue(six.Laser != null || six.Flash != null ? 1f : 0f);
        parameters["BandAdd"].SetValue(new Vector3(golds & 31, (golds >> 5) & 31, (golds >> 10) & 31));
        parameters["Glow"].SetValue(Vector3.Zero);
        parameters["Bg1Shown"].SetValue(1f);
        parameters["Bg2Shown"].SetValue(six.Bg2Map != null ? 1f : 0f);
        parameters["MainMask"].SetValue((float)six.Main);
        parameters["SubMask"].SetValue((float)six.Sub);
        parameters["MathMask"].SetValue((float)six.Maths);
        // BG1 is re-uploaded whenever its reference changes; BG2 only when it is present, and a
        // null BG2 map hides the layer through Bg2Shown.
        if (!ReferenceEquals(six.Bg1Map, _six1Shown)) { Upload(_bg1Map, six.Bg1Map, six.Bg1Rows); _six1Shown = six.Bg1Map; }
        if (six.Bg2Map is { } b2 && !ReferenceEquals(b2, _six2Shown)) { Upload(_bg2Map, six.Bg2Map, six.Bg2Rows); _six2Shown = six.Bg2Map; }
    }

    private void Upload(Texture2D texture, ushort[] map, int rows)
    {
        // 64-wide rows, the map's own rows repeated down the texture.
        for (int i = 0; i < _sixTexels.Length; i++)
        {
            // Texel row r reads map row r % rows, so a 32-row map fills the 64 rows twice and
            // texel row 40 reads map row 8; rows must be non-zero and the map must hold rows * 64
            // entries.
            int entry = map[(i / 64 % rows) * 64 + (i % 64)];
            _sixTexels[i] = new(entry & 0xFF, entry >> 8, 0);
        }
        texture.SetData(_sixTexels);
    }

    /// <summary>The frame to the screen; for the reference, rendered at native size and scaled.</summary>
    public void Draw(Rectangle area, bool reference)
    {
        if (reference)
        {
            // The caller's targets are saved because RenderReference ends by switching to the back
            // buffer, and they are restored before the scaled copy.
            var targets = _device.GetRenderTargets();
            RenderReference();
            _device.SetRenderTargets(targets);
            // PointClamp keeps the upscaled native pixels hard-edged.
            _batch.Begin(samplerState: SamplerState.PointClamp);
            _batch.Draw(_reference, area, Color.White);
            _batch.End();
            return;
        }
        Compose(area);
    }

    /// <summary>The frame at native resolution, 256x224.</summary>
    public RenderTarget2D RenderReference()
    {
        _device.SetRenderTarget(_reference);
        Compose(new(0, 0, Width, Lines));
        _device.SetRenderTarget(null);
        return _reference;
    }

    /// <summary>
    /// Renders one frame at a requested resolution.
    /// </summary>
    public RenderTarget2D RenderNative(int width, int height)
    {
        // A new target is made on every call and not kept, so the caller owns it and must dispose
        // it.
        var target = new RenderTarget2D(_device, width, height);
        // Native captures do not bleed stale pixels into pillarbox/letterbox bars.
        _device.SetRenderTarget(target);
        _device.Clear(Color.Black);
        Compose(new(0, 0, width, height));
        _device.SetRenderTarget(null);
        return target;
    }


    private void Compose(Rectangle area)
    {
        // Sprites are prepared at the target's size before the pass; Immediate sorting applies the
        // effect to this one quad, and the opaque white quad only gives the shader its pixels to
        // fill.
        _effect.Parameters["SpriteTex"].SetValue(_spriteGpu.Prepare(area.Width, area.Height));
        _batch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, effect: _effect);
        _batch.Draw(_white, area, Color.White);
        _batch.End();
    }

    private void ApplyTileLoads(IReadOnlyList<int> loads)
    {
        loads ??= [];
        // A different list, or one shorter than what was applied, restarts the loads. The working
        // sheet is reset from the base only if anything was written, BG2 is shown again, and
        // application begins from the first entry.
        if (!ReferenceEquals(loads, _loadsShown) || loads.Count < _loadsApplied)
        {
            if (_loadsApplied > 0) Array.Copy(_chrBase, _chrTexels, _chrBase.Length);
            ShowBg2Map(null);
            _loadsShown = loads;
            _loadsApplied = 0;
            // An empty list uploads the reset sheet and stops there.
            if (loads.Count == 0) { _chr.SetData(_chrTexels); return; }
        }
        // The same list with no new entries needs no upload.
        if (loads.Count == _loadsApplied) return;
        while (_loadsApplied < loads.Count)
        {
            // Arguments the stage does not define are skipped but still counted, so they are not
            // tried again.
            if (_loads.TryGetValue(loads[_loadsApplied], out var load))
            {
                // A bg2map load hides BG2 until the next restart; a load whose target is neither
                // bg nor bg2map changes nothing.
                if (load.Target == "bg2map") ShowBg2Map(load);
                else if (load.Target == "bg")
                {
                    if (!_loadSheets.TryGetValue(load.Chr, out var png))
                        png = _loadSheets[load.Chr] = _session.Pack.ReadPng(_session.Stage.Chr[load.Chr].File);
                    for (int t = 0; t < load.TileCount; t++)
                    {
                        // Example: with base 0, FirstTile 17 and t 0 give cell 17, whose texels
                        // start at row 8, column 8. Sheet tiles are read in the same 16-per-row
                        // layout, using the sheet's own width as the stride.
                        int cell = _loadBase + load.FirstTile + t;
                        for (int row = 0; row < 8; row++)
                            for (int col = 0; col < 8; col++)
                                // The sheet tile goes where the map's eight-row addressing reads.
                                _chrTexels[(cell / 16 * 8 + row) * 128 + cell % 16 * 8 + col] =
                                    new(png.Indices[(t / 16 * 8 + row) * png.Width + t % 16 * 8 + col], 0, 0);
                    }
                }
            }
            _loadsApplied++;
        }
        // One upload after all the new entries are written.
        _chr.SetData(_chrTexels);
    }
    /// <summary>
    /// Null shows BG2; any load hides it.
    /// </summary>
    private void ShowBg2Map(TileLoadInfo load)
    {
        _effect.Parameters["Bg2Shown"].SetValue(load == null ? 1f : 0f);
    }

    /// <summary>
    /// A map grid becomes a texture with one texel per tile, in the texel layout shared with
    /// StageRenderer.
    /// </summary>
    private Texture2D MapTexture(StageGrid grid) =>
        Texture(grid.WidthInTiles, grid.HeightInTiles, StageRenderer.MapTexels(grid));

    /// <summary>
    /// Palette indices go into R, the same layout as the base character sheet.
    /// </summary>
    private Texture2D IndexTexture(PngImage png) =>
        Texture(png.Width, png.Height, png.Indices.Select(i => new Color((int)i, 0, 0)).ToArray());

    private Texture2D Texture(int width, int height, Color[] texels)
    {
        var texture = new Texture2D(_device, width, height);
        texture.SetData(texels);
        return texture;
    }

    /// <summary>A single-row texture of the given texels.</summary>
    private Texture2D Texture1(Color[] texels) => Texture(texels.Length, 1, texels);

    /// <summary>
    /// _hudTex exists only when a HUD was set up, hence the null check; the sprite layer's GPU side
    /// is released through its own object.
    /// </summary>
    public void Dispose()
    {
        foreach (var texture in new Texture[] { _bg1Map, _bg2Map, _chr, _palette, _bg3Map, _bg3Chr,
                 _font, _mode7Map, _mode7Chr, _white, _lineScroll, _lineMode7, _lineExtra, _columns, _reference })
            texture.Dispose();
        _hudTex?.Dispose();
        _spriteGpu.Dispose();
        _effect.Dispose();
        _batch.Dispose();
    }

    /// <summary>
    /// A null table or an index out of range gives no drift, e.g. a star index past the end of a
    /// short drift table.
    /// </summary>
    internal static float DriftAt(float[] table, int i) => table != null && i >= 0 && i < table.Length ? table[i] : 0f;
}
