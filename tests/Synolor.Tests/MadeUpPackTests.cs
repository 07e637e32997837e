/*
 * Checks the pack that GameRun.Pack builds: the pack validator must find nothing to report, and
 * loading it must give every stage, screen and table reader a result. The first test hands the
 * folder to PackValidator; the second loads it once with Pack.Load and walks each of the six
 * stages, each named screen and each intro and ending scene through the pack's readers.
 */
using Synolor.Assets.Pack;
using Synolor.Assets.Png;
using Synolor.RomTools;
using Synolor.Stubs;

namespace Synolor.Tests;

/// <summary>The made-up pack (the stand-in for a ROM-built pack) is whole and readable.</summary>
public class MadeUpPackTests
{
    /// <summary>
    /// Shares GameRun.Pack's Lazy, so these tests use the same folder as the other tests instead of
    /// writing one of their own.
    /// </summary>
    static readonly Lazy<string> Folder = GameRun.Pack;

    [Fact]
    public void PassesTheValidator() => Assert.Empty(PackValidator.Validate(Folder.Value));

    [Fact]
    public void LoadsThroughEveryReader()
    {
        var pack = Pack.Load(Folder.Value);
        foreach (var name in new[] { "stage1", "stage2", "stage3", "stage4", "stage5", "stage6" })
        {
            var stage = pack.Stage(name);
            // A stage whose View is "side" must read as a side scroll, any other view as a plain
            // scroll.
            Assert.True(stage.View == "side" ? pack.SideScroll(name, stage) is not null : pack.Scroll(name, stage) is not null);
            Assert.NotNull(pack.Ground(name, stage));
            Assert.NotNull(pack.Sprites(name, stage));
            Assert.All(stage.Layers, l => pack.Layer(name, l));
            // Only stages 2, 4 and 6 have a BG3 layer; on the others Bg3 must give null.
            Assert.Equal(name is "stage2" or "stage4" or "stage6", pack.Bg3(name, stage) is not null);
        }
        Assert.NotNull(pack.Scroll("stage5", pack.Stage("stage5"))!.Lava);
        Assert.NotNull(pack.SideScroll("stage4", pack.Stage("stage4"))!.CameraStart);
        foreach (var screen in new[] { "logo", "title", "setup", "weapon", "continue", "gameover" })
            Assert.NotEmpty(ScreenMaps.Build(pack, pack.Screen(screen)));
        // Assert.All passes here as long as building each scene's screen throws nothing.
        Assert.All(pack.Intro()!.Scenes.Concat(pack.Ending()!.Scenes), s => ScreenMaps.Build(pack, pack.Screen(s.Screen)));
        Assert.NotNull(pack.Logo());
        Assert.NotNull(pack.TitleFlyIn());
        Assert.Equal(6, pack.Demos()!.Demos.Count);
        Assert.NotNull(pack.WeaponSelection());
        Assert.NotNull(pack.ContinueCountdown());
        Assert.NotNull(pack.Tables());
        Assert.NotNull(pack.Hud());
        Assert.NotNull(pack.Texts());
        Assert.Equal(SoundBank.BootRomLength, pack.Sound()!.BootRom.Length);
    }
}
