/*
 * Immutable records hold enemy data: per-kind sizes and hit points, death scores, sounds,
 * explosions, and named value tables.
 */
namespace Synolor.Assets.Pack;

/// <summary>
/// Tables defaults to null when omitted.
/// </summary>
public sealed record EnemiesFile(string Note, List<EnemyKindEntry> Kinds,
    int FirstType, List<EnemyDeathEntry> Deaths, List<int> DeathSounds,
    List<int> Angles,
    Dictionary<string, EnemyTableEntry>? Tables = null);

public sealed record EnemyTableEntry(string Address, string Use, List<int> Values);

public sealed record EnemyKindEntry(int HalfWidth, int HalfHeight, int HitPoints,
    int Placement);

public sealed record EnemyDeathEntry(int Score, int Sound, int Explosion);
