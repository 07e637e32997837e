namespace Synolor.Core.Enemies;

/// <summary>
/// Named values of a record's +$02 word (<see cref="Objects.ObjectRecord.Mode"/>). In pool A,
/// Hostile (1) hurts the ship, Shot (2) can be shot, and both together (3) also survive hitting
/// the ship, as <see cref="Collisions"/> reads them. In pool B the word is the hit box, half-width
/// in the low byte and half-height in the high byte: Shot with all four Off bits is 0x0C0E, 14
/// across and 12 down. 0 takes the record out of every test.
/// </summary>
public static class MoveMode
{
    public const ushort None = 0;
    public const ushort Hostile = 0x0001;
    public const ushort Shot = 0x0002;
    public const ushort OffLeft = 0x0004;
    public const ushort OffRight = 0x0008;
    public const ushort OffTop = 0x0400;
    public const ushort OffBottom = 0x0800;
}
