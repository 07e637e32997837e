namespace Synolor.Core.Sound;

/// <summary>
/// The sound code's queue, recorded. On the console the sound core reads most
/// of it from RAM, so what reaches the ports is a writer's reading of it; this
/// keeps the writes themselves.
/// </summary>
public readonly record struct SoundEvent(SoundEventKind Kind, int Value)
{
    /// <summary>
    /// Pushes print as a byte and loads as a word. Every other kind prints as defer.
    /// </summary>
    public override string ToString() =>
        Kind switch
        {
            SoundEventKind.Push => $"push {Value:X2}",
            SoundEventKind.Reset => "reset",
            SoundEventKind.Load => $"load {Value:X4}",
            _ => $"defer {Value:X4}",
        };
}
