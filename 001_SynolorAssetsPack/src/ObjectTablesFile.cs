/*
 * Record bundling a note, four integer lists and an optional string that is null unless given.
 */
namespace Synolor.Assets.Pack;

using System.Collections.Generic;

public sealed record ObjectTablesFile(
    string Note,
    List<int> SineE129,
    List<int> SineE329,
    List<int> SineE529,
    List<int> Perspective,
    string? WindLaser = null );
