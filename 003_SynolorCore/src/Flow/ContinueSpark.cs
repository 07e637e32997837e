namespace Synolor.Core.Flow;

/// <summary>
/// Scripted input for the attract game.
/// </summary>
/// <param name="Input">Controller states with their hold counts.</param>
public sealed record DemoRecording(int Stage, int RapidFire, int Difficulty, ushort Random, ushort Clock, IReadOnlyList<ushort> Slots, IReadOnlyList<(Player.Pad Pad, int Hold)> Input)
{
    /// <summary>The first five slots.</summary>
    public IReadOnlyList<ushort> Loadout
    {
        get
        {
            var loadout = new List<ushort>();
            // Take yields fewer than five when Slots is shorter.
            loadout.AddRange(Slots.Take(5));
            return loadout.AsReadOnly();
        }
    }
}

public sealed class DemoPlayer
{
    private int _entry;
    private ushort _left;

    public DemoRecording Recording { get; }
    /// <summary>
    /// True once the last entry is current and its hold is zero; false for empty input.
    /// </summary>
    public bool Finished => _entry == Recording.Input.Count - 1 && Recording.Input[_entry].Hold == 0;

    public DemoPlayer(DemoRecording recording)
    {
        Recording = recording;
        // One extra cycle because Next decrements before reading, so each entry plays for Hold
        // calls.
        _left = (ushort)(Recording.Input.Count > 0 ? Recording.Input[0].Hold + 1 : 0);
    }

    /// <summary>The pad state to feed this cycle.</summary>
    public Player.Pad Next()
    {
        if (--_left == 0 && _entry + 1 < Recording.Input.Count)
        {
            _left = (ushort)Recording.Input[++_entry].Hold;
        }

        // Empty input yields Pad.None.
        return _entry < Recording.Input.Count ? Recording.Input[_entry].Pad : Player.Pad.None;
    }
}
