using Synolor.Core.Stage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Synolor.Game;

/// <summary>Draws a stage frame, to the screen or into render targets.</summary>
public interface IStageRenderer : IDisposable
{
    /// <summary>
    /// motion defaults to null, so callers may pass the frame view alone.
    /// </summary>
    void Update(StageFrameView view, ViewMotion? motion = null);
    void Draw(Rectangle area, bool reference);
    RenderTarget2D RenderReference();
    RenderTarget2D RenderNative(int width, int height);
}
