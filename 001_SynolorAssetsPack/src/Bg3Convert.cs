/*
 * Immutable records describing a tile layer's placement, grid and entries, with optional map rows
 * and an optional animation holding per-frame entry lists.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text.Json;

namespace Synolor.Assets.Pack;

public sealed record Bg3File(string Note, string Chr, int FirstTile, int FirstRow, int Columns,
    int Rows, List<int> Entries, int? MapRows = null, Bg3Animation? Animation = null);

public sealed record Bg3Animation(int FirstRow, int Rows, int StepsPerFrame,
    int CounterOffset, List<List<int>> Frames, string Note);
