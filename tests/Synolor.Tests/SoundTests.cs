/*
 * Tests the sound code at three levels: a SoundPort booted on a bank from a freshly written pack,
 * a bare SoundChip running its boot program, and a standalone SoundDsp on its own 64 KiB RAM. Port
 * tests push command bytes, step frames, then check what was sent, chip RAM, output port 0 and DSP
 * registers. DSP tests write registers, run one sample at a time and measure the left channel and
 * voice 0's envelope. Each test builds its own state through Booted or Square, so no state is
 * shared between tests.
 */
using Synolor.Assets.Pack;
using Synolor.Sound;
using Synolor.Stubs;

namespace Synolor.Tests;

public class SoundTests
{
    /// <summary>A booted port on the made-up pack's sound bank.</summary>
    private static SoundPort Booted()
    {
        // A new temp subdirectory per call keeps each test's pack apart.
        var folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pack");
        var writer = new PackWriter(folder);
        MadeUpSound.Write(writer);
        // The pack is finished before Pack.Load reads the same folder.
        writer.Finish("tests", "");
        var port = new SoundPort(SoundBank.Load(Pack.Load(folder)));
        port.Boot();
        return port;
    }

    private static void Frames(SoundPort port, int count)
    {
        for (int i = 0; i < count; i++)
        {
            port.Step();
        }
    }

    [Fact]
    public void BootStartsTheDriverWhichEchoesAndKeysOnACommand()
    {
        var port = Booted();
        Assert.Equal(MadeUpSound.DriverAddress, port.LastStartAddress);
        Assert.Equal(1, port.Chip.Ram[0]);     // the boot's one data byte
        // Drains whatever boot produced, so the final Contains sees only output from the pushed
        // commands.
        port.Chip.Dsp.TakeSamples();
        port.Push(0x41);
        port.Push(0x42);
        Frames(port, 3);
        Assert.Equal(new byte[] { 0x41, 0x42 }, port.Sent.Select(s => s.Command));
        // The driver echoes the last command on port 0; below, $28 is voice 2's ENVX, as voice 0's
        // is $08 (see Play) and voices sit $10 apart.
        Assert.Equal(0x42, port.Chip.PortOut[0]);
        // Voice 2 (0x42 & 7) sounds.
        Assert.NotEqual(0, port.Chip.Dsp.Read(0x28));
        Assert.Contains(port.Chip.Dsp.TakeSamples(), s => Math.Abs((int)s) > 1000);
    }

    [Fact]
    public void ResetQueueReplacesTheQueueWithStop()
    {
        var port = Booted();
        port.Push(0x41);
        Frames(port, 2);
        port.Push(0x43);
        port.Push(0x44);
        port.ResetQueue();
        Frames(port, 3);
        // 0x43 and 0x44 were still queued at the reset, so neither is ever sent; the stop command
        // takes their place.
        Assert.Equal(new byte[] { 0x41, 0x78 }, port.Sent.Select(s => s.Command));
        Assert.Equal(0xFF, port.Chip.Dsp.Read(0x5C));     // every voice keyed off
    }

    [Fact]
    public void LoadSetHandsBackToTheLoaderAndRestartsTheDriver()
    {
        var port = Booted();
        port.Push(0x41);
        Frames(port, 2);
        // LoadSet completes in the call itself: nothing is left pending, and the reloaded data
        // byte is already in RAM.
        port.LoadSet("$01:8171");
        Assert.False(port.LoadPending);
        Assert.Equal(1, port.Chip.Ram[0x3700]);     // the reload's one data byte
        port.Push(0x45);
        Frames(port, 2);
        Assert.Equal(0x45, port.Chip.PortOut[0]);
    }

    [Fact]
    public void RequestedLoadHoldsCommandsUntilItRuns()
    {
        var port = Booted();
        // While the load is pending, pushed commands are held, which is why Sent stays empty;
        // RunDeferredLoad returns true once, then false.
        port.RequestLoad("$01:80FC");
        port.Push(0x41);
        Frames(port, 2);
        Assert.Empty(port.Sent);
        Assert.True(port.RunDeferredLoad());
        Assert.False(port.RunDeferredLoad());
        port.Push(0x46);
        Frames(port, 2);
        Assert.Equal(0x46, port.Chip.PortOut[0]);
    }

    [Theory]
    [InlineData(0, 128)]
    [InlineData(2, 16)]
    public void TimersCountAtTheirRatesAndClearOnRead(int timer, int period)
    {
        // The boot program spins waiting for the main CPU, so the chip can run freely.
        var chip = SoundChip.PowerOn(MadeUpSound.BootProgram);
        chip.Write(0xFA + timer, 4);
        chip.Write(0xF1, 0x80 | (1 << timer));
        // For timer 0: 128 × 4 × 3 + 128 = 1664 clocks, three full counts to the target 4 plus a
        // spare tick, so the counter reads 3 rather than 4.
        var end = chip.Clocks + period * 4 * 3 + period;
        while (chip.Clocks < end)
        {
            chip.Step();
        }
        Assert.Equal(3, chip.Read(0xFD + timer));
        // Reading the counter clears it, so the second read is 0.
        Assert.Equal(0, chip.Read(0xFD + timer));
    }

