namespace Synolor.Core.Player;

/// <summary>
/// The ship's five weapon slots: a loadout id each, with a bit that marks
/// the slot as lost.
/// </summary>
public sealed class WeaponSlots
{
    public const int Count = 5;
    public const ushort LostBit = 0x80;

    private readonly ushort[] _slots = new ushort[Count];

    public WeaponSlots(IReadOnlyList<ushort>? loadout = null)
    {
        var source = loadout ?? Stage1Loadout;
        for (int i = 0; i < Count; i++)
        {
            // The loadout needs at least five entries; any beyond five are ignored, and later
            // changes touch only this array.
            _slots[i] = source[i];
        }
    }

    public ushort this[int slot] => _slots[slot];

    public bool IsLost(int slot) => (_slots[slot] & LostBit) != 0;

    public void Lose(int slot) => _slots[slot] |= LostBit;

    public void RestoreAll()
    {
        for (int i = 0; i < Count; i++)
        {
            // $FF7F clears only LostBit and leaves the id.
            _slots[i] &= 0xFF7F;
        }
    }

    /// <summary>The first stage's loadout.</summary>
    public static readonly IReadOnlyList<ushort> Stage1Loadout = [2, 3, 7, 0, 0];
}
