using Synolor.Assets.Png;

namespace Synolor.Tests;

/// <summary>The render gates, started from the program as a user starts them, on the made-up pack
/// and on recordings and captures written here in the formats the gates read.</summary>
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

    [Fact]
    public void ShotEndingPaintsTheEnding() => Picture(256, 224, "--ending", "2", "--shot-ending", "200", Out);

    [Fact]
    public void ShotContinueReplaysToTheCountdown()
    {
        // The entry is the Continue screen's sub-step 4 (the tiles copied); 300 steps on the
        // countdown runs.
        string csv = Csv("flow.csv", Enumerable.Range(100, 400).Select(f => Flow(f, 7, f == 100 ? 4 : 5)));
        Picture(256, 224, "--shot-continue", csv, "400", "123450", "999990", Out);
    }

    [Fact]
    public void ShotFlowReplaysFromTheSetUpRow() =>
        Picture(256, 224, "--shot-flow", Csv("flow.csv", Enumerable.Range(0, 300).Select(f => Flow(f, 10, f == 0 ? 0 : 2))), "200", Out);

    [Fact]
    public void ShotDrawsTheLogScrollFrameWithoutARun()
    {
        string csv = Csv("scroll.csv", Enumerable.Range(0, 100).Select(f => $"s,{f},0,0,{f * 2:x},{f:x},0,0,{f % 64},0,{f % 32}"));
        Picture(256, 224, "--shot", csv, "50", Out);
    }

    [Fact]
    public void ShotShipDrawsTheCapturedSprites()
    {
        // Capture mode: each step's OAM (16 sprites, high table at byte 64), registers and colours.
        string oam = string.Concat(Enumerable.Range(0, 16).Select(s => $"{40 + s * 12:x2}{100 + s:x2}{s % 4 * 2:x2}30")) + "AAAAAAAA";
        string csv = Csv("ship.csv", Enumerable.Range(0, 100).SelectMany(i => new[]
        {
            $"l,{100 + 2 * i},6,0,0,0,{2 * i + 2:x},8000,0,0,0,0,0,0,{2 + i % 5:x},0,0,{i % 4}",
            $"b,{100 + 2 * i},{oam[..68]},{oam[68..]}",
            $"f,{100 + 2 * i},0,{i},{2 * i}",
            $"c,{100 + 2 * i},17:1f 142:3e0",
        }));
        Picture(256, 224, "--shot-ship", csv, "200", Out);
    }

    [Fact]
    public void ShotStage3ReplaysTheCaptureFromItsStart()
    {
        // The boot row (mode 5), then the start: the first step whose extra and line flags are 0.
        string folder = Path.GetDirectoryName(Csv("stage-16.csv", Enumerable.Range(98, 200).SelectMany(f => new[]
        {
            string.Join(",", "l", f, f == 98 ? 5 : 6, 0, 0, 0, $"{f:x}", f % 20 < 10 ? "8100" : "8200", 0, 0, 0, 0, 0, 0, 0, 0,
                f == 98 ? 1 : 0, 0, 0, 0, f % 8, 0, 0, new string('0', 48), "0000", "01000200030000000000", 0, $"{f * 2 & 255:x2}{f * 2 >> 8:x2}0000", 0),
            string.Join(",", ["e", f, "50341200000002", "000005", 0, 0, 0, f % 13, .. Enumerable.Repeat(0, 10), f == 98 ? 1 : 0]),
        })))!;
        Picture(256, 224, "--shot-stage3", folder, "250", Out);
    }

    [Fact]
    public void OamSweepComparesTheCaptureWordByWordUntilMode11()
    {
        // Four words among 16 sprites a step; the step at frame 150 is mode 11, which ends the sweep.
        string oam = string.Concat(Enumerable.Range(0, 16).Select(s => $"{40 + s * 12:x2}{100 + s:x2}{s % 4 * 2:x2}30")) + "AAAAAAAA";
        string csv = Csv("ship.csv", Enumerable.Range(0, 100).SelectMany(i => new[]
        {
            $"l,{100 + 2 * i},{(i == 25 ? "b" : "6")},0,0,0,{2 * i + 2:x},8000,0,0,0,0,0,0,{2 + i % 5:x},0,0,{i % 4}",
            $"b,{100 + 2 * i},{oam[..68]},{oam[68..]}",
            $"f,{100 + 2 * i},0,{i},{2 * i}",
        }));
        var (code, text, error) = GameRun.Start(new Dictionary<string, string> { ["SYNOLOR_OAM_SWEEP"] = "1", ["SYNOLOR_OAM_SWEEP_WORD"] = "3002" },
            GameRun.Pack.Value, "--shot-ship", csv, "200", Out);
        Assert.True(code == 0, error);
        // Shift 1: the step at frame 102 is compared with the capture of frame 100, up to the
        // capture before the mode-11 step.
        Assert.Contains("word 3002 at 102: capture 4 port 0;", text);
        Assert.Contains("sweep summary: 25 steps, capture 400 sprites,", text);
    }

    [Fact]
    public void Stage6DumpsPrintAndWriteWhatTheyAreSetTo()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        // Two sprites: (40, 90) and the hardware's (448, 250), which reads as (-64, -6); the rest are at Y 240, off the screen.
        string oam = "285A0032C0FA0E30" + string.Concat(Enumerable.Repeat("00F00000", 126)) + "04" + new string('0', 62);
        // The stage-5 capture's last segment holds the boot (mode 5) and the start; stage 6's own segment goes on.
        foreach (var (folder, segment, frames) in new[] { ("stage5-a", 38, Enumerable.Range(98, 100)), ("stage6-a", 39, Enumerable.Range(198, 150)) })
        {
            Directory.CreateDirectory(Path.Combine(root, folder));
            File.WriteAllLines(Path.Combine(root, folder, $"stage-{segment}.csv"), frames.SelectMany(f => new[]
            {
                string.Join(",", "l", f, f == 98 ? 5 : 6, 0, 0, 0, $"{f:x}", "8100", 0, 0, 0, 0, 0, 0, 0, 0, f == 98 ? 1 : 0, 0, 0, 0, 0, 0, 0,
                    new string('0', 48), "0000", "01000200030000000000", 0, "00000000", 0),
                string.Join(",", ["e", f, "50341200000002", "000005", 0, 0, 0, f % 13, .. Enumerable.Repeat(0, 10), f == 98 ? 1 : 0]),
                $"b,{f},{oam[..1024]},{oam[1024..]}",
            }));
        }
        string memory = Path.Combine(root, "video.bin");
        var (code, text, error) = GameRun.Start(new Dictionary<string, string>
        {
            ["SYNOLOR_OAM"] = "1", ["SYNOLOR_SPRITES"] = "1", ["SYNOLOR_BG1"] = "1", ["SYNOLOR_S6POS"] = "1",
            ["SYNOLOR_S6LAG"] = "2", ["SYNOLOR_S6MAP"] = "2", ["SYNOLOR_S6VMEM"] = memory,
        }, GameRun.Pack.Value, "--shot-stage6", Path.Combine(root, "stage6-a"), "320", Out);
        Assert.True(code == 0, error);
        foreach (string line in new[] { "pos 300: BG1 ", "tile loads: ", "bg1  0 ", "BG1: written ", "missing definitions: ", "capture OAM of step 316: 2 sprites" })
            Assert.Contains(line, text);
        Assert.Contains("-64,-6,300E", text);
        // Both stage-6 video memories, each 64 x 64 little-endian words.
        Assert.Equal(2 * 2 * Synolor.Core.Stage.Bg1VideoMemory.Entries, new FileInfo(memory).Length);
    }

    [Fact]
    public void PlayStepsFromANewGameIntoPlay() => Assert.Contains(": Play 0;", Picture(256, 224, "--play", "300", Out));

    [Fact]
    public void NativeSizesTheSkippedStagesPicture() =>
        Picture(512, 448, "--native", "512x448", "--stage", "5", "--skip", "60", "--play", "1", Out);

    [Theory]
    [InlineData("--shot-weapon needs", "--shot-weapon", "1", "0")]
    [InlineData("--shot-flow needs", "--shot-flow", "a.csv", "1")]
    [InlineData("--shot-continue needs", "--shot-continue", "a.csv", "1", "0", "0")]
    [InlineData("--shot-ship needs", "--shot-ship", "a.csv", "1")]
    [InlineData("--shot-ending needs", "--shot-ending", "1")]
    [InlineData("--shot-stage2 needs", "--shot-stage2", "a", "1")]
    [InlineData("--shot-stage3 needs", "--shot-stage3", "a", "1")]
    [InlineData("--shot-stage4 needs", "--shot-stage4", "a", "1")]
    [InlineData("--shot-stage5 needs", "--shot-stage5", "a", "1")]
    [InlineData("--shot-stage6 needs", "--shot-stage6", "a", "1")]
    [InlineData("--play needs", "--play", "1")]
    [InlineData("--shot needs", "--shot", "a.csv", "1")]
    // Ten steps end in the new-game beats, before any run exists.
    [InlineData("--play: after 10 steps the game is in NewGame", "--play", "10", "never.png")]
    public void BadGateArgumentsSayWhatIsNeeded(string message, params string[] args)
    {
        var (code, _, error) = GameRun.Start([GameRun.Pack.Value, .. args]);
        Assert.Equal(1, code);
        Assert.Contains(message, error);
    }

    [Fact]
    public void ShotEndingSaysWhenThePackHasNoEnding()
    {
        // A ROM-built pack has no ending.json: its converter skips it.
        var pack = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pack");
        Synolor.Stubs.Program.Write(pack);
        File.Delete(Path.Combine(pack, "screens", "ending", "ending.json"));
        var (code, _, error) = GameRun.Start(pack, "--shot-ending", "200", Out);
        Assert.Equal((1, "--shot-ending: the pack has no ending (screens/ending/ending.json)"), (code, error.Trim()));
    }

    /// <summary>Runs a gate whose last argument is the picture, and checks it is of that size and
    /// shows more than one colour; returns what the gate printed.</summary>
    static string Picture(int width, int height, params string[] args)
    {
        var (code, text, error) = GameRun.Start([GameRun.Pack.Value, .. args]);
        Assert.True(code == 0, error);
        Assert.Contains("picture written to", text);
        var image = PngCodec.Load(args[^1]);
        Assert.Equal((width, height), (image.Width, image.Height));
        Assert.True(Enumerable.Range(0, width * height).Select(i => image.ColorAt(i % width, i / width)).Distinct().Count() > 1,
            "a picture of one colour");
        return text;
    }

    static (int, int) Size(string png) { var image = PngCodec.Load(png); return (image.Width, image.Height); }

    static string Out => Path.Combine(Directory.CreateTempSubdirectory().FullName, "out.png");

    static string Csv(string name, IEnumerable<string> lines)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>A flow recorder's "s," row: stage 5, mode and sub-step, no pad, 3 lives, 2
    /// continues, the default options in columns 32-39.</summary>
    static string Flow(int frame, int mode, int sub) =>
        string.Join(",", ["s", frame, 5, $"{mode:x}", sub, 0, 0, 0, 0, 3, 2, 1234, .. Enumerable.Repeat(0, 20), 1, 0, 4, 5, 2, 1, 1, 2]);
}
