namespace Synolor.Sound;

/// <summary>
/// The sound unit's DSP: eight voices playing BRR samples from the audio RAM, each with its pitch,
/// envelope (ADSR or GAIN) and stereo volume, plus noise, pitch modulation and the echo with its
/// 8-tap FIR filter and feedback. One stereo 16-bit sample every 32 clocks, 32,000 a second.
/// </summary>
/// <remarks>
/// Registers, per voice x at $x0-$x9: VOL left/right, PITCH low/high (14 bits, $1000 plays at
/// the sample's own rate), SRCN, ADSR1, ADSR2, GAIN, ENVX, OUTX. Global: MVOL $0C/$1C, EVOL
/// $2C/$3C, KON $4C, KOF $5C, FLG $6C (reset, mute, echo write off, noise rate), ENDX $7C, EFB $0D,
/// PMON $2D, NON $3D, EON $4D, DIR $5D, ESA $6D, EDL $7D and the FIR taps at $xF.
/// </remarks>
public sealed class SoundDsp
{
    /// <summary>Sound chip clocks per output sample.</summary>
    public const int ClocksPerSample = 32;

    private const int Kon = 0x4C, Kof = 0x5C, Flg = 0x6C, Endx = 0x7C;
    private const int Efb = 0x0D, Pmon = 0x2D, Non = 0x3D, Eon = 0x4D, Dir = 0x5D, Esa = 0x6D, Edl = 0x7D;

    /// <summary>
    /// The sample periods of the 32 envelope and noise rates; rate 0 never steps, rate 31 every
    /// sample.
    /// </summary>
    private static readonly int[] RatePeriods =
    {
        0, 2048, 1536, 1280, 1024, 768, 640, 512, 384, 320, 256, 192, 160, 128, 96, 80,
        64, 48, 40, 32, 24, 20, 16, 12, 10, 8, 6, 5, 4, 3, 2, 1,
    };

    /// <summary>
    /// The four interpolation weights for each of 256 positions between two samples, from a bell
    /// curve over the four nearest samples, each set summing to just under 2048.
    /// </summary>
    private static readonly int[,] Weights = MakeWeights();

    private static int[,] MakeWeights()
    {
        var table = new int[256, 4];
        const double Sigma = 0.63;
        for (int f = 0; f < 256; f++)
        {
            double x = f / 256.0;
            // Distances from the point played to the oldest, older, newer and newest sample.
            double[] d = { 1 + x, x, 1 - x, 2 - x };
            var w = d.Select(v => Math.Exp(-v * v / (2 * Sigma * Sigma))).ToArray();
            double sum = w.Sum();
            for (int k = 0; k < 4; k++)
            {
                table[f, k] = (int)Math.Round(2040 * w[k] / sum);
            }
        }
        return table;
    }

    private readonly byte[] _ram;
    private readonly byte[] _regs = new byte[128];
    private readonly Voice[] _voices = Enumerable.Range(0, 8).Select(_ => new Voice()).ToArray();
    private readonly List<short> _samples = new();

    /// <summary>Voices keyed on by KON writes since the last sample.</summary>
    private int _keyOn;
    private int _clocks;
    private long _sampleCount;
    private int _noise = 0x4000;
    private int _echoOffset;
    private readonly int[] _firLeft = new int[8], _firRight = new int[8];
    private int _firPos;

    public SoundDsp(byte[] ram)
    {
        _ram = ram;
        // At power-on the voices are held in reset, muted, with echo writes off.
        _regs[Flg] = 0xE0;
    }

    /// <summary>Register reads; $80-$FF mirror $00-$7F.</summary>
    public int Read(int address) => _regs[address & 0x7F];

    public void Write(int address, int data)
    {
        address &= 0x7F;
        _regs[address] = (byte)data;
        if (address == Kon)
        {
            _keyOn |= data;
        }
        else if (address == Endx)
        {
            // Any write clears the end flags.
            _regs[Endx] = 0;
        }
    }

