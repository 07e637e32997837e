/*
 * Names the top-level flow modes and the two game modes.
 */
namespace Synolor.Core.Flow;

public enum FlowMode
{
    Logo,
    Title,
    Intro,
    NewGame,
    WeaponSelect,
    StageSetup,
    Play,
    Continue,
    /// <summary>
    /// Options is pinned to 10, so 8 and 9 go unused and the rest follow on: StageClear 11, Ending
    /// 12, DemoSetup 13, DemoEnd 14.
    /// </summary>
    Options = 10,
    StageClear,
    Ending,
    DemoSetup,
    DemoEnd
}

public enum GameMode
{
    Classic,
    New
}
