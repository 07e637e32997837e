namespace Synolor.Core.Stage;

/// <summary>
/// The status bar as it stands this frame, for <see cref="HudLayout.Build"/>. Every list is a
/// copy, so later steps of the run leave it as it was.
/// </summary>
/// <param name="PushStart">The demo's blinking PUSH START, shown while the clock's bit 5 is set.</param>
/// <param name="Score">The score, six BCD digits.</param>
/// <param name="HiScore">The hi score, six BCD digits.</param>
/// <param name="LivesRow">The lives row's segments.</param>
/// <param name="Icons">Per shown weapon slot: the slot's weapon id (with its lost bit, which
/// leaves the icon undrawn) and its highlight, as row and column of
/// <see cref="HudLayout.IconsById"/>.</param>
public sealed record StageHud(bool PushStart, uint Score, uint HiScore, IReadOnlyList<bool> LivesRow,
    IReadOnlyList<(int Row, int Column)> Icons)
{
    /// <summary>The HUD shows the first three weapon slots.</summary>
    public const int IconSlots = 3;

    public static StageHud From(StageRun run) => new(
        run.Ship.Demo && (run.Clock & 0x20) != 0,
        run.Score.Value,
        run.Score.HiScore,
        [.. run.Ship.HudLivesRow],
        [.. Enumerable.Range(0, IconSlots).Select(k => ((int)run.Weapons.Slots[k], run.Ship.HudIcons.Highlight(k)))]);
}
