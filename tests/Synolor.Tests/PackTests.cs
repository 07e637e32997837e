using Synolor.Assets.Pack;

namespace Synolor.Tests;

public class PackTests
{
    [Fact]
    public void LoadRefusesAFolderWithoutManifest()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Assert.ThrowsAny<Exception>(() => Pack.Load(folder));
    }
}
