using Synolor.Core.Player;
namespace Synolor.Core.Stage;

/// <summary>
/// Un split (stage·wave) solo comparte los campos que el onepad rodaba entero
/// entre range_50..range_95 y spacehack lee de vuelta: los punteros de arma
/// 9762/9781 (escritos arriba tras la carga), la RNG 9196 (salta el prelude),
/// el reloj 304c, el pad 451b/9739 y los +0/+2 enemigos 93bc/8b14.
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
