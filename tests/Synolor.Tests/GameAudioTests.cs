using Synolor.Assets.Pack;
using Synolor.Core.Sound;
using Synolor.Game;
using Synolor.Stubs;

namespace Synolor.Tests;

/// <summary>The game's sound output on the made-up pack; needs an audio device (ALSOFT_DRIVERS=null will do).
/// It runs beside the window, as in the game, and not while another test opens or closes it.</summary>
[Collection("Gpu")]
public class GameAudioTests
{
    private static GameAudio Create()
    {
        var folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pack");
        var writer = new PackWriter(folder);
        MadeUpSound.Write(writer);
        writer.Finish("tests", "");
        return GameAudio.TryCreate(Pack.Load(folder)) ?? throw new InvalidOperationException("no audio device");
    }

    /// <summary>Runs the given frames, the first with the events, then hands the samples to the device.</summary>
    private static void Frames(GameAudio audio, int count, params SoundEvent[] events)
    {
        for (int i = 0; i < count; i++)
        {
            audio.Frame(i == 0 ? events : []);
        }
        audio.Update();
    }

    private static readonly SoundEvent Push = new(SoundEventKind.Push, 0x41);

    [Fact]
    public void TheBootedBankReloadsTheSetALoadEventNames()
    {
        using var audio = Create();
        Frames(audio, 3, Push);
        // A value the bank has no set for is skipped, and the voice sounds on.
        Frames(audio, 1, new SoundEvent(SoundEventKind.Load, 0x1234));
        Assert.True(audio.Peak > 1000);
        // Set $01:817A: the driver hands back to the loader and keys every voice off.
        Frames(audio, 1, new SoundEvent(SoundEventKind.Load, 0x817A));
        Frames(audio, 2);
        Assert.Equal(0, audio.Peak);
    }

    [Fact]
    public void APushedCommandSounds()
    {
        using var audio = Create();
        Frames(audio, 2);
        Assert.Equal(0, audio.Peak);
        Frames(audio, 3, Push);
        Assert.True(audio.Peak > 1000);
    }

    [Fact]
    public void FreezeStopsTheFlowOfSamples()
    {
        using var audio = Create();
        audio.Freeze(true);
        Frames(audio, 3, Push);
        Assert.Equal(0.0, audio.QueuedMs);
        audio.Freeze(false);
        Frames(audio, 1);
        Assert.True(audio.QueuedMs > 0);
    }

    [Fact]
    public void VolumeZeroIsSilentAndKeepsTheSoundGoing()
    {
        using var audio = Create();
        audio.Volume = 0;
        Frames(audio, 3, Push);
        Assert.Equal(0, audio.Peak);
        audio.Volume = 1;
        Frames(audio, 1);
        Assert.True(audio.Peak > 1000);
    }

    [Fact]
    public void WithoutAnAudioDeviceTheWindowPlaysSilently()
    {
        // OpenAL finds no driver of that name, so the device cannot open; TryCreate gives null.
        var log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "frames.csv");
        var (code, output, error) = GameRun.Start(new Dictionary<string, string>
        {
            ["ALSOFT_DRIVERS"] = "nosuch", ["SYNOLOR_FRAMELOG"] = log, ["SYNOLOR_FRAMELOG_SECONDS"] = "2",
        }, GameRun.Pack.Value);
        Assert.True(code == 0, error);
        Assert.Contains("frame log:", output);
    }
}
