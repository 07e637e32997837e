namespace Synolor.Game;

/// <summary>The colour arithmetic one composed menu picture can carry: which span of
/// each row it covers, how many rows of sprites lie behind it, and the fixed back
/// colour for each row.</summary>
public sealed record MenuMath(IReadOnlyList<int[]?> Window, int SubSpritesBefore, Func<int, int> Fixed);
