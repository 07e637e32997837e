/*
 * Bundles the intro data into one record: scene set-ups, palette colour lists, cloud script start
 * and step pairs, sprite frames keyed by integer, and continue tables.
 */
using System.Collections.Generic;
using Synolor.Core.Objects;

namespace Synolor.Core.Flow;

public sealed record IntroTables(
    IReadOnlyList<IntroScene> Scenes,
    IReadOnlyList<ushort> StartTarget,
    IReadOnlyList<IReadOnlyList<ushort>> CityLights,
    IReadOnlyList<ushort> PlanetBlue,
    IReadOnlyList<ushort> PlanetRed,
    IReadOnlyList<ushort> PlanetDark,
    IReadOnlyList<ushort> CloudFade,
    IReadOnlyList<IReadOnlyList<ushort>> CloudColours,
    IReadOnlyList<(int Start, int Step)> CloudScript,
    IReadOnlyDictionary<int, IReadOnlyList<SpritePiece>> Frames,
    ContinueTables Continue);
