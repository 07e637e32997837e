/*
 * Runs the game's executable through dotnet as a child process and returns its exit code with
 * everything it printed. Pack builds the made-up pack once, on first use, and every launch shares
 * it; each Start gets a fresh, empty settings folder.
 */
using System.Diagnostics;

namespace Synolor.Tests;

/// <summary>Starts the game's executable as a user would, on the made-up pack, with its own settings
/// folder; under CI the display is Xvfb's and the audio OpenAL's null driver.</summary>
static class GameRun
{
    public static readonly Lazy<string> Pack = new(() =>
    {
        var folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pack");
        Synolor.Stubs.Program.Write(folder);
        return folder;
    });

    public static (int Code, string Output, string Error) Start(IDictionary<string, string>? environment, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Synolor.Game.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // A caller's environment entry of the same name overrides this default.
        start.Environment["XDG_CONFIG_HOME"] = Directory.CreateTempSubdirectory().FullName;
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Closing input at once means any read of it sees its end instead of waiting.
        process.StandardInput.Close();
        // Both streams are drained before the wait so neither pipe fills up and stalls the game.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // A game that hangs is killed, with its child processes, after three minutes so the test
        // still ends.
        if (!process.WaitForExit(TimeSpan.FromMinutes(3))) process.Kill(true);
        return (process.ExitCode, output.Result, error.Result);
    }

    public static (int Code, string Output, string Error) Start(params string[] args) => Start(null, args);
}
