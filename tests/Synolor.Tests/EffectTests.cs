using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Synolor.Tests;

/// <summary>One MonoGame window and its device, driven from one thread (GL contexts are per
/// thread). Needs a display: run under <c>xvfb-run -a</c>, with <c>ALSOFT_DRIVERS=null</c>.</summary>
public sealed class GpuFixture : IDisposable
{
    private readonly BlockingCollection<Action<GraphicsDevice>> _jobs = [];
    private readonly Thread _thread;

    public GpuFixture()
    {
        var device = new TaskCompletionSource<GraphicsDevice>();
        _thread = new Thread(() =>
        {
            using var game = new Microsoft.Xna.Framework.Game();
            try
            {
                var graphics = new GraphicsDeviceManager(game) { GraphicsProfile = GraphicsProfile.HiDef };
                ((IGraphicsDeviceManager)graphics).CreateDevice();
                device.SetResult(game.GraphicsDevice);
            }
            catch (Exception e) { device.SetException(e); return; }
            foreach (var job in _jobs.GetConsumingEnumerable()) job(game.GraphicsDevice);
        }) { IsBackground = true };
        _thread.Start();
        device.Task.GetAwaiter().GetResult();
    }

    public T Run<T>(Func<GraphicsDevice, T> work)
    {
        var result = new TaskCompletionSource<T>();
        _jobs.Add(device =>
        {
            try { result.SetResult(work(device)); }
            catch (Exception e) { result.SetException(e); }
        });
        return result.Task.GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _jobs.CompleteAdding();
        _thread.Join();
    }
}

/// <summary>Tests that draw share the one window: a second Game in the process would fight over
/// it, so they join this collection (and run one after another).</summary>
[CollectionDefinition("Gpu")]
public sealed class GpuCollection : ICollectionFixture<GpuFixture>;

