using Synolor.Core.Player;
using Synolor.Core.Stage;

namespace Synolor.Core.Flow;

/// <summary>What the launcher persists and hands to the core at boot: the saved level (1..255,
/// stored OFFSET BY ONE in RAM $001F46), the brightness (0..15), the stage that will be entered
/// when the menu opens there, and the button map. The defaults are the baseline's:
/// level 1, brightness 2, stage 0, painted defaults of the map.</summary>
public sealed record FlowSettings(
    int Level = 1,
    int Brightness = 2,
    int StartStage = 0,
    ButtonMap? Map = null)
{
    /// <summary>
    /// When Map is null, each read builds a fresh default map, so edits made to the returned map
    /// are not kept in the record.
    /// </summary>
    public ButtonMap Buttons => Map ?? new ButtonMap();
}

/// <summary>Everything a run needs at its start: progress lives in the save record, the carry in
/// RAM. A save's level, stage and passwords are pure projections of these fields
/// (<see cref="GameSave.From(StageStart)"/>). <c>Loadout</c> is what the player has fitted at the
/// warp (<see cref="WeaponSlots.Stage1Loadout"/> at a fresh start, 0016DC's four words after
/// 00AA31). A null carry falls back to the stage-1 loadout.</summary>
public sealed record StageStart(
    int StageIndex,
    GameProgress Progress,
    ushort Clock,
    ushort Random,
    StageCarry? Carry = null)
{
    public int RapidFire { get; init; } = 0x0002;
    public int Difficulty { get; init; } = 1;       // 00A289 = 1 at every stage start
    /// <summary>
    /// Each record gets its own default map, not one shared across starts.
    /// </summary>
    public ButtonMap Map { get; init; } = new();    // the painted defaults
    public bool Demo { get; init; }
    /// <summary>
    /// Evaluated once, from Carry at construction. A `with` expression that swaps Carry keeps the
    /// old Loadout, so set both together.
    /// </summary>
    public IReadOnlyList<ushort> Loadout { get; init; } = Carry?.Loadout ?? WeaponSlots.Stage1Loadout;
}

/// <summary>A snapshot of the phase machine: its mode ($001F4C), the substate ($001F50), the warp-out's
/// step counter (00AA21), RANDOM and RTC, plus the living globals the branches read (TIMER $001F88;
/// SAVESLOT 0096CD; FADE 005E89).</summary>
public sealed record FlowState(
    FlowMode Mode,
    int Sub,
    ushort StepCount,
    ushort Clock,
    ushort Random,
    ushort Timer = 0,
    ushort Slot = 0,
    ushort Fade = 0);
