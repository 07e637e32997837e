/*
 * Feeds the converter's entry points a made-up ROM and zero-filled boot ROM buffers, and checks
 * that each one refuses them with its own exception type and message. Each test that touches files
 * works in a fresh temporary directory, so the tests don't share files.
 */
using Synolor.Convert;
using Synolor.RomTools;

namespace Synolor.Tests;

/// <summary>The checks in front of the converter: the ROM's SHA-1, the boot ROM's size and SHA-256,
/// and a failed build leaving the pack that was there.</summary>
public class ConvertTests
{
    // A made-up 1 MiB image: any bytes but the reference ROM's.
    static byte[] MadeUpRom() => Enumerable.Range(0, 0x100000).Select(i => (byte)i).ToArray();

    [Fact]
    public void LoadReferenceRomRefusesAnotherRom()
    {
        // The file name inside the fresh directory doesn't matter; only the bytes are checked.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "game.sfc");
        File.WriteAllBytes(path, MadeUpRom());
        var error = Assert.Throws<PackSetupException>(() => PackSetup.LoadReferenceRom(path));
        Assert.Contains("is not the supported version", error.Message);
        // The message carries the refused image's SHA-1, and SnesRom computes the same hash here.
        Assert.Contains(new SnesRom(MadeUpRom()).Sha1, error.Message);
    }

    [Fact]
    public void ConvertRefusesAnotherRomBeforeWritingAnything()
    {
        var outDir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pack");
        // The 64 zero bytes have the boot ROM's size, so the ROM check is the one that fails, and
        // the output directory must never be made.
        var error = Assert.Throws<InvalidDataException>(() => BasePackConverter.Convert(new SnesRom(MadeUpRom()), outDir, new byte[64]));
        Assert.StartsWith("This is not the reference ROM", error.Message);
        Assert.False(Directory.Exists(outDir));
    }

    [Fact]
    public void BootRomCheckRefusesAWrongSize()
    {
        // One byte over; the message names the file and both sizes.
        var error = Assert.Throws<PackSetupException>(() => BootRomFile.Check(new byte[65], "x.bin"));
        Assert.Equal("x.bin: 65 bytes; the boot ROM dump has 64.", error.Message);
    }

    [Fact]
    public void BootRomCheckRefusesAWrongChecksum()
    {
        // 64 zero bytes pass the size check and then fail the SHA-256 comparison.
        var error = Assert.Throws<PackSetupException>(() => BootRomFile.Check(new byte[64], "x.bin"));
        Assert.Contains("checksum differs", error.Message);
    }

    [Fact]
    public void AFailedBuildLeavesTheExistingPackUntouched()
    {
        var parent = Directory.CreateTempSubdirectory().FullName;
        var pack = Path.Combine(parent, "pack");
        Directory.CreateDirectory(pack);
        File.WriteAllText(Path.Combine(pack, "manifest.json"), "old");
        Assert.Throws<PackSetupException>(() => PackSetup.Build(new SnesRom(MadeUpRom()), pack, bootRom: new byte[64]));
        Assert.Equal("old", File.ReadAllText(Path.Combine(pack, "manifest.json")));
        // The parent holds only the pack, so the failed build left no second directory beside it.
        Assert.Equal(new[] { pack }, Directory.GetDirectories(parent));
    }
}
