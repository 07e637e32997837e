using Synolor.Core.Player;
namespace Synolor.Core.Stage;

/// <summary>
/// When play is split by stage, a stage hands on only the fields a whole run carries across the
/// change and the next stage reads back: the weapon slots (written after loading), the random
/// word (which skips the prelude), the clock, the pad words and the enemies' +0/+2 words.
/// </summary>
public sealed record StageCarry(
    IReadOnlyList<ushort> Loadout,
    ushort Clock,
    ushort Random,
    Pad PadWord,
    Pad PadHeld,
    ushort AutoFireCounter,
    int EnemyTileFrame,
    ushort ShipAnim,
    byte ExplosionStep,
    byte ExplosionRound,
    ushort RecoilTimer)
{
    /// <summary>
    /// Only the first five weapon slots are kept, so Slots must hold at least five, and each one is
    /// masked to its low seven bits. Every field is read once, so the record keeps nothing that
    /// later changes to the run would alter.
    /// </summary>
    public static StageCarry From(StageRun run) => new(
        Loadout: [.. Enumerable.Range(0, 5).Select(k =>
            (ushort)(run.Weapons.Slots[k] & 0x7f))],
        Clock: run.Clock,
        Random: run.Rng.State,
        PadWord: run.Input.Word,
        PadHeld: run.Input.Held,
        AutoFireCounter: run.Input.AutoFireCounter,
        EnemyTileFrame: run.EnemyTileFrame,
        ShipAnim: run.Ship.Anim,
        ExplosionStep: run.Ship.ExplosionStep,
        ExplosionRound: run.Ship.ExplosionRound,
        RecoilTimer: run.Ship.RecoilTimer);
}
