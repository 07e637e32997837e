namespace Synolor.Sound;

using Synolor.Assets.Pack;

/// <summary>The main CPU's side of the audio conversation: loading the program, then later commands.</summary>
public sealed class SoundPort
{
    /// <summary>The main CPU's frames per second.</summary>
    public const double StepRate = 60.0988;

    /// <summary>Sound chip clocks per frame as a fraction: 1,024,000 clocks a second over 60.0988 frames a second.</summary>
    private const long StepClocksNumerator = 10240000000;
    /// <summary>
    /// Kept as a ratio so each frame end comes out exact: 10,240,000,000 / 600,988 is about
    /// 17,038.6 clocks a frame.
    /// </summary>
    private const long StepClocksDenominator = 600988;

    /// <summary>How many sound chip clocks one answer may take before the program counts as hung.</summary>
    private const long EchoTimeout = 2048000;

    /// <summary>The clocks run on after each answer before the main CPU goes on.</summary>
    private const int MainCpuLatency = 12;

    public SoundChip Chip { get; }
    /// <summary>
    /// Each command SendFrame writes to port 0, with the frame count it went out on; rewrites while
    /// waiting for an echo are not listed.
    /// </summary>
    public List<(long Step, byte Command)> Sent { get; } = new();

    /// <summary>The address the last upload starts at. Null until a set is loaded.</summary>
    public int? LastStartAddress { get; private set; }
    private readonly SoundBank _bank;

    /// <summary>Marks a program load in progress: no commands go out meanwhile.</summary>
    private const byte LoadPendingMark = 255;

    /// <summary>
    /// _pending holds this mark, zero for nothing outstanding, or the last command still waiting
    /// for its echo.
    /// </summary>
    public bool LoadPending => _pending == LoadPendingMark;
    /// <summary>
    /// Indexed by bytes, so _read and _write wrap on their own; at most 255 commands fit, since
    /// equal indices mean empty.
    /// </summary>
    private readonly byte[] _ring = new byte[256];
    private byte _read, _write;
    private int _pending;
    private int _waitCount;
    private string? _deferredSet;

    private long _steps;

    public long Steps => _steps;

    public SoundPort(SoundBank bank)
    {
        _bank = bank;
        Chip = SoundChip.PowerOn(bank.BootRom);
    }

    /// <summary>
    /// Loads the program: waits for the boot ROM's go-ahead, sends one address and counter byte per block,
    /// then every data byte behind a bumped counter — and finally the start address with a command byte of zero.
    /// </summary>
    public void Boot()
    {
        var blocks = _bank.Set(_bank.File.BootSet);

        // The boot ROM's pair on ports 0 and 1 has to appear before anything is written.
        WaitFor(() => Chip.PortOut[0] == 0xAA && Chip.PortOut[1] == 0xBB);
        Chip.PortIn[1] = 1;
        Chip.PortIn[0] = 0xCC;
        WaitEcho(0xCC);

        Chip.PortIn[0] = 0;
        WaitEcho(0);

        // Starting the counter at 1 makes the first block's kick byte 2.
        SendBlocks(blocks, 1);
    }

    /// <summary>
    /// Loads a different program over the running one: asks the running program to hand back to the loader,
    /// then uploads the set as at boot. Commands hold while it runs.
    /// </summary>
    public void LoadSet(string set)
    {
        // The mark holds SendFrame back while the reload runs; zero afterwards drops any command
        // still waiting for its echo.
        _pending = LoadPendingMark;
        Reload(set);
        _pending = 0;
    }

    /// <summary>Asks for a program to load later, without waiting; commands hold until then.</summary>
    public void RequestLoad(string set)
    {
        _pending = LoadPendingMark;
        // Nothing loads here; SendFrame returns at once until RunDeferredLoad meets the request.
        _deferredSet = set;
    }

    /// <summary>
    /// Meets a <see cref="RequestLoad"/>, between frames, and says whether there was one.
    /// </summary>
    public bool RunDeferredLoad()
    {
        // The mark with no set name, as LoadSet leaves it, is not a deferred request.
        if (_pending != LoadPendingMark || _deferredSet == null)
        {
            return false;
        }
        Reload(_deferredSet);
        _deferredSet = null;
        _read = _write = 0;
        _pending = 0;
        return true;
    }

    private void Reload(string set)
    {
        var blocks = _bank.Set(set);
        // Empties the queue, so commands pushed before a reload never reach the new program.
        _read = _write = 0;

        Chip.PortIn[0] = 0x78;
        WaitEcho(0x78);

        Chip.PortIn[0] = 0xFF;
        // Port 0 is written again after every step until the running program answers 0xFF.
        WaitFor(() => Chip.PortOut[0] == 0xFF, () => Chip.PortIn[0] = 0xFF);

        Chip.PortIn[2] = 0;
        Chip.PortIn[3] = 0x37;
        Chip.PortIn[1] = 1;
        Chip.PortIn[0] = 0xCC;
        WaitEcho(0xCC);

        Chip.PortIn[0] = 0;
        WaitEcho(0);

        SendBlocks(blocks, 1);
    }

