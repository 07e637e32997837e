/*
 * Immutable records placing HUD elements by row and column: a digit number, a lives display and
 * icon tables indexed by id.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text.Json;

namespace Synolor.Assets.Pack;

public sealed record HudNumber(int Row, int Column, int Digits, int DigitBase);
public sealed record HudLives(int Row, int Column, int Entry, int Max);
public sealed record HudIcons(int Row, int Column, int Width, List<List<List<int>>> ById);
