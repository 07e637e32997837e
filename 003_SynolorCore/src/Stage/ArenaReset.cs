/*
 * Defines arena setup progress flags, stage modes with fixed numbers, and three scroll phases.
 */
using System;

namespace Synolor.Core.Stage;

[Flags]
public enum ArenaSetup
{
    None = 0,
    /// <summary>
    /// Each setup step owns one bit, so all three done is 7.
    /// </summary>
    Prepared = 1 << 0,
    HudMoved = 1 << 1,
    BufferCleared = 1 << 2
}

public enum StageMode
{
    /// <summary>
    /// StageMode numbers match FlowMode for Play 6, StageClear 11 and DemoEnd 14.
    /// </summary>
    FlyIn = 5,
    Play = 6,
    GameOver = 7,
    StageClear = 11,
    DemoEnd = 14
}

public enum ScrollPhase
{
    FlyIn,
    AfterTrigger,
    Play
}
