using System.Collections.Generic;

namespace Synolor.Core.Enemies;

// What a placement knows: how big and hard each enemy is.
public readonly record struct EnemyKind(
	int HalfWidth,
	int HalfHeight,
	int HitPoints,
	int Placement);

// What a kill does: score, sound, explosion.
public readonly record struct EnemyDeath(int Score, int Sound, int Explosion);

// Everything the enemies read out of the bank: the kinds, the
// deaths indexed from FirstType, the death sounds, the angles
// and the named tables.
public sealed record EnemyData(
	IReadOnlyList<EnemyKind> Kinds,
	int FirstType,
	IReadOnlyList<EnemyDeath> Deaths,
	IReadOnlyList<int> DeathSounds,
	IReadOnlyList<int> Angles,
	IReadOnlyDictionary<string, IReadOnlyList<int>>? Tables = null)
{
	/// <summary>
	/// Throws KeyNotFoundException both when no tables were given and when the name is absent.
	/// </summary>
	public IReadOnlyList<int> Table(string name)
		=> Tables is not null && Tables.TryGetValue(name, out var table)
			? table
			: throw new KeyNotFoundException(
				$"enemy table '{name}' is not in the pack");

	/// <summary>
	/// Deaths starts at FirstType: type 12 with FirstType 10 reads Deaths[2].
	/// </summary>
	public EnemyDeath DeathOf(int type)
		=> Deaths[type - FirstType];
}
