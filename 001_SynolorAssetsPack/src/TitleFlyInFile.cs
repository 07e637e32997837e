using System.Collections.Generic;

namespace Synolor.Assets.Pack;

/// <summary>
/// JSON model for the title letters' fly-in: the sparkle values and the gold rows.
/// </summary>
public sealed record TitleFlyInFile(
    string Note,
    List<int> Sparkles,
    List<int[]> Gold);
