using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Synolor.Game;

/// <summary>Draws the menu picture: uploads it, covers the area with
/// the fade colour, renders a reference image.
/// </summary>
public sealed class MenuRenderer : IDisposable
{
    /// <summary>
    /// Later draws and the lazily made white texel all go to this device.
    /// </summary>
    private readonly GraphicsDevice _device;

    private readonly Texture2D _texture;

    private readonly SpriteBatch _batch;

    /// <summary>The single-pixel white fill of the cover.</summary>
    private Texture2D? _white;

    /// <summary>Creates the renderer.</summary>
    /// <param name="device">The device the menu draws on.</param>
    public MenuRenderer(GraphicsDevice device)
    {
        _device = device;
        // The texture is fixed at 256 × 224, so Update must pass exactly 57,344 texels.
        _texture = new(_device, 256, 224);
        _batch = new(_device);
    }

    /// <summary>Replaces the whole picture with the given texels.</summary>
    /// <param name="texels">Two hundred fifty-six columns of two hundred
    /// twenty-four pixels, ARGB.
    /// </param>
    public void Update(Color[] texels) => _texture.SetData(texels);

    /// <summary>Draws the picture over the given area, nearest-neighbour.
    /// </summary>
    /// <param name="area">The area the picture expands into.</param>
    public void Draw(Rectangle area)
    {
        // Point sampling keeps each texel a hard-edged block when the area is larger than 256 ×
        // 224.
        _batch.Begin(
            samplerState: SamplerState.PointClamp);
        _batch.Draw(
            texture: _texture,
            destinationRectangle: area,
            color: Color.White);
        _batch.End();
    }

    /// <summary>Covers the area with a colour at a fraction of its
    /// opacity.
    /// </summary>
    /// <param name="area">The area covered.</param>
    /// <param name="colour">The colour.</param>
    public void Cover(
        Rectangle area,
        Color colour)
    {
        // The white texel is made only on the first cover, which is why Dispose allows it to be
        // null.
        if (_white == null)
        {
            _white = new(_device, 1, 1);
            _white.SetData([Color.White]);
        }
        // Alpha blending lets the colour's alpha decide how much of the picture shows through.
        _batch.Begin(blendState: BlendState.AlphaBlend);
        _batch.Draw(
            texture: _white,
            destinationRectangle: area,
            color: colour);
        _batch.End();
    }

    /// <summary>Renders the picture at its own size onto a black render
    /// target.
    /// </summary>
    /// <returns>The target rendered.</returns>
    public RenderTarget2D RenderReference()
    {
        // The caller owns the returned target and must dispose it.
        RenderTarget2D target = new(_device, 256, 224);
        _device.SetRenderTarget(target);
        _device.Clear(Color.Black);
        Draw(new Rectangle(0, 0, 256, 224));
        // Resetting to null sends later draws back to the back buffer instead of the returned
        // target.
        _device.SetRenderTarget(null);
        return target;
    }

    /// <summary>Disposes the device resources.</summary>
    public void Dispose()
    {
        _texture.Dispose();
        _white?.Dispose();
        _batch.Dispose();
    }
}
