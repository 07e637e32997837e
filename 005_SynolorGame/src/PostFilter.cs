using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Diagnostics;
using System.IO;

namespace Synolor.Game;

/// <summary>
/// Post-processing of the frame. The frame is drawn at Factor times its
/// size into a target. It is then drawn to the screen through the filter
/// effect, or through the Crt2 effect with halation. The heavy CRT filter
/// also adds phosphor persistence.
/// </summary>
public sealed class PostFilter : IDisposable
{
    /// <summary>
    /// The frame renders at four times its size, so a 256x224 frame fills a 1024x896 target.
    /// </summary>
    public const int Factor = 4;
    private readonly GraphicsDevice _device;
    private readonly Effect _effect;
    private readonly Effect _crt2;
    private readonly SpriteBatch _batch;
    private readonly RenderTarget2D _target;
    private RenderTarget2D? _glowA, _glowB;

    // Retention of the held picture per 1/60 s, applied over the elapsed
    // clock time.
    public const float DecayPerSixtieth = 0.45f;
    public const float LightGlow = 0.18f;
    public const float HeavyGlow = 0.50f;
    private float _flickerPhase;                          // alternates between 0 and 1
    private RenderTarget2D? _histA, _histB;
    private bool _persisting;
    private readonly Stopwatch _clock = new();

