using Synolor.Assets.Png;

namespace Synolor.Tests;

/// <summary>The render gates, started from the program as a user starts them.</summary>
public class GateTests
{
    [Fact]
    public void ShotWeaponWritesTheScreen()
    {
        var output = Path.Combine(Directory.CreateTempSubdirectory().FullName, "weapon.png");
        var (code, _, error) = GameRun.Start(GameRun.Pack.Value, "--shot-weapon", "1", "0", output);
        Assert.True(code == 0, error);
        var image = PngCodec.Load(output);
        Assert.Equal((256, 224), (image.Width, image.Height));
    }
}
