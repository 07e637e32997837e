using Microsoft.Xna.Framework.Audio;
using Synolor.Assets.Pack;
using Synolor.Core.Sound;
using Synolor.Sound;
using SoundBank = Synolor.Assets.Pack.SoundBank;

namespace Synolor.Game;

/// <summary>
/// The game's sound: the pack's sound bank booted on the sound chip, told each step's sound events,
/// run a frame at a time, and its 32 kHz stereo samples passed through the output stage and the
/// volume to a MonoGame dynamic sound instance. The queue at the device is kept short: silence tops
/// it up when it runs low, and samples that would make it too long are dropped.
/// </summary>
public sealed class GameAudio : IDisposable
{
    /// <summary>Below this the queue is topped up with silence, so the device never runs dry.</summary>
    private const double LowMs = 40;

    /// <summary>A frame's samples that would take the queue past this are dropped.</summary>
    private const double HighMs = 150;

    private readonly SoundBank _bank;
    private readonly SoundPort _port;
    private readonly DynamicSoundEffectInstance _output;
    private readonly OutputStage _stage = new();

    /// <summary>Samples made since the last Update, left and right interleaved.</summary>
    private readonly List<short> _made = new();

    /// <summary>The stereo sample count of each buffer at the device, oldest first.</summary>
    private readonly Queue<int> _queued = new();
    private int _queuedSamples;
    private float _volume = 1f;
    private bool _frozen;

    private GameAudio(SoundBank bank, DynamicSoundEffectInstance output)
    {
        _bank = bank;
        _output = output;
        _port = new SoundPort(bank);
        _port.Boot();
        // What the chip made while booting comes before the game starts.
        _port.Chip.Dsp.TakeSamples();
        _output.Play();
    }

    /// <summary>
    /// The pack's sound, booted and playing; null when the pack has no sound or the machine no
    /// audio device.
    /// </summary>
    public static GameAudio? TryCreate(Pack pack)
    {
        var bank = pack.Sound();
        if (bank is null) return null;
        DynamicSoundEffectInstance output;
        try
        {
            output = new DynamicSoundEffectInstance(OutputStage.SampleRate, AudioChannels.Stereo);
        }
        catch (NoAudioHardwareException)
        {
            return null;
        }
        return new GameAudio(bank, output);
    }

    /// <summary>0 to 1, applied after the filter.</summary>
    public float Volume { set => _volume = value; }

    public AudioFilter Filter { set => _stage.Mode = value; }

    /// <summary>How long the samples waiting at the device play for.</summary>
    public double QueuedMs => _queuedSamples * 1000.0 / OutputStage.SampleRate;

    /// <summary>Frames of samples dropped because the queue was already long.</summary>
    public int Dropped { get; private set; }

    /// <summary>The loudest sample, after the volume, in the last buffer handed to the device.</summary>
    public int Peak { get; private set; }

    /// <summary>
    /// One game frame: the step's sound events go to the port (a load value names the set
    /// "$01:XXXX", as the converter names them; a set the bank lacks is not loaded), then the chip
    /// runs for the frame and a load asked for meanwhile is met.
    /// </summary>
    public void Frame(IReadOnlyList<SoundEvent> events)
    {
        foreach (var e in events)
        {
            var set = $"$01:{e.Value & 0xFFFF:X4}";
            switch (e.Kind)
            {
                case SoundEventKind.Push: _port.Push((byte)e.Value); break;
                case SoundEventKind.Reset: _port.ResetQueue(); break;
                case SoundEventKind.Load when _bank.HasSet(set): _port.LoadSet(set); break;
                case SoundEventKind.LoadDeferred when _bank.HasSet(set): _port.RequestLoad(set); break;
            }
        }
        _port.Step();
        _port.RunDeferredLoad();
        _made.AddRange(_port.Chip.Dsp.TakeSamples());
    }

    /// <summary>Once a display frame: hands the samples made since the last call to the device.</summary>
    public void Update()
    {
        // Buffers the device has finished with leave the count.
        while (_queued.Count > _output.PendingBufferCount)
        {
            _queuedSamples -= _queued.Dequeue();
        }
        if (_frozen)
        {
            _made.Clear();
            return;
        }
        int made = _made.Count / 2;
        if (_queuedSamples + made > HighMs * OutputStage.SampleRate / 1000)
        {
            _made.Clear();
            Dropped++;
            return;
        }
        int silence = Math.Max(0, (int)(LowMs * OutputStage.SampleRate / 1000) - _queuedSamples - made);
        if (made + silence == 0) return;
        var samples = new short[(silence + made) * 2];
        _made.CopyTo(samples, silence * 2);
        _made.Clear();

        samples = _stage.Process(samples);
        var bytes = new byte[samples.Length * 2];
        Peak = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            var value = (short)(samples[i] * _volume);
            Peak = Math.Max(Peak, Math.Abs((int)value));
            bytes[i * 2] = (byte)value;
            bytes[i * 2 + 1] = (byte)(value >> 8);
        }
        _output.SubmitBuffer(bytes);
        _queued.Enqueue(samples.Length / 2);
        _queuedSamples += samples.Length / 2;
    }

    /// <summary>Frozen, the device pauses and no samples go to it; thawed, it plays on.</summary>
    public void Freeze(bool frozen)
    {
        if (frozen == _frozen) return;
        _frozen = frozen;
        if (frozen) _output.Pause();
        else _output.Resume();
    }

    public void Dispose()
    {
        _output.Stop();
        _output.Dispose();
    }
}
