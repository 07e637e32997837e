using System.Collections.Generic;

namespace Synolor.Assets.Pack;

/// <summary>
/// JSON model for the continue countdown: the ring's rows, the shared spark pieces,
/// and the per-frame spark positions.
/// </summary>
public sealed record ContinueCountdownFile(
    string Note,
    List<List<int>> RingRows,
    List<int[]> Sparks,
    List<List<int[]>> SparkFrames);