    /// <summary>
    /// Hands over every sample made since the last call, left and right interleaved, and forgets
    /// them.
    /// </summary>
    public short[] TakeSamples()
    {
        var samples = _samples.ToArray();
        _samples.Clear();
        return samples;
    }

    /// <summary>Runs the DSP for the given clocks, making a sample each time 32 have passed.</summary>
    public void Run(int clocks)
    {
        _clocks += clocks;
        while (_clocks >= ClocksPerSample)
        {
            _clocks -= ClocksPerSample;
            MakeSample();
        }
    }

    private bool Ticks(int rate) => rate != 0 && _sampleCount % RatePeriods[rate] == 0;

    private void MakeSample()
    {
        int flg = _regs[Flg];
        if (Ticks(flg & 0x1F))
        {
            int feedback = ((_noise << 13) ^ (_noise << 14)) & 0x4000;
            _noise = feedback | (_noise >> 1);
        }

        int mainLeft = 0, mainRight = 0, echoLeft = 0, echoRight = 0;
        int previousOutput = 0;
        for (int v = 0; v < 8; v++)
        {
            var voice = _voices[v];
            int bit = 1 << v;
            int b = v << 4;

            if ((_keyOn & bit) != 0)
            {
                KeyOn(voice, v);
                _regs[Endx] &= (byte)~bit;
            }
            if ((_regs[Kof] & bit) != 0 || (flg & 0x80) != 0)
            {
                voice.Mode = EnvelopeMode.Release;
            }
            if ((flg & 0x80) != 0)
            {
                voice.Envelope = 0;
            }

            int pitch = (_regs[b + 2] | (_regs[b + 3] << 8)) & 0x3FFF;
            if (v > 0 && (_regs[Pmon] & bit) != 0)
            {
                pitch = Math.Clamp(pitch + (((previousOutput >> 5) * pitch) >> 10), 0, 0x3FFF);
            }

            int sample;
            if ((_regs[Non] & bit) != 0)
            {
                sample = (short)(_noise << 1);
            }
            else
            {
                int i = voice.Position >> 12;
                int f = (voice.Position >> 4) & 0xFF;
                var h = voice.History;
                sample = Clamp16((Weights[f, 0] * h[i] + Weights[f, 1] * h[i + 1]
                    + Weights[f, 2] * h[i + 2] + Weights[f, 3] * h[i + 3]) >> 11);
            }

            StepEnvelope(voice, b);
            int output = ((sample * voice.Envelope) >> 11) & ~1;
            previousOutput = output;
            _regs[b + 8] = (byte)(voice.Envelope >> 4);
            _regs[b + 9] = (byte)(output >> 8);

            int left = (output * (sbyte)_regs[b]) >> 7;
            int right = (output * (sbyte)_regs[b + 1]) >> 7;
            mainLeft = Clamp16(mainLeft + left);
            mainRight = Clamp16(mainRight + right);
            if ((_regs[Eon] & bit) != 0)
            {
                echoLeft = Clamp16(echoLeft + left);
                echoRight = Clamp16(echoRight + right);
            }

            voice.Position += pitch;
            if (voice.Position >= 0x10000)
            {
                voice.Position -= 0x10000;
                NextBlock(voice, v);
            }
        }
        _keyOn = 0;

        // Echo: the stereo sample written one buffer length ago goes through the FIR filter; the
        // result is heard at EVOL and written back at EFB with the voices' echo sends.
        int address = ((_regs[Esa] << 8) + _echoOffset) & 0xFFFF;
        _firPos = (_firPos + 1) & 7;
        _firLeft[_firPos] = ReadEcho(address) >> 1;
        _firRight[_firPos] = ReadEcho(address + 2) >> 1;
        int firLeft = 0, firRight = 0;
        for (int k = 0; k < 8; k++)
        {
            // Tap C0 ($0F) weighs the oldest sample, C7 ($7F) the newest.
            int tap = (sbyte)_regs[(k << 4) | 0xF];
            int at = (_firPos + 1 + k) & 7;
            firLeft += _firLeft[at] * tap;
            firRight += _firRight[at] * tap;
        }
        firLeft = Clamp16(firLeft >> 6);
        firRight = Clamp16(firRight >> 6);

        if ((flg & 0x20) == 0)
        {
            WriteEcho(address, Clamp16(echoLeft + ((firLeft * (sbyte)_regs[Efb]) >> 7)) & ~1);
            WriteEcho(address + 2, Clamp16(echoRight + ((firRight * (sbyte)_regs[Efb]) >> 7)) & ~1);
        }
        _echoOffset += 4;
        // EDL counts 2 KiB steps; 0 leaves a single 4-byte sample.
        if (_echoOffset >= Math.Max((_regs[Edl] & 0xF) << 11, 4))
        {
            _echoOffset = 0;
        }

        int outLeft = Clamp16(((mainLeft * (sbyte)_regs[0x0C]) >> 7) + ((firLeft * (sbyte)_regs[0x2C]) >> 7));
        int outRight = Clamp16(((mainRight * (sbyte)_regs[0x1C]) >> 7) + ((firRight * (sbyte)_regs[0x3C]) >> 7));
        if ((flg & 0x40) != 0)
        {
            outLeft = outRight = 0;
        }
        _samples.Add((short)outLeft);
        _samples.Add((short)outRight);
        _sampleCount++;
    }

