namespace Synolor.Core.Sound;

/// <summary>
/// What the game asks of the sound core over one step. A command pushed twice
/// in a row reaches the ports once, but both requests are kept.
/// </summary>
public sealed class SoundQueue
{
    private readonly List<SoundEvent> _events = new();
    private readonly List<SoundEvent> _requested = new();
    /// <summary>
    /// Zero at the start of each step, so a push of command 0 as a step's first reaches only
    /// Requested.
    /// </summary>
    private int _last;

    /// <summary>What reaches the ports this step, repeats dropped.</summary>
    public IReadOnlyList<SoundEvent> Events => _events;

    /// <summary>Everything asked for this step, repeats included.</summary>
    public IReadOnlyList<SoundEvent> Requested => _requested;

    /// <summary>Steps begun since the last reset or load.</summary>
    public int StepsSinceReset { get; private set; }

    public void BeginStep()
    {
        _last = 0;
        _events.Clear();
        _requested.Clear();
        StepsSinceReset++;
    }

    /// <summary>A command byte; the same byte twice in a row is sent once.</summary>
    public void Push(int command)
    {
        // Masked first, so 0x1FF followed by 0xFF counts as a repeat.
        command &= 0xFF;
        _requested.Add(new SoundEvent(SoundEventKind.Push, command));
        if (command == _last)
            return;

        _last = command;
        _events.Add(new SoundEvent(SoundEventKind.Push, command));
    }

    public void PushAll(IEnumerable<int> commands)
    {
        foreach (int command in commands)
            Push(command);
    }

    /// <summary>
    /// Resets and loads are never dropped and leave the last command as it was, so a repeat across
    /// them is still dropped.
    /// </summary>
    public void Reset()
    {
        _requested.Add(new SoundEvent(SoundEventKind.Reset, 0));
        _events.Add(new SoundEvent(SoundEventKind.Reset, 0));
        StepsSinceReset = 0;
    }

    public void Load(int list)
    {
        _requested.Add(new SoundEvent(SoundEventKind.Load, list));
        _events.Add(new SoundEvent(SoundEventKind.Load, list));
        StepsSinceReset = 0;
    }

    public void LoadDeferred(int list)
    {
        _requested.Add(new SoundEvent(SoundEventKind.LoadDeferred, list));
        _events.Add(new SoundEvent(SoundEventKind.LoadDeferred, list));
        StepsSinceReset = 0;
    }
}
