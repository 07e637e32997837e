namespace Synolor.Core;

/// <summary>
/// The game's single random word. Each draw shifts the word right one bit and, when the bit
/// shifted out is 0, flips the tap bits 0xB400; from 0 the word runs through 65,535 values before
/// it repeats.
/// </summary>
public sealed class Rng(ushort state)
{
    public ushort State { get; set; } = state;

    /// <summary>Advances the word and returns the new one.</summary>
    public ushort Next() => (ushort)Next(out _);

    /// <summary>
    /// Advances the word and returns the new one; <paramref name="leftover"/> is the bit the
    /// shift took out (0 or 1), which callers use as the borrow of a following subtraction.
    /// </summary>
    public int Next(out int leftover)
    {
        leftover = State & 1;
        State = (ushort)(State >> 1 ^ (leftover == 0 ? 0xB400 : 0));
        return State;
    }
}