    /// <summary>
    /// Needs at least one block: the last block's destination is the start address. Each block puts
    /// its address on ports 2 and 3, a nonzero port 1, and a kick byte two past the last echoed
    /// counter; data bytes then count from 0 and wrap at 256. After data counters 0, 1, 2 the next
    /// kick or the go byte is 4.
    /// </summary>
    private void SendBlocks(List<SoundBank.Block> blocks, int counter)
    {
        foreach (var block in blocks)
        {
            Chip.PortIn[2] = (byte)block.Destination;
            Chip.PortIn[3] = (byte)(block.Destination >> 8);
            Chip.PortIn[1] = 1;
            Chip.PortIn[0] = (byte)(counter + 1);
            WaitEcho((byte)(counter + 1));
            counter = 0;

            foreach (var b in block.Data)
            {
                Chip.PortIn[1] = b;
                Chip.PortIn[0] = (byte)counter;
                WaitEcho((byte)counter);
                counter = (counter + 1) & 0xFF;
            }
        }

        var start = blocks[^1].Destination;
        // Handlers run before the go byte goes out, while the uploaded program has not started.
        UploadFinished?.Invoke(start);
        Chip.PortIn[2] = (byte)start;
        Chip.PortIn[3] = (byte)(start >> 8);
        var go = (byte)(counter + 1);
        // Port 1 at zero, unlike the 1 before each block, makes this the last kick: the program
        // starts at the address on ports 2 and 3.
        Chip.PortIn[1] = 0;
        Chip.PortIn[0] = go;
        WaitEcho(go);
        Chip.PortIn[0] = 0;
        LastStartAddress = start;
        // Frame timing restarts here, so the upload's clocks are not charged to the frames that
        // follow.
        _uploadEnd = Chip.Clocks;
        _stepsSinceUpload = 0;
    }

    /// <summary>The chip's clock when the last upload ended, and the frames stepped since: frames are timed from there.</summary>
    private long _uploadEnd;
    private long _stepsSinceUpload;

    /// <summary>Fires at the end of each upload with the address the program starts at.</summary>
    public Action<int>? UploadFinished;

    private void WaitEcho(byte value) => WaitFor(() => Chip.PortOut[0] == value);

    private void WaitFor(Func<bool> done, Action? eachPass = null)
    {
        // EchoTimeout is two seconds at 1,024,000 clocks a second; the check comes before each
        // step, so a wait can run one step past it.
        var deadline = Chip.Clocks + EchoTimeout;
        while (!done())
        {
            if (Chip.Clocks > deadline)
            {
                throw new InvalidOperationException(
                    $"the sound program did not answer (pc ${Chip.Cpu.Pc:X4}, port 0 ${Chip.PortOut[0]:X2})");
            }
            Chip.Step();
            eachPass?.Invoke();
        }

        // The handshake answers from the program's own loop, a turn after the value goes up: finishing there
        // leaves the port in its old state and the next wait returns in place. Run that turn out before going on.
        long settled = Chip.Clocks + MainCpuLatency;
        while (Chip.Clocks < settled)
        {
            Chip.Step();
            eachPass?.Invoke();
        }
    }

    /// <summary>
    /// When full, the oldest command is dropped: with 255 queued, a push moves _read on.
    /// </summary>
    public void Push(byte command)
    {
        _ring[_write++] = command;
        if (_write == _read)
        {
            _read++;
        }
    }

    public void ResetQueue()
    {
        // Replaces whatever is queued with 0x78 as the single next command.
        _ring[0] = 0x78;
        _read = 0;
        _write = 1;
    }

    /// <summary>
    /// Byte arithmetic counts across the wrap: _write 2 and _read 250 give 8.
    /// </summary>
    public int Queued { get { return (byte)(_write - _read); } }
    public void SendFrame()
    {
        // One command a frame, and only once the program has echoed the one before; a load in progress holds
        // them all.
        if (_pending == LoadPendingMark)
        {
            return;
        }
        if (_pending != 0)
        {
            // Still no echo: the command is written again on frames 4, 8, … 60 of the wait and
            // dropped on the 64th.
            if (Chip.PortOut[0] != _pending)
            {
                if (++_waitCount >= 64)
                {
                    // The command is never echoed: give it up rather than hold the queue for good.
                    _pending = 0;
                    _waitCount = 0;
                    return;
                }
                if ((_waitCount & 3) == 0)
                {
                    Chip.PortIn[0] = (byte)_pending;
                    Chip.PortIn[1] = 0x00;
                }
                return;
            }
            _waitCount = 0;
            _pending = 0;
        }
        if (_read == _write)
        {
            return;
        }
        var value = _ring[_read++];
        // A command of zero leaves nothing to wait for, so the next one goes out on the following
        // frame.
        _pending = value;
        Chip.PortIn[0] = value;
        Sent.Add((_steps, value));
    }

    /// <summary>One frame: sends the next command, then runs the sound chip to the frame's end.</summary>
    public void Step()
    {
        // The command goes out before the chip runs, so the chip sees it within this frame.
        SendFrame();
        _steps++;
        _stepsSinceUpload++;
        // Each frame end comes from the whole count since the upload, so fractions never pile up:
        // frames 1, 2 and 3 end 17,038, 34,077 and 51,115 clocks after it. The product fits a long
        // for about 900 million frames.
        RunTo(_uploadEnd + _stepsSinceUpload * StepClocksNumerator / StepClocksDenominator);
    }

    /// <summary>Runs the sound chip until its clock reaches the given count.</summary>
    public void RunTo(long clocks)
    {
        // Does nothing when the chip is already at or past the target.
        while (Chip.Clocks < clocks)
        {
            Chip.Step();
        }
    }
}
