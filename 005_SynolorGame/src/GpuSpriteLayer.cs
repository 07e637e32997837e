using Synolor.Core.Objects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.IO;

namespace Synolor.Game;

/// <summary>The native game's sprite layer: the same SpriteLayer tile pages drawn as quads
/// through an effect that samples the page atlas directly.</summary>
public sealed class GpuSpriteLayer : System.IDisposable {
  private readonly GraphicsDevice _device;
  private readonly SpriteLayer _tiles;
  private readonly Effect _effect;
  private readonly SpriteBatch _batch;
  private readonly Texture2D _page, _dummy;
  private RenderTarget2D _target;
  private IReadOnlyList<OamEntry> _sprites;
  private readonly Color[] _pageTexels = new Color[128 * 256];
  private int _pageVersion = -1;

  public GpuSpriteLayer(GraphicsDevice device, SpriteLayer tiles, string shaderPath) {
    _device = device;
    _tiles = tiles;
    _effect = new Effect(device, File.ReadAllBytes(shaderPath));
    _batch = new SpriteBatch(device);
    _page = new Texture2D(device, 128, 256);
    _dummy = new Texture2D(device, 16, 16);
    _effect.Parameters["PageTex"].SetValue(_page);
  }

  public void Update(IReadOnlyList<OamEntry> sprites, int shipFrame, int enemyFrame = 0,
                     IReadOnlyList<int> tileLoads = null) {
    _tiles.LoadTiles(shipFrame, enemyFrame, tileLoads);
    // _pageVersion starts at -1, so the first Update uploads the page unless TileVersion is itself
    // -1; afterwards the page is re-uploaded only when the tiles change.
    if (_tiles.TileVersion != _pageVersion) {
      _tiles.CopyPage(_pageTexels);
      TextureUpload.Set(_page, _pageTexels);
      _pageVersion = _tiles.TileVersion;
    }
    _sprites = sprites;
  }

  /// <summary>Per-entry position deltas (entry-sized; missing or null entries get none).
  /// Affects Render.</summary>
  public IReadOnlyList<Vector2> Offsets { get; set; }

  /// <summary>Renders the current sprites into a scratch target of the given size and returns it
  /// (the game backbuffer may be too small for high-resolution display scales). The caller's render
  /// target is restored and its backbuffer cleared, so the composite draws over black as before.</summary>
  public Texture2D Prepare(int width, int height) {
    RenderTargetBinding[] saved = _device.GetRenderTargets();
    Texture2D result = Render(width, height, Offsets);
    // Render leaves its own target bound, so the caller's targets are put back before the clear.
    _device.SetRenderTargets(saved);
    _device.Clear(Color.Black);
    return result;
  }

  /// <summary>Renders the current sprites into a width×height render target (nearest-filtered).</summary>
  public Texture2D Render(int width, int height, IReadOnlyList<Vector2> offsets = null) {
    // The scratch target is reused and only rebuilt when the requested size changes.
    if (_target == null || _target.Width != width || _target.Height != height) {
      _target?.Dispose();
      _target = new RenderTarget2D(_device, width, height);
    }
    _device.SetRenderTarget(_target);
    _device.Clear(Color.Transparent);

    IReadOnlyList<OamEntry> list = _sprites;
    // With no sprites the target is still returned, cleared to transparent.
    if (list == null || list.Count <= 0) return _target;

    _effect.Parameters["PageTex"].SetValue(_page);
    // 256×224 canvas in pixel-unit space, scaled to fill the target.
    Matrix canvas = Matrix.CreateScale(width / 256f, height / 224f, 1f);
    _batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp,
                 DepthStencilState.None, RasterizerState.CullNone, _effect, canvas);
    // Walking backwards draws entry 0 last, so lower-numbered entries land on top under opaque
    // blending.
    for (int n = list.Count - 1; n >= 0; n--) {
      OamEntry e = list[n];
      int size = e.Large ? 16 : 8;
      int tile = e.Tile;
      // The effect reads the tile from the colour: tile 291 gives R 3 and G 18; palette 2,
      // priority 1, large gives B 42. The B fields stay apart only while palette is below 8 and
      // priority below 4.
      var data = new Color(tile & 15, tile >> 4 & 31, e.Palette + 8 * e.Priority + (e.Large ? 32 : 0), 255);
      SpriteEffects flip = (e.FlipX ? SpriteEffects.FlipHorizontally : 0)
                         | (e.FlipY ? SpriteEffects.FlipVertically : 0);
      // Offsets shorter than the list leave the remaining entries unshifted.
      Vector2 shift = offsets != null && n < offsets.Count ? offsets[n] : Vector2.Zero;
      // X of 256 or more wraps to the left edge: 500 draws at -12.
      float x = (e.X >= 256 ? e.X - 512 : e.X) + shift.X;
      float y = (e.Y & 0xff) + shift.Y;
      var part = new Rectangle(0, 0, size, size);
      _batch.Draw(_dummy, new Vector2(x, y), part, data, 0f, Vector2.Zero, 1f, flip, 0f);
      if ((e.Y & 0xff) + size > 256)                 // vertical wrap: re-draw one page up
        _batch.Draw(_dummy, new Vector2(x, y - 256), part, data, 0f, Vector2.Zero, 1f, flip, 0f);
    }
    _batch.End();
    return _target;
  }

  public void Dispose() {
    _target?.Dispose();
    _page.Dispose();
    _dummy.Dispose();
    _batch.Dispose();
    _effect.Dispose();
  }
}
