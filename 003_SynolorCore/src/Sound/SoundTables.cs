namespace Synolor.Core.Sound;

/// <summary>
/// The stage and set values under scene signals at or above 8, keyed the way
/// the arbiter receives them.
/// </summary>
/// <remarks>
/// Read from $40A8, $4690 (stage) and $4690 (set). Commands r2..r4 are their
/// three arguments. Each table is a table of ASCII digits finishing in $FE,
/// taken to the ended signal 27; $47C8's fifteen entries and $713A's five are
/// all there are for the scene script to request.
/// </remarks>
public sealed record SoundTables(
    IReadOnlyList<(int Song, int Sfx, int Voice)> Stages,
    IReadOnlyDictionary<int, int> ScriptSets,
    IReadOnlyList<(int Song, int Sfx, int Voice)> Songs)
{
    /// <summary>
    /// Empty tables with no stages, songs or script sets, so any indexed lookup into Stages or
    /// Songs is out of range.
    /// </summary>
    public static SoundTables None { get; } = new(
        Array.Empty<(int Song, int Sfx, int Voice)>(),
        new Dictionary<int, int>(),
        Array.Empty<(int Song, int Sfx, int Voice)>());
}
