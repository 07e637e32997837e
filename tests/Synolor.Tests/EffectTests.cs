using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Synolor.Tests;

/// <summary>One MonoGame window and its device, driven from one thread (GL contexts are
/// per thread). Needs a display: run under <c>xvfb-run -a</c>, with <c>ALSOFT_DRIVERS=null</c>.</summary>
public sealed class GpuFixture : IDisposable
{
    private readonly BlockingCollection<Action> _jobs = [];
    private readonly Thread _thread;
    private GraphicsDevice? _device;

    public GpuFixture()
    {
        using var ready = new ManualResetEventSlim();
        Exception? failed = null;
        _thread = new Thread(() =>
        {
            Game? game = null;
            try
            {
                game = new Game();
                var graphics = new GraphicsDeviceManager(game) { GraphicsProfile = GraphicsProfile.HiDef };
                ((IGraphicsDeviceManager)graphics).CreateDevice();
                _device = game.GraphicsDevice;
            }
            catch (Exception e) { failed = e; }
            ready.Set();
            foreach (var job in _jobs.GetConsumingEnumerable()) job();
            game?.Dispose();
        }) { IsBackground = true };
        _thread.Start();
        ready.Wait();
        if (failed != null) ExceptionDispatchInfo.Throw(failed);
    }

    public T Run<T>(Func<GraphicsDevice, T> work)
    {
        T result = default!;
        Exception? failed = null;
        using var done = new ManualResetEventSlim();
        _jobs.Add(() =>
        {
            try { result = work(_device!); }
            catch (Exception e) { failed = e; }
            done.Set();
        });
        done.Wait();
        if (failed != null) ExceptionDispatchInfo.Throw(failed);
        return result;
    }

    public void Dispose()
    {
        _jobs.CompleteAdding();
        _thread.Join();
    }
}

/// <summary>The six .mgfxo files EffectBuilder writes beside the tests: they load, expose what
/// the game's renderers set, and draw made-up inputs to the expected pixels.</summary>
public class EffectTests(GpuFixture gpu) : IClassFixture<GpuFixture>
{
    private static Effect Load(GraphicsDevice device, string name) =>
        new(device, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, name + ".mgfxo")));

    private static Texture2D Texture(GraphicsDevice device, int width, int height, Color[] texels)
    {
        var texture = new Texture2D(device, width, height);
        texture.SetData(texels);
        return texture;
    }

    private static Texture2D Indices(GraphicsDevice device, int width, int height, Func<int, int, int> index) =>
        Texture(device, width, height, Enumerable.Range(0, width * height)
            .Select(i => new Color(index(i % width, i / width), 0, 0, 255)).ToArray());

    /// <summary>Draws a white quad over a width×height target through the effect, as the stage
    /// renderers' Compose does, and reads the target back.</summary>
    private static Color[] Compose(GraphicsDevice device, Effect effect, int width, int height, Texture2D? source = null)
    {
        using var target = new RenderTarget2D(device, width, height);
        using var batch = new SpriteBatch(device);
        using var white = Texture(device, 1, 1, [Color.White]);
        device.SetRenderTarget(target);
        device.Clear(Color.Black);
        batch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, effect: effect);
        batch.Draw(source ?? white, new Rectangle(0, 0, width, height), Color.White);
        batch.End();
        device.SetRenderTarget(null);
        var pixels = new Color[width * height];
        target.GetData(pixels);
        return pixels;
    }

    [Fact]
    public void SpritesWritesTheCgramIndexAndPriorityWithEntryZeroOnTop()
    {
        var (pixels, width) = gpu.Run(device =>
        {
            using var effect = Load(device, "Sprites");
            // Tile t's pixels are colour t % 15 + 1, except tile 2 whose left half is transparent.
            using var page = Indices(device, 128, 256, (x, y) =>
            {
                int tile = y / 8 * 16 + x / 8;
                return tile == 2 && x % 8 < 4 ? 0 : tile % 15 + 1;
            });
            effect.Parameters["PageTex"].SetValue(page);
            using var target = new RenderTarget2D(device, 512, 448);
            using var batch = new SpriteBatch(device);
            using var dummy = new Texture2D(device, 16, 16);
            device.SetRenderTarget(target);
            device.Clear(Color.Transparent);
            batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None,
                RasterizerState.CullNone, effect, Matrix.CreateScale(2f, 2f, 1f));
            // As GpuSpriteLayer.Render: the last entry first. Entry 0: tile 2, palette 1, priority 3,
            // small, at (4, 0). Entry 1: tile 15 (16x16, flipped X), palette 2, priority 1 at (0, 0).
            void Sprite(int tile, int palette, int priority, bool large, int x, SpriteEffects flip) =>
                batch.Draw(dummy, new Vector2(x, 0), new Rectangle(0, 0, large ? 16 : 8, large ? 16 : 8),
                    new Color(tile & 15, tile >> 4 & 31, palette + 8 * priority + (large ? 32 : 0), 255),
                    0f, Vector2.Zero, 1f, flip, 0f);
            Sprite(15, 2, 1, true, 0, SpriteEffects.FlipHorizontally);
            Sprite(2, 1, 3, false, 4, SpriteEffects.None);
            batch.End();
            device.SetRenderTarget(null);
            var read = new Color[512 * 448];
            target.GetData(read);
            return (read, 512);
        });
        Color At(int x, int y) => pixels[2 * y * width + 2 * x];
        // Entry 1 flipped: its left 8 columns are tile 15 + 1 wrapped to 0 (colour 1), then tile 15.
        Assert.Equal(new Color(128 + 32 + 1, 1, 0, 255), At(0, 0));
        // Entry 0's transparent half lets entry 1 (tile 15, colour 1 after 15 % 15 + 1) through.
        Assert.Equal(new Color(128 + 32 + 1, 1, 0, 255), At(5, 2));
        Assert.Equal(new Color(128 + 16 + 3, 3, 0, 255), At(10, 2));
        // Row 8 of a 16x16 sprite steps to the tile row below: tile 31 wrapped to 16 (colour 2).
        Assert.Equal(new Color(128 + 32 + 2, 1, 0, 255), At(2, 9));
        Assert.Equal(Color.Transparent, At(20, 2));
    }
}