    /// <summary>
    /// A DSP on its own RAM with voice 0 playing the made-up square wave (32 samples a period)
    /// with the given ADSR, centred and unmuted, echo writes off.
    /// </summary>
    private static (SoundDsp Dsp, byte[] Ram) Square(int pitch, int adsr1 = 0x8F, int adsr2 = 0xE0)
    {
        var ram = new byte[0x10000];
        MadeUpSound.Directory().CopyTo(ram, 0x300);
        MadeUpSound.Samples().CopyTo(ram, 0x1000);
        var dsp = new SoundDsp(ram);
        // $5D = 3 points the directory at page $03, where it was copied; key-on ($4C) comes last,
        // after pitch and ADSR are set.
        foreach (var (reg, value) in new[] { (0x6C, 0x20), (0x5D, 3), (0x0C, 0x7F), (0x1C, 0x7F), (0x00, 0x7F),
                     (0x01, 0x7F), (0x02, pitch & 0xFF), (0x03, pitch >> 8), (0x05, adsr1), (0x06, adsr2), (0x4C, 1) })
        {
            dsp.Write(reg, value);
        }
        return (dsp, ram);
    }

    /// <summary>Runs the DSP for the given samples; returns the left channel and voice 0's ENVX.</summary>
    private static (short[] Left, int[] Envelope) Play(SoundDsp dsp, int samples)
    {
        var left = new short[samples];
        var envelope = new int[samples];
        for (int i = 0; i < samples; i++)
        {
            dsp.Run(SoundDsp.ClocksPerSample);
            // One sample's clocks yield one sample frame; index 0 is the left channel.
            left[i] = dsp.TakeSamples()[0];
            envelope[i] = dsp.Read(0x08);
        }
        return (left, envelope);
    }

    /// <summary>
    /// Needs at least one sample; one sample gives 0.
    /// </summary>
    private static int SignChanges(short[] s) =>
        Enumerable.Range(1, s.Length - 1).Count(i => (s[i - 1] < 0) != (s[i] < 0));

    [Theory]
    [InlineData(0x1000, 200)]
    [InlineData(0x0800, 100)]
    public void ALoopingSampleSoundsAtItsPitch(int pitch, int halfPeriods)
    {
        var (dsp, _) = Square(pitch);
        var (left, _) = Play(dsp, 3200 + 100);
        // A 32-sample period at $1000 is 1 kHz: 200 sign changes in 3,200 samples.
        Assert.InRange(SignChanges(left[100..]), halfPeriods - 2, halfPeriods + 2);
    }

    [Fact]
    public void TheEnvelopeAttacksDecaysToTheSustainLevelAndKeyOffReleases()
    {
        // Attack rate 10 (20 samples a step of 32), decay rate 5, sustain level 3, no sustain fall.
        var (dsp, _) = Square(0x1000, 0x80 | 0x50 | 10, 0x60);
        var (left, envelope) = Play(dsp, 4000);
        int peak = Array.IndexOf(envelope, 0x7F);
        // 2048 / 32 = 64 attack steps at 20 samples each is 1280 samples.
        Assert.InRange(peak, 1200, 1320);
        Assert.True(envelope[..peak].Zip(envelope[1..(peak + 1)]).All(p => p.First <= p.Second));
        // Sustain level 3 stops the decay once the envelope is between $300 and $3FF, which ENVX
        // (its top seven bits) shows as $30–$3F.
        Assert.InRange(envelope[^1], 0x30, 0x3F);
        Assert.Contains(left[3000..], s => Math.Abs((int)s) > 4000);

        dsp.Write(0x5C, 1);
        var (after, released) = Play(dsp, 300);
        Assert.Equal(0, released[^1]);
        Assert.All(after[^20..], s => Assert.Equal(0, s));
    }

    [Fact]
    public void MuteSilencesTheOutput()
    {
        var (dsp, _) = Square(0x1000);
        Play(dsp, 100);
        // $60 is $20 (echo writes off, as Square set) plus $40 (mute).
        dsp.Write(0x6C, 0x60);
        var (left, _) = Play(dsp, 100);
        Assert.All(left, s => Assert.Equal(0, s));
        // Muting silences output only; the voice's envelope keeps running.
        Assert.NotEqual(0, dsp.Read(0x08));
    }

    [Fact]
    public void EchoRepeatsASoundAfterItsDelay()
    {
        // The noise burst (sample 3) ends after 128 samples; with echo on, a 2 KiB buffer (512
        // samples) brings it back.
        int Late(bool echo)
        {
            var (dsp, _) = Square(0x1000);
            // ESA $80 puts the buffer at $8000, clear of the directory and samples; $6C = 0 clears
            // Square's echo-write-off bit, and key-on is written again to restart voice 0 on
            // sample 3.
            foreach (var (reg, value) in new[] { (0x04, 3), (0x4D, echo ? 1 : 0), (0x6D, 0x80), (0x7D, 1),
                         (0x0F, 0x7F), (0x2C, 0x7F), (0x3C, 0x7F), (0x6C, 0x00), (0x4C, 1) })
            {
                dsp.Write(reg, value);
            }
            var (left, _) = Play(dsp, 800);
            // The window opens after the 128-sample burst and covers the echo at 512.
            return left[500..800].Max(s => Math.Abs((int)s));
        }
        Assert.Equal(0, Late(false));
        Assert.True(Late(true) > 1000);
    }
}
