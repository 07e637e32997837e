/*
 * Record pairing a note with tile integers and optional load entries, null when omitted.
 */
namespace Synolor.Assets.Pack;

using System.Collections.Generic;

public sealed record GroundFile(
    string Note,
    List<int> Tiles,
    List<GroundLoadInfo>? Loads = null );
