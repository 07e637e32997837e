namespace Synolor.RomTools;

/// <summary>One row of the enemy hit-area template: half extents, hit points and placement.</summary>
public readonly record struct EnemyKind(int HalfWidth, int HalfHeight, int HitPoints, int Placement);

public readonly record struct EnemyDeath(int Score, int Sound, int Explosion);

public static class EnemyTables
{
    /// <summary>The 64-row hit-area template, 4 bytes a row, in bank 1.</summary>
    public const int KindTable = 0x1EE8B;

    /// <summary>Per type, 4 bytes in bank 4: a 16-bit score, the death sound, the explosion.</summary>
    public const int DeathTable = 0x4B3AE;

    /// <summary>The death sound IDs, one word each, in bank 4.</summary>
    public const int DeathSounds = 0x4B398;

    public const int AngleTable = 0x1E121;     // per fireable type: the cannon's fixed angle
    public const int Kinds = 64;
    public const int FirstType = 16;
    public const int TypeCount = 211;

    public static IReadOnlyList<EnemyKind> ReadKinds(SnesRom rom) =>
        Enumerable.Range(0, Kinds).Select(k =>
        {
            // The mask keeps only the offset within the bank, which is passed separately as 1; row
            // 3 starts at 0xEE8B + 12 = 0xEE97.
            int a = (KindTable & 0xFFFF) + 4 * k;
            return new EnemyKind(rom.Byte(1, a), rom.Byte(1, a + 1), rom.Byte(1, a + 2), rom.Byte(1, a + 3));
        }).ToList();

    public static IReadOnlyList<EnemyDeath> ReadDeaths(SnesRom rom) =>
        Enumerable.Range(0, TypeCount).Select(t =>
        {
            // The first two bytes are read as one word for the score, so the sound and explosion
            // sit at +2 and +3.
            int a = (DeathTable & 0xFFFF) + 4 * t;
            return new EnemyDeath(rom.Word(4, a), rom.Byte(4, a + 2), rom.Byte(4, a + 3));
        }).ToList();

    /// <summary>
    /// Eleven words, two bytes apart.
    /// </summary>
    public static IReadOnlyList<int> ReadDeathSounds(SnesRom rom) =>
        Enumerable.Range(0, 11).Select(i => rom.Word(4, (DeathSounds & 0xFFFF) + 2 * i)).ToList();

    /// <summary>
    /// Reads FirstType bytes, one per index below 16.
    /// </summary>
    public static IReadOnlyList<int> ReadAngles(SnesRom rom) =>
        Enumerable.Range(0, FirstType).Select(i => (int)rom.Byte(1, (AngleTable & 0xFFFF) + i)).ToList();
}

/// <summary>One data table the game's enemy logic reads: where it lives, how many entries it has,
/// the element width, signedness, and what it is used for.</summary>
public sealed record EnemyDataTable(string Name, int Address, int Count, bool Words, bool Signed, string Use);
