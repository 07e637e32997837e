using Synolor.Assets.Pack;
using Synolor.Assets.Png;
using Synolor.RomTools;
using Synolor.Stubs;

namespace Synolor.Tests;

/// <summary>The made-up pack (the stand-in for a ROM-built pack) is whole and readable.</summary>
public class MadeUpPackTests
{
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
            Assert.True(stage.View == "side" ? pack.SideScroll(name, stage) is not null : pack.Scroll(name, stage) is not null);
            Assert.NotNull(pack.Ground(name, stage));
            Assert.NotNull(pack.Sprites(name, stage));
            Assert.All(stage.Layers, l => pack.Layer(name, l));
            Assert.Equal(name is "stage2" or "stage4" or "stage6", pack.Bg3(name, stage) is not null);
        }
        Assert.NotNull(pack.Scroll("stage5", pack.Stage("stage5"))!.Lava);
        Assert.NotNull(pack.SideScroll("stage4", pack.Stage("stage4"))!.CameraStart);
        foreach (var screen in new[] { "logo", "title", "setup", "weapon", "continue", "gameover" })
            Assert.NotEmpty(ScreenMaps.Build(pack, pack.Screen(screen)));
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

    [Fact]
    public void EnemiesHoldEveryListedTableInItsSize()
    {
        var enemies = Pack.Load(Folder.Value).Enemies()!;
        foreach (var table in EnemyDataTables.Stage1)
            Assert.Equal(table.Count, enemies.Tables![table.Name].Values.Count);
        Assert.Equal(EnemyTables.Kinds, enemies.Kinds.Count);
        Assert.Equal(EnemyTables.TypeCount, enemies.Deaths.Count);
        Assert.All(enemies.Deaths, d => Assert.InRange(d.Sound, 0, enemies.DeathSounds.Count - 1));
    }

    [Fact]
    public void StageScriptsEndAtTheirBoss()
    {
        var pack = Pack.Load(Folder.Value);
        int[] bosses = [0x3A, 0x71, 0x41, 0x7E, 0x5B, 0xBA];
        for (int n = 1; n <= 6; n++)
        {
            var records = pack.ReadJson<ScriptFile>($"stages/stage{n}/script.json").Records;
            Assert.Equal(bosses[n - 1], records.Last(r => r.Kind == "object").Type);
            Assert.True(records.Count(r => r.Kind == "object") > 2);
        }
    }
}