    /// <summary>Starts a voice at its sample's start address from the directory, envelope at 0.</summary>
    private void KeyOn(Voice voice, int v)
    {
        int entry = (_regs[Dir] << 8) + (_regs[(v << 4) + 4] << 2);
        voice.Address = _ram[entry & 0xFFFF] | (_ram[(entry + 1) & 0xFFFF] << 8);
        voice.Position = 0;
        voice.Envelope = 0;
        voice.Mode = EnvelopeMode.Attack;
        Array.Clear(voice.History);
        Decode(voice);
    }

    /// <summary>
    /// Leaves the block just played: after an end block the voice goes to the loop address from the
    /// directory and sets its ENDX bit, and without the loop flag it falls silent.
    /// </summary>
    private void NextBlock(Voice voice, int v)
    {
        int header = _ram[voice.Address];
        if ((header & 1) != 0)
        {
            _regs[Endx] |= (byte)(1 << v);
            int entry = (_regs[Dir] << 8) + (_regs[(v << 4) + 4] << 2) + 2;
            voice.Address = _ram[entry & 0xFFFF] | (_ram[(entry + 1) & 0xFFFF] << 8);
            if ((header & 2) == 0)
            {
                voice.Mode = EnvelopeMode.Release;
                voice.Envelope = 0;
            }
        }
        else
        {
            voice.Address = (voice.Address + 9) & 0xFFFF;
        }
        Decode(voice);
    }

    /// <summary>
    /// Decodes the 9-byte BRR block at the voice's address into its history, behind the last three
    /// samples of the block before. Header: shift in bits 4-7, filter in bits 2-3, loop, end.
    /// </summary>
    private void Decode(Voice voice)
    {
        var h = voice.History;
        h[0] = h[16];
        h[1] = h[17];
        h[2] = h[18];
        int header = _ram[voice.Address];
        int shift = header >> 4;
        int filter = (header >> 2) & 3;
        // The history works in 15 bits; the buffer holds each sample doubled to 16.
        int p1 = h[18] >> 1, p2 = h[17] >> 1;
        for (int i = 0; i < 16; i++)
        {
            int data = _ram[(voice.Address + 1 + (i >> 1)) & 0xFFFF];
            int nibble = (i & 1) == 0 ? data >> 4 : data & 0xF;
            nibble = (nibble ^ 8) - 8;
            // Shifts past 12 keep only the sign.
            int s = shift <= 12 ? (nibble << shift) >> 1 : (nibble < 0 ? -2048 : 0);
            switch (filter)
            {
                case 1: s += p1 + (-p1 >> 4); break;
                case 2: s += (p1 << 1) + ((-p1 * 3) >> 5) - p2 + (p2 >> 4); break;
                case 3: s += (p1 << 1) + ((-p1 * 13) >> 6) - p2 + ((p2 * 3) >> 4); break;
            }
            s = (short)(Clamp16(s) << 1) >> 1;
            p2 = p1;
            p1 = s;
            h[3 + i] = (short)(s << 1);
        }
    }

