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

    /// <summary>Every parameter the game's renderers set, with the type their SetValue passes
    /// (t texture, 1 float, 2 Vector2, 3 Vector3); a missing name or a wrong type throws.</summary>
    private static readonly Dictionary<string, string> Interfaces = new()
    {
        ["Sprites"] = "PageTex:t",
        ["Flooded"] = "Bg1MapTex:t Bg2MapTex:t ChrTex:t PaletteTex:t Bg3MapTex:t Bg3ChrTex:t LineScrollTex:t HudTex:t SpriteTex:t "
            + "Bg2MapSize:2 ChrSize:2 Bg3ChrSize:2 Bg2Repeat:1 Bg3FirstTile:1 Bg2V:1 Bg3V:1 Brightness:1 HudShown:1",
        ["SideView"] = "Bg1MapTex:t Bg2MapTex:t ChrTex:t PaletteTex:t Bg3MapTex:t Bg3ChrTex:t FontTex:t Mode7MapTex:t Mode7ChrTex:t "
            + "LineScrollTex:t LineMode7Tex:t LineExtraTex:t ColumnTex:t HudTex:t SpriteTex:t Bg1MapSize:2 Bg2MapSize:2 ChrSize:2 "
            + "Bg3MapSize:2 Bg3ChrSize:2 FontSize:2 Mode7ChrSize:2 Mode7AC:2 Bg2Pos:2 Glow:3 BandAdd:3 Subtract:3 Bg3FirstRow:1 "
            + "Bg3FirstTile:1 Mode7Tiles:1 Bg1Shown:1 Bg2Shown:1 MapWrap:1 BandSprites:1 ChrBase:1 MainMask:1 SubMask:1 MathMask:1 "
            + "BandXOffset:1 GradientLayer:1 Dissolved:1 White:1 Brightness:1 HudShown:1",
        ["Stage"] = "Bg1MapTex:t Bg2MapTex:t Bg1ChrTex:t Bg2ChrTex:t PaletteTex:t LineScrollTex:t LineExtraTex:t ColumnTex:t HudTex:t "
            + "SpriteTex:t Bg1MapSize:2 Bg2MapSize:2 Bg1ChrSize:2 Bg2ChrSize:2 Bg1Maths:1 Bg1Sub:1 BackdropMaths:1 HazeSubtracts:1 "
            + "SpritesAbove:1 Columns:1 Mosaic:1 Smooth:1 Brightness:1 HudShown:1",
        ["Post"] = "UseSharp:1 UseScan:1 UseMask:1 UseBloom:1 UseGrade:1 SrcSize:2 OutSize:2",
        ["Crt2"] = "HalTex:t HalAmount:1 Flicker:1 Heavy:1 Decay:1 SrcSize:2 OutSize:2 TexelSize:2 BlurDir:2",
    };

    [Fact]
    public void EveryEffectTakesWhatItsCallerSets() => gpu.Run(device =>
    {
        using var texture = new Texture2D(device, 1, 1);
        foreach (var (name, parameters) in Interfaces)
        {
            using var effect = Load(device, name);
            foreach (var parameter in parameters.Split(' '))
            {
                var (id, kind) = (parameter.Split(':')[0], parameter.Split(':')[1]);
                var p = effect.Parameters[id] ?? throw new Xunit.Sdk.XunitException($"{name} lacks {id}");
                switch (kind)
                {
                    case "t": p.SetValue(texture); break;
                    case "1": p.SetValue(1f); break;
                    case "2": p.SetValue(Vector2.One); break;
                    default: p.SetValue(Vector3.One); break;
                }
            }
        }
        using var crt2 = Load(device, "Crt2");
        Assert.All(new[] { "Crt2", "Persist", "Bright", "Blur" }, t => Assert.NotNull(crt2.Techniques[t]));
        return 0;
    });

    // The made-up stages below: palette index i holds BGR555 colour i * 97 (5-bit channels).
    private static int Cgram(int index) => index * 97 & 0x7FFF;
    private static Color Expand(int bgr)
    {
        static int E(int v) => (v << 3) | (v >> 2);
        return new Color(E(bgr & 31), E(bgr >> 5 & 31), E(bgr >> 10 & 31));
    }
    private static int Add(int a, int b) =>
        Math.Min(31, (a & 31) + (b & 31)) | Math.Min(31, (a >> 5 & 31) + (b >> 5 & 31)) << 5 | Math.Min(31, (a >> 10) + (b >> 10)) << 10;

    private static Texture2D Palette(GraphicsDevice device) =>
        Texture(device, 256, 1, Enumerable.Range(0, 256).Select(i => Expand(Cgram(i))).ToArray());

    private static Texture2D Table(GraphicsDevice device, Func<int, Vector4> row)
    {
        var texture = new Texture2D(device, 224, 1, false, SurfaceFormat.Vector4);
        texture.SetData(Enumerable.Range(0, 224).Select(row).ToArray());
        return texture;
    }

    // A map whose every entry is the given one; a sheet whose tile t is colour t % 16.
    private static Texture2D Map(GraphicsDevice device, int width, int height, int entry) =>
        Texture(device, width, height, Enumerable.Repeat(new Color(entry & 255, entry >> 8, 0, 255), width * height).ToArray());
    private static Texture2D Sheet(GraphicsDevice device) => Indices(device, 128, 512, (x, y) => (y / 8 * 16 + x / 8) % 16);

    /// <summary>A sprite layer target's content: index 200, priority 3 at (20, 150), else none.</summary>
    private static Texture2D Sprites(GraphicsDevice device) =>
        Texture(device, 256, 224, Enumerable.Range(0, 256 * 224)
            .Select(i => i == 150 * 256 + 20 ? new Color(200, 3, 0, 255) : Color.Transparent).ToArray());

    [Fact]
    public void FloodedRanksBg1OverBg2AndSpritesOverBoth()
    {
        var pixels = gpu.Run(device =>
        {
            using var effect = Load(device, "Flooded");
            var p = effect.Parameters;
            // BG1: tile 3, palette 2 (colour 35), on lines 0-111 only. BG2: tile 5, palette 1 (21).
            p["Bg1MapTex"].SetValue(Map(device, 64, 64, 3 | 2 << 10));
            p["Bg2MapTex"].SetValue(Map(device, 16, 16, 5 | 1 << 10));
            p["Bg2MapSize"].SetValue(new Vector2(16, 16));
            p["ChrTex"].SetValue(Sheet(device));
            p["ChrSize"].SetValue(new Vector2(128, 512));
            p["PaletteTex"].SetValue(Palette(device));
            p["LineScrollTex"].SetValue(Table(device, line => new Vector4(0, line, 0, line < 112 ? 3 : 2)));
            p["Bg3MapTex"].SetValue(Map(device, 32, 64, 0));
            p["Bg3ChrTex"].SetValue(Texture(device, 1, 1, [Color.Transparent]));
            p["Bg3ChrSize"].SetValue(Vector2.One);
            p["SpriteTex"].SetValue(Sprites(device));
            p["Bg2Repeat"].SetValue(128f);
            p["Brightness"].SetValue(1f);
            return Compose(device, effect, 256, 224);
        });
        Assert.Equal(Expand(Cgram(35)), pixels[10 * 256 + 10]);
        Assert.Equal(Expand(Cgram(21)), pixels[150 * 256 + 10]);
        Assert.Equal(Expand(Cgram(200)), pixels[150 * 256 + 20]);
    }

    [Fact]
    public void SideViewAddsTheSixsSubScreenAndDrawsMode7Lines()
    {
        var pixels = gpu.Run(device =>
        {
            using var effect = Load(device, "SideView");
            var p = effect.Parameters;
            foreach (var t in new[] { "Bg3MapTex", "Bg3ChrTex", "FontTex", "LineExtraTex", "ColumnTex", "HudTex" })
                p[t].SetValue(Texture(device, 1, 1, [Color.Transparent]));
            foreach (var size in new[] { "Bg3MapSize", "Bg3ChrSize", "FontSize" }) p[size].SetValue(Vector2.One);
            // The six: BG1 (tile 3, palette 2: colour 35) on the main screen, BG2 (tile 5,
            // palette 1: 21) on the sub screen, BG1's colour maths adding. Line 100: Mode 7.
            p["Bg1MapTex"].SetValue(Map(device, 64, 64, 3 | 2 << 10));
            p["Bg2MapTex"].SetValue(Map(device, 64, 64, 5 | 1 << 10));
            p["Bg1MapSize"].SetValue(new Vector2(64, 64));
            p["Bg2MapSize"].SetValue(new Vector2(64, 64));
            p["ChrTex"].SetValue(Sheet(device));
            p["ChrSize"].SetValue(new Vector2(128, 512));
            p["PaletteTex"].SetValue(Palette(device));
            p["LineScrollTex"].SetValue(Table(device, line => new Vector4(0, line, 0, line == 100 ? 2 : 0)));
            p["LineMode7Tex"].SetValue(Table(device, line => Vector4.Zero));
            // The Mode 7 map's cells are tile 1; its sheet's tile 1 is colour 7.
            p["Mode7MapTex"].SetValue(Texture(device, 128, 128, Enumerable.Repeat(new Color(1, 0, 0, 255), 128 * 128).ToArray()));
            p["Mode7ChrTex"].SetValue(Indices(device, 128, 128, (x, y) => x / 8 == 1 && y < 8 ? 7 : 0));
            p["Mode7ChrSize"].SetValue(new Vector2(128, 128));
            p["Mode7AC"].SetValue(new Vector2(256, 0));
            p["Mode7Tiles"].SetValue(256f);
            p["SpriteTex"].SetValue(Sprites(device));
            foreach (var (name, value) in new[] { ("MapWrap", 1f), ("Bg1Shown", 1f), ("Bg2Shown", 1f), ("MainMask", 17f),
                         ("SubMask", 2f), ("MathMask", 1f), ("GradientLayer", -1f), ("Brightness", 1f) })
                p[name].SetValue(value);
            return Compose(device, effect, 256, 224);
        });
        Assert.Equal(Expand(Add(Cgram(35), Cgram(21))), pixels[10 * 256 + 10]);
        Assert.Equal(Expand(Cgram(7)), pixels[100 * 256 + 3]);
        // The sprite (priority 3, palette 200 not among the maths' sprites) over everything.
        Assert.Equal(Expand(Cgram(200)), pixels[150 * 256 + 20]);
    }

    [Fact]
    public void StageAddsTheHazeToBg1AndShowsTheLineBackdrop()
    {
        var pixels = gpu.Run(device =>
        {
            using var effect = Load(device, "Stage");
            var p = effect.Parameters;
            p["Bg1MapTex"].SetValue(Map(device, 64, 64, 3 | 2 << 10));
            p["Bg2MapTex"].SetValue(Map(device, 32, 64, 0));
            p["Bg1MapSize"].SetValue(new Vector2(64, 64));
            p["Bg2MapSize"].SetValue(new Vector2(32, 64));
            foreach (var (name, size) in new[] { ("Bg1ChrTex", "Bg1ChrSize"), ("Bg2ChrTex", "Bg2ChrSize") })
            {
                p[name].SetValue(Sheet(device));
                p[size].SetValue(new Vector2(128, 512));
            }
            p["PaletteTex"].SetValue(Palette(device));
            p["LineScrollTex"].SetValue(Table(device, line => new Vector4(0, line, 0, line)));
            // Lines 0-99 show BG1 on the main screen with haze 0x0421; below, only the backdrop 0x1234.
            p["LineExtraTex"].SetValue(Table(device, line => new Vector4(0x0421, 0x1234, line < 100 ? 7 : 2, 0)));
            p["ColumnTex"].SetValue(Texture(device, 1, 1, [Color.Transparent]));
            p["SpriteTex"].SetValue(Sprites(device));
            foreach (var (name, value) in new[] { ("Bg1Maths", 1f), ("BackdropMaths", 0f), ("Mosaic", 1f), ("Brightness", 1f) })
                p[name].SetValue(value);
            return Compose(device, effect, 256, 224);
        });
        Assert.Equal(Expand(Add(Cgram(35), 0x0421)), pixels[10 * 256 + 10]);
        Assert.Equal(Expand(0x1234), pixels[120 * 256 + 10]);
        Assert.Equal(Expand(Cgram(200)), pixels[150 * 256 + 20]);
    }

    [Fact]
    public void FiltersPassThePictureAndPersistKeepsTheDecayedHistory()
    {
        var (plain, scan, held) = gpu.Run(device =>
        {
            using var source = Texture(device, 8, 8, Enumerable.Repeat(new Color(200, 100, 50, 255), 64).ToArray());
            using var post = Load(device, "Post");
            post.Parameters["SrcSize"].SetValue(new Vector2(256, 224));
            post.Parameters["OutSize"].SetValue(new Vector2(256, 448));
            var plain = Compose(device, post, 256, 448, source)[0];
            post.Parameters["UseScan"].SetValue(1f);
            var scan = Compose(device, post, 256, 448, source)[0];
            using var crt2 = Load(device, "Crt2");
            crt2.CurrentTechnique = crt2.Techniques["Persist"];
            crt2.Parameters["HalTex"].SetValue(Texture(device, 8, 8, Enumerable.Repeat(new Color(0, 250, 0, 255), 64).ToArray()));
            crt2.Parameters["Decay"].SetValue(0.5f);
            device.SamplerStates[1] = SamplerState.PointClamp;
            return (plain, scan, Compose(device, crt2, 16, 16, source)[0]);
        });
        Assert.Equal(new Color(200, 100, 50, 255), plain);
        // The top output row sits a quarter line off the source line's centre: 10% darker.
        Assert.InRange(scan.R, 178, 182);
        Assert.Equal(new Color(200, 125, 50, 255), held);
    }
}
