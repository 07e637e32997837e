using System.Diagnostics;
using Synolor.Assets.Png;

namespace Synolor.Tests;

/// <summary>The launch: the options, finding the pack, and the first run on a made-up ROM, which the ROM
/// check refuses on the console and in the first-run window.</summary>
public class LaunchTests
{
    private static string Temp() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>A made-up ROM in a folder of its own: 64 KiB, or with a copier's 512-byte header.</summary>
    private static string MadeUpRom(string folder, string name = "made.sfc", int length = 0x10000)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray());
        return path;
    }

    /// <summary>No pack anywhere: the settings folder and the home folder are empty ones.</summary>
    private static Dictionary<string, string> NoPack(string? home = null) =>
        new() { ["XDG_CONFIG_HOME"] = Temp(), ["HOME"] = home ?? Temp() };

    /// <summary>Runs a program with the input given, ending it once <paramref name="done"/> holds (a window has no end
    /// of its own).</summary>
    private static (int Code, string Output) Run(IDictionary<string, string> environment, string input, Func<bool>? done,
        string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        var watch = Stopwatch.StartNew();
        while (!process.WaitForExit(200) && watch.Elapsed.TotalMinutes < 2)
            if (done?.Invoke() == true) { process.Kill(true); process.WaitForExit(); }
        if (!process.HasExited) process.Kill(true);
        return (process.ExitCode, output.Result + error.Result);
    }

    private static readonly string Game = Path.Combine(AppContext.BaseDirectory, "Synolor.Game.dll");

    [Fact]
    public void LaunchOptionsReachTheSession()
    {
        var (code, output, error) = GameRun.Start(GameRun.Pack.Value, "--stage", "4", "--boss", "--lives", "7", "--level", "0",
            "--mode", "new", "--dev", "--mute", "--play", "1", Path.Combine(Temp(), "play.png"));
        Assert.True(code == 0, error);
        // --boss starts in play, --lives sets the meter, --level 0 gives easy's continues.
        Assert.Contains("step 1: Play 0;", output);
        Assert.Contains("lives 7, ", output);
        Assert.Contains("continues 5,", output);
        // A window started at a stage plays the chosen mode: Boss Rush's weapon select offers stage 5's table, which the
        // made-up pack orders otherwise, so from there the two modes' frames at the same step differ.
        var frames = new[] { "classic", "new" }.Select(mode =>
        {
            var record = Path.Combine(Temp(), "frames");
            var run = GameRun.Start(new Dictionary<string, string>
            {
                ["SYNOLOR_RECORD"] = record, ["SYNOLOR_FRAMELOG"] = Path.Combine(Temp(), "log.csv"), ["SYNOLOR_FRAMELOG_SECONDS"] = "8",
            }, GameRun.Pack.Value, "--mode", mode, "--stage", "1", "--mute");
            Assert.True(run.Code == 0, run.Error);
            // r<step>-<frame>.png: the last frame of each step.
            return Directory.GetFiles(record, "r*.png").GroupBy(f => Path.GetFileName(f)[1..7]).ToDictionary(g => g.Key, g => g.Max()!);
        }).ToArray();
        Assert.Contains(frames[0].Keys.Intersect(frames[1].Keys),
            step => !File.ReadAllBytes(frames[0][step]).SequenceEqual(File.ReadAllBytes(frames[1][step])));
    }

    [Theory]
    [InlineData("--stage", "9", "--stage needs a stage number from 1 to 6")]
    [InlineData("--level", "4", "--level needs 0 (easy), 1 (normal), 2 (hard) or 3 (beyond hard)")]
    [InlineData("--mode", "7", "--mode needs classic or new")]
    [InlineData("--lives", "0", "--lives needs a number from 1 to 99, or inf")]
    [InlineData("--native", "320", "--native needs <width>x<height>, for example 320x240")]
    public void EachOptionSaysWhatItNeeds(string option, string value, string message)
    {
        var (code, _, error) = GameRun.Start(GameRun.Pack.Value, option, value);
        Assert.Equal((1, message), (code, error.Trim()));
    }

    [Fact]
    public void ThePackIsFoundInAssetsBaseAboveTheProgram()
    {
        // The program's own files in bin/, the pack in assets/base beside it, no pack in the user folder.
        var root = Temp();
        var bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "Synolor.*.dll").Append(Path.Combine(AppContext.BaseDirectory, "MonoGame.Framework.dll"))
                     .Append(Path.Combine(AppContext.BaseDirectory, "Synolor.Game.runtimeconfig.json")))
            File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
        Synolor.Stubs.Program.Write(Path.Combine(root, "assets", "base"));
        var (code, output) = Run(NoPack(), "", null, "dotnet", Path.Combine(bin, "Synolor.Game.dll"), "--shot-weapon", "1", "0",
            Path.Combine(root, "weapon.png"));
        Assert.True(code == 0, output);
        Assert.True(File.Exists(Path.Combine(root, "weapon.png")));
    }

    [Fact]
    public void NoPackGivesTheUsageAndANonPackSaysWhyPlainly()
    {
        var usage = "No pack found. Usage: Synolor.Game [pack folder] [--rom <Synolor (USA).sfc>]";
        Assert.Equal((1, usage), Trimmed(GameRun.Start(NoPack(), "--shot-weapon", "1", "0", "x.png")));
        var notOurs = Temp();
        File.WriteAllText(Path.Combine(notOurs, "manifest.json"), "{ \"format\": \"other\", \"version\": 1 }");
        Assert.Equal((1, "The asset pack could not be read or set up: manifest.json format is 'other', expected 'synolor-pack'."),
            Trimmed(GameRun.Start(NoPack(), notOurs)));
    }

    private static (int, string) Trimmed((int Code, string Output, string Error) run) => (run.Code, run.Error.Trim());

    [Fact]
    public void TheConsoleBuildRefusesAMadeUpRomAndWritesNoPack()
    {
        var rom = MadeUpRom(Temp());
        var environment = NoPack();
        var (code, _, error) = GameRun.Start(environment, "--rom", rom);
        Assert.Equal(1, code);
        Assert.StartsWith(rom + " is not the supported version of Synolor (SNES, USA). Its SHA-1 is ", error);
        Assert.False(Directory.Exists(Path.Combine(environment["XDG_CONFIG_HOME"], "Synolor")));
    }

    [Fact]
    public void AHeaderAndAMissingRomAreNamedInTheirRefusal()
    {
        var header = MadeUpRom(Temp(), "header.smc", 0x8000 + 0x200);
        Assert.Equal((1, header + ": The ROM has a 512-byte copier header; remove it first."),
            Trimmed(GameRun.Start(NoPack(), "--rom", header)));
        var missing = Path.Combine(Temp(), "missing.sfc");
        var environment = NoPack();
        environment["SYNOLOR_ROM"] = missing;
        Assert.Equal((1, "ROM file not found: " + missing), Trimmed(GameRun.Start(environment)));
    }

    [Fact]
    public void TheRomSearchAndThePromptShowTheRefusal()
    {
        // The search finds the made-up ROM in ~/Synolor and passes it over, saying why.
        var home = Temp();
        var rom = MadeUpRom(Path.Combine(home, "Synolor"));
        var (code, output, _) = GameRun.Start(NoPack(home), "--shot-weapon", "1", "0", "x.png");
        Assert.Equal(1, code);
        Assert.Contains("Not the supported version (USA, no header): " + rom, output);
        // On a terminal the prompt asks for the ROM, and the path typed in is checked.
        var (promptCode, prompt) = Run(NoPack(), rom + "\n", null, "script", "-qec", $"dotnet {Game} --shot-weapon 1 0 x.png", "/dev/null");
        Assert.Equal(1, promptCode);
        Assert.Contains("Path to the ROM file (.sfc/.smc, no header), or Enter to quit: ", prompt);
        Assert.Contains(rom + " is not the supported version of Synolor (SNES, USA).", prompt);
    }

    [Fact]
    public void TheFirstRunWindowListsTheRefusedRom()
    {
        // A plain launch with no pack and input that is not a terminal opens the first-run window.
        var home = Temp();
        MadeUpRom(Path.Combine(home, "Synolor"));
        var record = Temp();
        var environment = NoPack(home);
        (environment["SYNOLOR_RECORD"], environment["SYNOLOR_RECORD_FULL"]) = (record, "1");
        // The first frame is whole once the second is begun.
        Run(environment, "", () => Directory.GetFiles(record, "f*.png").Length > 1, "dotnet", Game);
        // The heading over the refused files is the only light sky blue text on the NeedRom screen.
        var frame = PngCodec.Load(Directory.GetFiles(record, "f*.png").Min()!);
        Assert.Contains(frame.Argb!, argb => (argb & 0xFFFFFF) == 0x87CEFA);
    }
}
