/*
 * Tests the pack reader and writer at their edges: Pack.Load refuses a folder with no manifest and
 * one with the wrong format or version, FullPath refuses paths that leave the pack, PackValidator
 * reports a changed file and an unreadable texts.json, and PngCodec saves and loads an indexed
 * image. Each test works in a fresh temporary folder of its own.
 */
using System.Text.Json;
using Synolor.Assets.Pack;
using Synolor.Assets.Png;

namespace Synolor.Tests;

public class PackTests
{
    static string Folder() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void LoadRefusesAFolderWithoutManifest()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // ThrowsAny, because this case asks for some exception, while the cases below ask for
        // InvalidDataException.
        Assert.ThrowsAny<Exception>(() => Pack.Load(folder));
    }

    [Theory]
    [InlineData("other-pack", 1, "format")]
    [InlineData("synolor-pack", 2, "version")]
    public void LoadRefusesAWrongFormatOrVersion(string format, int version, string word)
    {
        var folder = Folder();
        // Serialized with Pack.Json so the manifest reads as usual and only its format or version
        // is wrong; the message must name that field.
        File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonSerializer.Serialize(
            new Manifest(format, version, "test", "", false, new(), []), Pack.Json));
        Assert.Contains(word, Assert.Throws<InvalidDataException>(() => Pack.Load(folder)).Message);
    }

    [Theory]
    [InlineData("stages/../../x.json")]
    [InlineData("..\\x.json")]
    [InlineData("/etc/passwd")]
    public void FullPathRefusesPathsOutsideThePack(string path)
    {
        var folder = Folder();
        new PackWriter(folder).Finish("test", "");
        // Climbing out with "..", with either separator, or a rooted path must throw, even in a
        // pack that holds nothing.
        Assert.Throws<InvalidDataException>(() => Pack.Load(folder).FullPath(path));
    }

    [Fact]
    public void ValidatorReportsAChangedFile()
    {
        var folder = Folder();
        var writer = new PackWriter(folder);
        writer.WriteBytes("data/a.bin", [1, 2, 3]);
        writer.Finish("test", "");
        Assert.Empty(PackValidator.Validate(folder));
        // Changing one byte after Finish makes the validator name the file by its pack path, with
        // forward slashes.
        File.WriteAllBytes(Path.Combine(folder, "data", "a.bin"), [1, 2, 4]);
        Assert.Equal(["changed: data/a.bin"], PackValidator.Validate(folder));
    }

    [Fact]
    public void ValidatorReportsUnreadableTexts()
    {
        var folder = Folder();
        var writer = new PackWriter(folder);
        // A lone "{" is not complete JSON, so the one report must begin with the file's name.
        writer.WriteBytes("texts.json", "{"u8.ToArray());
        writer.Finish("test", "");
        Assert.StartsWith("texts.json: ", Assert.Single(PackValidator.Validate(folder)));
    }

    [Fact]
    public void PngCodecSavesAndLoadsAnIndexedImage()
    {
        var path = Path.Combine(Folder(), "a.png");
        byte[] pixels = [.. Enumerable.Range(0, 16 * 8).Select(i => (byte)(i % 4))];
        // Without unchecked, these ARGB values, being above int.MaxValue, would not compile as int
        // constants.
        int[] palette = [0, unchecked((int)0xFFFF0000), unchecked((int)0xFF00FF00), unchecked((int)0xFF0000FF)];
        PngCodec.Save(path, PngImage.CreateIndexed(16, 8, pixels, palette));
        var image = PngCodec.Load(path);
        Assert.Equal((16, 8), (image.Width, image.Height));
        Assert.Equal(pixels, image.Indices);
        // Pixel i is i % 4, so (2, 0) holds index 2, which reads back as palette[2].
        Assert.Equal(palette[2], image.ColorAt(2, 0));
    }
}