/// <summary>The six .mgfxo files EffectBuilder writes beside the tests: they load, take what the
/// game's renderers set, and draw made-up inputs to the expected pixels.</summary>
[Collection("Gpu")]
public class EffectTests(GpuFixture gpu)
{
    private static Effect Load(GraphicsDevice device, string name) =>
        new(device, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, name + ".mgfxo")));

    private static Texture2D Texture(GraphicsDevice device, int width, int height, Func<int, int, Color> texel)
    {
        var texture = new Texture2D(device, width, height);
        texture.SetData(Enumerable.Range(0, width * height).Select(i => texel(i % width, i / width)).ToArray());
        return texture;
    }

    private static Texture2D Indices(GraphicsDevice device, int width, int height, Func<int, int, int> index) =>
        Texture(device, width, height, (x, y) => new Color(index(x, y), 0, 0, 255));

    /// <summary>Sets parameters by the SetValue overload their value's type picks, as the game does.</summary>
    private static void Set(Effect effect, params (string Name, object Value)[] values)
    {
        foreach (var (name, value) in values)
        {
            var p = effect.Parameters[name] ?? throw new Xunit.Sdk.XunitException($"no parameter {name}");
            switch (value)
            {
                case Texture2D t: p.SetValue(t); break;
                case float f: p.SetValue(f); break;
                case Vector2 v: p.SetValue(v); break;
                default: p.SetValue((Vector3)value); break;
            }
        }
    }

    /// <summary>Draws the texture (a white 1x1 by default, as the stage renderers' Compose does)
    /// over a width×height target through the effect, and reads the target back.</summary>
    private static Color[] Compose(GraphicsDevice device, Effect effect, int width, int height, Texture2D? source = null)
    {
        using var target = new RenderTarget2D(device, width, height);
        using var batch = new SpriteBatch(device);
        using var white = Texture(device, 1, 1, (_, _) => Color.White);
        device.SetRenderTarget(target);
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
        var pixels = gpu.Run(device =>
        {
            using var effect = Load(device, "Sprites");
            // Tile t is colour t % 15 + 1, except the left half of tile 2, which is transparent.
            Set(effect, ("PageTex", Indices(device, 128, 256, (x, y) => y / 8 * 16 + x / 8 is var t && t == 2 && x % 8 < 4 ? 0 : t % 15 + 1)));
            using var target = new RenderTarget2D(device, 512, 448);
            using var batch = new SpriteBatch(device);
            using var dummy = new Texture2D(device, 16, 16);
            device.SetRenderTarget(target);
            device.Clear(Color.Transparent);
            batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None,
                RasterizerState.CullNone, effect, Matrix.CreateScale(2f, 2f, 1f));
            // As GpuSpriteLayer.Render, the last entry first. Entry 1: tile 15, 16x16, flipped X,
            // palette 2, priority 1 at (0, 0). Entry 0: tile 2, 8x8, palette 1, priority 3 at (4, 0).
            void Sprite(int tile, int palette, int priority, bool large, int x, SpriteEffects flip) =>
                batch.Draw(dummy, new Vector2(x, 0), new Rectangle(0, 0, large ? 16 : 8, large ? 16 : 8),
                    new Color(tile & 15, tile >> 4 & 31, palette + 8 * priority + (large ? 32 : 0), 255), 0f, Vector2.Zero, 1f, flip, 0f);
            Sprite(15, 2, 1, true, 0, SpriteEffects.FlipHorizontally);
            Sprite(2, 1, 3, false, 4, SpriteEffects.None);
            batch.End();
            device.SetRenderTarget(null);
            var read = new Color[512 * 448];
            target.GetData(read);
            return read;
        });
        Color At(int x, int y) => pixels[2 * y * 512 + 2 * x];
        // Entry 1 flipped: its left columns are tile 15's column nibble + 1, wrapped to tile 0.
        Assert.Equal(new Color(128 + 32 + 1, 1, 0, 255), At(0, 0));
        // Entry 0's transparent half shows entry 1; its other half is on top.
        Assert.Equal(new Color(128 + 32 + 1, 1, 0, 255), At(5, 2));
        Assert.Equal(new Color(128 + 16 + 3, 3, 0, 255), At(10, 2));
        // Row 8 of a 16x16 sprite is the tile row below: tile 16 (colour 2).
        Assert.Equal(new Color(128 + 32 + 2, 1, 0, 255), At(2, 9));
        Assert.Equal(Color.Transparent, At(20, 2));
    }

    /// <summary>Every parameter the game's renderers set, with the type their SetValue passes
    /// (t texture, 1 float, 2 Vector2, 3 Vector3).</summary>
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
            // A missing name throws; a SetValue of the wrong type throws too.
            Set(effect, [.. parameters.Split(' ').Select(p => (p[..p.IndexOf(':')], p[^1] switch
                { 't' => texture, '1' => 1f, '2' => Vector2.One, _ => (object)Vector3.One }))]);
        }
        using var crt2 = Load(device, "Crt2");
        Assert.All(new[] { "Crt2", "Persist", "Bright", "Blur" }, t => Assert.NotNull(crt2.Techniques[t]));
        return 0;
    });

    // The made-up stages: palette index i holds BGR555 colour i * 97; every map cell holds one
    // entry; tile t of the sheet is colour t % 16; one sprite (index 200, priority 3) at (20, 150).
    private static int Cgram(int index) => index * 97 & 0x7FFF;

    private static Color Expand(int bgr)
    {
        static int E(int v) => (v << 3) | (v >> 2);
        return new Color(E(bgr & 31), E(bgr >> 5 & 31), E(bgr >> 10 & 31));
    }

    private static int Add(int a, int b) =>
        Math.Min(31, (a & 31) + (b & 31)) | Math.Min(31, (a >> 5 & 31) + (b >> 5 & 31)) << 5 | Math.Min(31, (a >> 10) + (b >> 10)) << 10;

    private static (string, object)[] Common(GraphicsDevice device, params string[] sheets) =>
    [
        ("PaletteTex", Texture(device, 256, 1, (i, _) => Expand(Cgram(i)))),
        ("SpriteTex", Texture(device, 256, 224, (x, y) => x == 20 && y == 150 ? new Color(200, 3, 0, 255) : Color.Transparent)),
        ("Brightness", 1f),
        .. sheets.Select(s => (s, (object)Indices(device, 128, 512, (x, y) => (y / 8 * 16 + x / 8) % 16))),
    ];

    private static Texture2D Map(GraphicsDevice device, int size, int entry) =>
        Texture(device, size, size, (_, _) => new Color(entry & 255, entry >> 8, 0, 255));

    private static Texture2D Table(GraphicsDevice device, Func<int, Vector4> row)
    {
        var texture = new Texture2D(device, 224, 1, false, SurfaceFormat.Vector4);
        texture.SetData(Enumerable.Range(0, 224).Select(row).ToArray());
        return texture;
    }

    private static Texture2D Empty(GraphicsDevice device) => Texture(device, 1, 1, (_, _) => Color.Transparent);

    [Fact]
    public void FloodedRanksBg1OverBg2AndSpritesOverBoth()
    {
        // BG1: tile 3, palette 2 (index 35), on lines 0-111 only; BG2: tile 5, palette 1 (21).
        var pixels = gpu.Run(device =>
        {
            using var effect = Load(device, "Flooded");
            Set(effect, [.. Common(device, "ChrTex"), ("Bg1MapTex", Map(device, 64, 3 | 2 << 10)), ("Bg2MapTex", Map(device, 16, 5 | 1 << 10)),
                ("Bg2MapSize", new Vector2(16)), ("ChrSize", new Vector2(128, 512)), ("Bg2Repeat", 128f),
                ("LineScrollTex", Table(device, line => new Vector4(0, line, 0, line < 112 ? 3 : 2))),
                ("Bg3MapTex", Map(device, 32, 0)), ("Bg3ChrTex", Empty(device)), ("Bg3ChrSize", Vector2.One)]);
            return Compose(device, effect, 256, 224);
        });
        Assert.Equal(Expand(Cgram(35)), pixels[10 * 256 + 10]);
        Assert.Equal(Expand(Cgram(21)), pixels[150 * 256 + 10]);
        Assert.Equal(Expand(Cgram(200)), pixels[150 * 256 + 20]);
    }

    [Fact]
    public void SideViewAddsTheSixsSubScreenAndDrawsMode7Lines()
    {
        // The six: BG1 (index 35) on the main screen, BG2 (21) on the sub screen, BG1's colour
        // maths adding. Line 100 is Mode 7: map cells of tile 1, whose pixels are colour 7.
        var pixels = gpu.Run(device =>
        {
            using var effect = Load(device, "SideView");
            Set(effect, [.. Common(device, "ChrTex"), ("Bg1MapTex", Map(device, 64, 3 | 2 << 10)), ("Bg2MapTex", Map(device, 64, 5 | 1 << 10)),
                ("Bg1MapSize", new Vector2(64)), ("Bg2MapSize", new Vector2(64)), ("ChrSize", new Vector2(128, 512)),
                .. new[] { "Bg3MapTex", "Bg3ChrTex", "FontTex", "LineExtraTex", "ColumnTex" }.Select(t => (t, (object)Empty(device))),
                ("Bg3MapSize", Vector2.One), ("Bg3ChrSize", Vector2.One),
                ("LineScrollTex", Table(device, line => new Vector4(0, line, 0, line == 100 ? 2 : 0))),
                ("LineMode7Tex", Table(device, _ => Vector4.Zero)), ("Mode7AC", new Vector2(256, 0)), ("Mode7Tiles", 256f),
                ("Mode7MapTex", Map(device, 128, 1)), ("Mode7ChrSize", new Vector2(128)),
                ("Mode7ChrTex", Indices(device, 128, 128, (x, y) => x / 8 == 1 && y < 8 ? 7 : 0)),
                ("MapWrap", 1f), ("Bg1Shown", 1f), ("Bg2Shown", 1f), ("MainMask", 17f), ("SubMask", 2f), ("MathMask", 1f),
                ("GradientLayer", -1f)]);
            return Compose(device, effect, 256, 224);
        });
        Assert.Equal(Expand(Add(Cgram(35), Cgram(21))), pixels[10 * 256 + 10]);
        Assert.Equal(Expand(Cgram(7)), pixels[100 * 256 + 3]);
        // The sprite is in front, and the maths leave it alone.
        Assert.Equal(Expand(Cgram(200)), pixels[150 * 256 + 20]);
    }

    [Fact]
    public void StageAddsTheHazeToBg1AndShowsTheLineBackdrop()
    {
        // Lines 0-99 show BG1 (index 35) on the main screen with the haze 0x0421 added; below,
        // the line's backdrop 0x1234.
        var pixels = gpu.Run(device =>
        {
            using var effect = Load(device, "Stage");
            Set(effect, [.. Common(device, "Bg1ChrTex", "Bg2ChrTex"), ("Bg1MapTex", Map(device, 64, 3 | 2 << 10)), ("Bg2MapTex", Map(device, 64, 0)),
                ("Bg1MapSize", new Vector2(64)), ("Bg2MapSize", new Vector2(64)),
                ("Bg1ChrSize", new Vector2(128, 512)), ("Bg2ChrSize", new Vector2(128, 512)),
                ("LineScrollTex", Table(device, line => new Vector4(0, line, 0, line))),
                ("LineExtraTex", Table(device, line => new Vector4(0x0421, 0x1234, line < 100 ? 7 : 2, 0))),
                ("ColumnTex", Empty(device)), ("Bg1Maths", 1f), ("Mosaic", 1f)]);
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
            using var source = Texture(device, 8, 8, (_, _) => new Color(200, 100, 50, 255));
            using var post = Load(device, "Post");
            Set(post, ("SrcSize", new Vector2(256, 224)), ("OutSize", new Vector2(256, 448)));
            var plain = Compose(device, post, 256, 448, source)[0];
            Set(post, ("UseScan", 1f));
            var scan = Compose(device, post, 256, 448, source)[0];
            using var crt2 = Load(device, "Crt2");
            crt2.CurrentTechnique = crt2.Techniques["Persist"];
            Set(crt2, ("HalTex", Texture(device, 8, 8, (_, _) => new Color(0, 250, 0, 255))), ("Decay", 0.5f));
            device.SamplerStates[1] = SamplerState.PointClamp;
            return (plain, scan, Compose(device, crt2, 16, 16, source)[0]);
        });
        Assert.Equal(new Color(200, 100, 50, 255), plain);
        // The top output row is a quarter line off the source line's centre: 10% darker.
        Assert.InRange(scan.R, 178, 182);
        Assert.Equal(new Color(200, 125, 50, 255), held);
    }
}
