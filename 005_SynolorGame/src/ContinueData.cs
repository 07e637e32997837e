using System.Linq;
using Synolor.Assets.Pack;
using Synolor.Core.Flow;

namespace Synolor.Game;

/// <summary>Continue screen logic/data conversion, separate from the presentation backend.</summary>
public static class ContinueData
{
    /// <summary>The continue countdown file's container into Core's value type.</summary>
    public static ContinueTables Tables(ContinueCountdownFile f) =>
        new([.. f.RingRows.Select(r => (IReadOnlyList<int>) r)],
            [.. f.Sparks.Select(s => (s[0], s[1], s[2], s[3]))],
            [.. f.SparkFrames.Select(WeaponSelectData.Pieces)]);
}
