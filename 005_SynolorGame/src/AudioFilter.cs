namespace Synolor.Game;

/// <summary>The audio output filter choices.</summary>
public enum AudioFilter
{
    /// <summary>
    /// Off is zero, so default(AudioFilter) is Off.
    /// </summary>
    Off,
    Clear,
    Wide
}
