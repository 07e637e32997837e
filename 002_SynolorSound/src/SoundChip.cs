namespace Synolor.Sound;

/// <summary>
/// The sound unit around the <see cref="Spc700"/>: 64 KiB of audio RAM, the 64-byte boot program at
/// $FFC0, the register block at $F0-$FF (control, DSP address and data, the four ports, three
/// timers) and the <see cref="SoundDsp"/>. Clocked at 1,024,000 a second; the DSP makes one stereo
/// sample every 32 clocks.
/// </summary>
public sealed class SoundChip : ISpcBus
{
    /// <summary>Sound chip clocks a second.</summary>
    public const int ClockRate = 1024000;

    /// <summary>Where the boot program sits while control bit 7 is set.</summary>
    private const int BootBase = 0xFFC0;

    /// <summary>The 64 KiB audio RAM; the DSP reads samples and the echo buffer from it.</summary>
    public byte[] Ram { get; } = new byte[0x10000];

    /// <summary>The main CPU's writes, read by the program at $F4-$F7.</summary>
    public byte[] PortIn { get; } = new byte[4];

    /// <summary>The program's writes to $F4-$F7, read by the main CPU.</summary>
    public byte[] PortOut { get; } = new byte[4];

    /// <summary>Clocks run since power-on.</summary>
    public long Clocks { get; private set; }

    public Spc700 Cpu { get; }

    public SoundDsp Dsp { get; }

    private readonly byte[] _bootRom;

    /// <summary>Control ($F1) bit 7: the boot program hides the RAM at $FFC0-$FFFF.</summary>
    private bool _bootMapped = true;

    private int _dspAddress;

    private readonly Timer[] _timers = { new(128), new(128), new(16) };

    private SoundChip(byte[] bootRom)
    {
        _bootRom = bootRom;
        Cpu = new Spc700(this);
        Dsp = new SoundDsp(Ram);
    }

    /// <summary>
    /// Powers the unit on with the boot program mapped and the ports clear; the CPU starts at the
    /// boot program's reset vector, its last two bytes.
    /// </summary>
    public static SoundChip PowerOn(byte[] bootRom)
    {
        var chip = new SoundChip(bootRom);
        chip.Cpu.Pc = bootRom[62] | (bootRom[63] << 8);
        return chip;
    }

    /// <summary>Runs one instruction, and the timers and DSP for its clocks.</summary>
    public void Step()
    {
        int cycles = Cpu.Step();
        Clocks += cycles;
        foreach (var timer in _timers)
        {
            timer.Run(cycles);
        }
        Dsp.Run(cycles);
    }

    public int Read(int addr)
    {
        if (addr >= 0xF0 && addr <= 0xFF)
        {
            switch (addr)
            {
                case 0xF2: return _dspAddress;
                case 0xF3: return Dsp.Read(_dspAddress & 0x7F);
                case 0xF4: case 0xF5: case 0xF6: case 0xF7: return PortIn[addr - 0xF4];
                case 0xF8: case 0xF9: return Ram[addr];
                case 0xFD: case 0xFE: case 0xFF: return _timers[addr - 0xFD].TakeOutput();
                // Test, control and the timer targets read back as 0.
                default: return 0;
            }
        }
        if (addr >= BootBase && _bootMapped)
        {
            return _bootRom[addr - BootBase];
        }
        return Ram[addr];
    }

    public void Write(int addr, int data)
    {
        // Writes to the registers land in the RAM beneath as well, and writes to $FFC0-$FFFF in
        // the RAM under the boot program.
        Ram[addr] = (byte)data;
        switch (addr)
        {
            case 0xF1:
                for (int i = 0; i < 3; i++)
                {
                    _timers[i].Enable((data & (1 << i)) != 0);
                }
                if ((data & 0x10) != 0)
                {
                    PortIn[0] = PortIn[1] = 0;
                }
                if ((data & 0x20) != 0)
                {
                    PortIn[2] = PortIn[3] = 0;
                }
                _bootMapped = (data & 0x80) != 0;
                break;
            case 0xF2: _dspAddress = data; break;
            case 0xF3:
                // $80-$FF only mirror the registers for reading.
                if (_dspAddress < 0x80)
                {
                    Dsp.Write(_dspAddress, data);
                }
                break;
            case 0xF4: case 0xF5: case 0xF6: case 0xF7: PortOut[addr - 0xF4] = (byte)data; break;
            case 0xFA: case 0xFB: case 0xFC: _timers[addr - 0xFA].Target = data; break;
        }
    }

    /// <summary>
    /// One timer: a divider (128 clocks for 8 kHz, 16 for 64 kHz), then a stage counting up to the
    /// target (0 meaning 256), which bumps a 4-bit output that a read clears.
    /// </summary>
    private sealed class Timer
    {
        private readonly int _period;
        private bool _enabled;
        private int _divider;
        private int _stage;
        private int _output;

        public int Target;

        public Timer(int period) => _period = period;

        /// <summary>Turning a timer on restarts its stage and clears its output.</summary>
        public void Enable(bool on)
        {
            if (on && !_enabled)
            {
                _stage = 0;
                _output = 0;
            }
            _enabled = on;
        }

        public void Run(int clocks)
        {
            // The divider runs whether or not the timer is on.
            _divider += clocks;
            while (_divider >= _period)
            {
                _divider -= _period;
                if (!_enabled)
                {
                    continue;
                }
                _stage = (_stage + 1) & 0xFF;
                if (_stage == (Target & 0xFF))
                {
                    _stage = 0;
                    _output = (_output + 1) & 0xF;
                }
            }
        }

        public int TakeOutput()
        {
            int value = _output;
            _output = 0;
            return value;
        }
    }
}
