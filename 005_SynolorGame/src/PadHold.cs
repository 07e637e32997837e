using Synolor.Core.Player;

namespace Synolor.Game;

/// <summary>The stage's own pad through the menu's eyes: whatever the menu said about
/// a direction is suppressed until the player lets go, then passed through
/// unchanged.</summary>
public struct PadHold
{
    private Pad _held;

    public void Hold(Pad word)
    {
        _held |= word;
    }

    /// <summary>The word for the stage, with the directions the menu held taken out;
    /// a direction lets go when the word no longer names it.</summary>
    public Pad Apply(Pad word)
    {
        // Held bits missing from this word are let go first. For example, with Up held, one frame
        // without Up lets the next Up reach the stage.
        _held &= word;
        return word & ~_held;
    }
}