    public PostFilter(GraphicsDevice device, string shaderPath, int width, int height)
    {
        _device = device;
        _effect = new Effect(device, System.IO.File.ReadAllBytes(shaderPath));
        // Crt2.mgfxo must sit in the same folder as the main shader file.
        _crt2 = new Effect(device,
            System.IO.File.ReadAllBytes(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(shaderPath) ?? "", "Crt2.mgfxo")));
        _batch = new SpriteBatch(device);
        _target = new RenderTarget2D(device, width * Factor, height * Factor);
    }

    public Rectangle TargetArea => new(0, 0, _target.Width, _target.Height);

    public void Begin()
    {
        _device.SetRenderTarget(_target);
        _device.Clear(Color.Black);
    }

    public void End(DisplayFilter filter, Rectangle area, int width, int height)
    {
        _device.SetRenderTarget(null);
        _device.Clear(Color.Black);
        if (filter == DisplayFilter.CrtLight || filter == DisplayFilter.CrtHeavy)
        {
            var heavy = filter == DisplayFilter.CrtHeavy;
            // Halation of what is actually on screen (the persisted picture
            // when heavy), drawn with the Crt2 technique.
            var image = heavy ? Persist() : _target;
            // This is set only after Persist has read it. The first heavy frame after any other
            // filter starts with zero decay, so stale history is not blended in.
            _persisting = heavy;
            var halation = Halation(image);
            // Halation left its last glow target bound, so return to the back buffer and clear it
            // before the final draw.
            _device.SetRenderTarget(null);
            _device.Clear(Color.Black);
            _crt2.CurrentTechnique = _crt2.Techniques["Crt2"];
            _crt2.Parameters["HalTex"].SetValue(halation);
            // HalTex is read through slot 1. The blurred glow uses linear filtering here, where
            // Persist had set point sampling.
            _device.SamplerStates[1] = SamplerState.LinearClamp;
            _crt2.Parameters["HalAmount"].SetValue(heavy ? HeavyGlow : LightGlow);
            // The phase flips on every CRT frame, light or heavy. Only heavy passes it on; light
            // sends -1.
            _flickerPhase = 1f - _flickerPhase;
            _crt2.Parameters["Flicker"].SetValue(heavy ? _flickerPhase : -1f);
            _crt2.Parameters["Heavy"].SetValue(heavy ? 1f : 0f);
            _crt2.Parameters["SrcSize"].SetValue(new Vector2(width, height));
            _crt2.Parameters["OutSize"].SetValue(new Vector2(area.Width, area.Height));
            _batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp,
                null, null, _crt2);
            _batch.Draw(image, area, Color.White);
            _batch.End();
            return;
        }
        // Any filter outside the CRT pair ends the persistence chain, so switching back to heavy
        // starts it afresh.
        _persisting = false;
        var crt = filter == DisplayFilter.Crt;
        // Crt turns all five stages on, and every other filter turns on at most one.
        void Set(string name, bool on) => _effect.Parameters[name].SetValue(on ? 1f : 0f);
        Set("UseSharp", crt || filter == DisplayFilter.SharpBilinear);
        Set("UseScan", crt || filter == DisplayFilter.Scanlines);
        Set("UseMask", crt || filter == DisplayFilter.ShadowMask);
        Set("UseBloom", crt || filter == DisplayFilter.Bloom);
        Set("UseGrade", crt || filter == DisplayFilter.Grade);
        // SrcSize is the game frame size passed in, not the Factor-scaled target size.
        _effect.Parameters["SrcSize"].SetValue(new Vector2(width, height));
        _effect.Parameters["OutSize"].SetValue(new Vector2(area.Width, area.Height));
        _batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp, null, null, _effect);
        _batch.Draw(_target, area, Color.White);
        _batch.End();
    }

    // One pass of the given Crt2 technique from src into dst.
    private void Pass(Texture2D src, RenderTarget2D dst, string technique, Vector2 texel, Vector2 dir)
    {
        _device.SetRenderTarget(dst);
        _crt2.CurrentTechnique = _crt2.Techniques[technique];
        _crt2.Parameters["TexelSize"].SetValue(texel);
        _crt2.Parameters["BlurDir"].SetValue(dir);
        _batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp, null, null, _crt2);
        _batch.Draw(src, new Rectangle(0, 0, dst.Width, dst.Height), Color.White);
        _batch.End();
    }

    /// <summary>
    /// Persistence by feedback. Two history targets are swapped. The new
    /// frame goes into one of them, with the previous history and the decay
    /// for the elapsed time as inputs. The decay is zero on the first frame.
    /// </summary>
    private Texture2D Persist()
    {
        _histA ??= new RenderTarget2D(_device, _target.Width, _target.Height);
        _histB ??= new RenderTarget2D(_device, _target.Width, _target.Height);
        // Before the first call the clock is stopped, and 1 s counts as elapsed, which DecayAfter
        // turns into zero.
        var elapsed = _clock.IsRunning ? _clock.Elapsed.TotalSeconds : 1.0;
        _clock.Restart();
        // At 1/60 s the decay is 0.45^1.0016, about 0.449. At 0.05 s it is about 0.091. Zero or
        // negative time keeps 1, and 0.1 s or more gives 0.
        var decay = _persisting ? DecayAfter(elapsed) : 0f;
        (_histB, _histA) = (_histA, _histB);
        _crt2.Parameters["HalTex"].SetValue(_histB);
        _crt2.Parameters["Decay"].SetValue(decay);
        // History targets match the main target in size, so texels are read without filtering.
        _device.SamplerStates[1] = SamplerState.PointClamp;
        Pass(_target, _histA, "Persist", Vector2.Zero, Vector2.Zero);
        return _histA;
    }

    /// <summary>Retention accumulated over elapsed seconds at the
    /// per-60th-second rate.</summary>
    public static float DecayAfter(double seconds) =>
        seconds <= 0 ? 1f : seconds >= 0.1 ? 0f :
        (float)Math.Pow(DecayPerSixtieth, seconds * 60.0988);

    // Bright pass and separable blur at 1/8 of the target size.
    private Texture2D Halation(Texture2D source)
    {
        // This is integer division, so a 1024x896 target gives 128x112 glow targets.
        var w = _target.Width / 8;
        var h = _target.Height / 8;
        // These are created on first CRT use and reused. Their size cannot change because _target
        // is fixed.
        _glowA ??= new RenderTarget2D(_device, w, h);
        _glowB ??= new RenderTarget2D(_device, w, h);
        var small = new Vector2(1f / w, 1f / h);
        // Slot 1 may still hold _glowA or a history target from the last draw. Unbinding it keeps
        // a sampled texture from also being the render target.
        _device.Textures[1] = null;
        // The bright pass goes into A, the horizontal blur from A to B, and the vertical blur from
        // B back to A, so the result ends in _glowA.
        Pass(source, _glowA, "Bright", small, Vector2.Zero);
        Pass(_glowA, _glowB, "Blur", small, Vector2.UnitX);
        Pass(_glowB, _glowA, "Blur", small, Vector2.UnitY);
        return _glowA;
    }

    public void Dispose()
    {
        // History and glow targets exist only once a CRT filter has run.
        _histA?.Dispose();
        _histB?.Dispose();
        _glowA?.Dispose();
        _glowB?.Dispose();
        _target.Dispose();
        _batch.Dispose();
        _effect.Dispose();
        _crt2.Dispose();
    }
}