    /// <summary>
    /// One envelope step at the mode's rate. ADSR: attack adds 32 (1024 at rate 31), decay and
    /// sustain fall exponentially, decay giving way to sustain at the level in ADSR2. GAIN: a direct
    /// level, or linear or exponential falls and linear or bent rises. Release falls 8 a sample.
    /// </summary>
    private void StepEnvelope(Voice voice, int b)
    {
        int e = voice.Envelope;
        if (voice.Mode == EnvelopeMode.Release)
        {
            voice.Envelope = Math.Max(e - 8, 0);
            return;
        }

        int adsr1 = _regs[b + 5], adsr2 = _regs[b + 6];
        int rate;
        if ((adsr1 & 0x80) != 0)
        {
            if (voice.Mode == EnvelopeMode.Decay && (e >> 8) == (adsr2 >> 5))
            {
                voice.Mode = EnvelopeMode.Sustain;
            }
            switch (voice.Mode)
            {
                case EnvelopeMode.Attack:
                    rate = ((adsr1 & 0xF) << 1) + 1;
                    e += rate == 31 ? 1024 : 32;
                    break;
                case EnvelopeMode.Decay:
                    rate = (((adsr1 >> 4) & 7) << 1) + 16;
                    e -= ((e - 1) >> 8) + 1;
                    break;
                default:
                    rate = adsr2 & 0x1F;
                    e -= ((e - 1) >> 8) + 1;
                    break;
            }
        }
        else
        {
            int gain = _regs[b + 7];
            if ((gain & 0x80) == 0)
            {
                rate = 31;
                e = (gain & 0x7F) << 4;
            }
            else
            {
                rate = gain & 0x1F;
                switch ((gain >> 5) & 3)
                {
                    case 0: e -= 32; break;
                    case 1: e -= ((e - 1) >> 8) + 1; break;
                    case 2: e += 32; break;
                    default: e += e < 0x600 ? 32 : 8; break;
                }
            }
        }

        if (!Ticks(rate))
        {
            return;
        }
        if (e > 0x7FF)
        {
            e = 0x7FF;
            if (voice.Mode == EnvelopeMode.Attack)
            {
                voice.Mode = EnvelopeMode.Decay;
            }
        }
        voice.Envelope = Math.Max(e, 0);
    }

    private int ReadEcho(int address) =>
        (short)(_ram[address & 0xFFFF] | (_ram[(address + 1) & 0xFFFF] << 8));

    private void WriteEcho(int address, int value)
    {
        _ram[address & 0xFFFF] = (byte)value;
        _ram[(address + 1) & 0xFFFF] = (byte)(value >> 8);
    }

    private static int Clamp16(int v) => Math.Clamp(v, short.MinValue, short.MaxValue);

    private enum EnvelopeMode { Attack, Decay, Sustain, Release }

    private sealed class Voice
    {
        /// <summary>The BRR block being played.</summary>
        public int Address;
        /// <summary>Bits 12-15: the sample within the block; bits 4-11: the point between samples.</summary>
        public int Position;
        /// <summary>The last three samples of the block before, then the 16 of this block.</summary>
        public readonly short[] History = new short[19];
        public int Envelope;
        public EnvelopeMode Mode = EnvelopeMode.Release;
    }
}
