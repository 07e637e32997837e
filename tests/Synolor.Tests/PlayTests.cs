/*
 * Drives StageSession on the made-up pack one step at a time with scripted pads and checks the
 * flow's modes: a boss shot down leading to the next stage, the continue taken and left to run
 * out, stage 6's boss leading through the ending to stage 1 at one difficulty higher, the idle
 * title's demo, the pause, and a bouncing enemy shot down. StepUntil is the shared loop, and
 * Player gives a pad that fires in play and taps Start elsewhere.
 */
using Synolor.Assets.Pack;
using Synolor.Core.Flow;
using Synolor.Core.Player;
using Synolor.Core.Stage;
using Synolor.Game;

namespace Synolor.Tests;

/// <summary>The game's play path on the made-up pack, through the session the window and the
/// gates step: a boss shot down clears its stage, the continue and the game over, the ending
/// and the next loop, the attract demo and the pause.</summary>
public class PlayTests
{
    /// <summary>
    /// Loads the pack once and shares it among every session these tests make.
    /// </summary>
    static readonly Lazy<Pack> Made = new(() => Pack.Load(GameRun.Pack.Value));

    /// <summary>Steps until <paramref name="done"/> holds, pressing <paramref name="pad"/>;
    /// false when <paramref name="limit"/> steps pass first.</summary>
    static bool StepUntil(StageSession session, Func<StageSession, bool> done, Func<StageSession, int, Pad> pad, int limit)
    {
        // Done is checked before each step, so a condition already true costs no step; after limit
        // steps it is checked once more, so a condition met by the last step still counts.
        for (int i = 0; i < limit; i++)
        {
            if (done(session)) return true;
            session.Step(pad(session, i));
        }
        return done(session);
    }

    /// <summary>Fire held in play, Start tapped on the screens between.</summary>
    static Pad Player(StageSession s, int i) => s.Flow.InPlay ? Pad.B : i % 2 == 0 ? Pad.Start : Pad.None;

    [Fact]
    public void TheBossShotDownClearsItsStageForTheNext()
    {
        var session = new StageSession(Made.Value, "stage5", skipToBoss: true, holdLives: true);
        // With skipToBoss, pool B already holds a record of kind 0x5B before any step.
        Assert.Contains(session.Run!.Enemies.PoolB.Slots, r => r.Kind == 0x5B);
        Assert.True(StepUntil(session, s => s.Flow.Mode == FlowMode.StageClear, Player, 10_000));
        // At most 200 steps after StageClear the session must be in Play on stage6, whose
        // StageIndex is 5, counting from 0.
        Assert.True(StepUntil(session, s => s.Flow.Mode == FlowMode.Play, Player, 200));
        Assert.Equal("stage6", session.Name);
        Assert.Equal(5, session.Progress.StageIndex);
    }

    [Fact]
    public void OutOfLivesTheCountdownContinuesOnStartAndRunsOutToTheLogo()
    {
        // One life and no input, so the run loses it and the flow reaches Continue.
        var session = new StageSession(Made.Value, "stage1", lives: 1, skipSteps: 1);
        Assert.True(StepUntil(session, s => s.Flow.Mode == FlowMode.Continue, (_, _) => Pad.None, 5_000));
        int continues = session.Progress.Continues;
        // No input until Continue's sub-step reaches 8, then Player's Start; play must resume on
        // the same stage with one continue fewer.
        Assert.True(StepUntil(session, s => s.Flow.Mode == FlowMode.Play,
            (s, i) => s.Flow.Mode == FlowMode.Continue && s.Flow.Sub < 8 ? Pad.None : Player(s, i), 2_000));
        Assert.Equal((continues - 1, "stage1"), (session.Progress.Continues, session.Name));

        // A second session that never presses anything lets the countdown run out to the Logo.
        var waiting = new StageSession(Made.Value, "stage1", lives: 1, skipSteps: 1);
        Assert.True(StepUntil(waiting, s => s.Flow.Mode == FlowMode.Logo, (_, _) => Pad.None, 5_000));
    }

    [Fact]
    public void StageSixsBossLeadsThroughTheEndingToTheNextLoop()
    {
        var session = new StageSession(Made.Value, "stage6", skipToBoss: true, holdLives: true);
        // The boss waits in the base: command 16 has turned the scroll, and the base's layers are read.
        Assert.Equal((2, true), (session.Run!.Scroll.BasePhase, session.Run.BaseBg2 is not null));
        // Taken before the ending, so the next loop can be checked to run one difficulty higher.
        int difficulty = session.Flow.Difficulty;
        Assert.True(StepUntil(session, s => s.Flow.Mode == FlowMode.Ending, Player, 10_000));
        // The ending plays to the weapon select with no input at all.
        Assert.True(StepUntil(session, s => s.Flow.Mode == FlowMode.WeaponSelect, (_, _) => Pad.None, 20_000));
        Assert.True(StepUntil(session, s => s.Flow.Mode == FlowMode.Play, Player, 1_000));
        Assert.Equal(("stage1", difficulty + 1), (session.Name, session.Flow.Difficulty));
    }

    [Fact]
    public void TheIdleTitlePlaysTheDemoAndGoesBackToTheLogo()
    {
        var session = new StageSession(Made.Value, "stage1", powerOn: true);
        Assert.True(StepUntil(session, s => s.Flow.Mode == FlowMode.Title, (_, _) => Pad.None, 10_000));
        // With no input the title must hand over to DemoSetup within TitleIdleSteps plus two
        // steps.
        Assert.True(StepUntil(session, s => s.Flow.Mode == FlowMode.DemoSetup, (_, _) => Pad.None, GameFlow.TitleIdleSteps + 2));
        Assert.True(StepUntil(session, s => s.Flow.InDemo && s.Flow.Mode == FlowMode.Play, (_, _) => Pad.None, 200));
        Assert.True(StepUntil(session, s => s.Flow.Mode == FlowMode.Logo, (_, _) => Pad.None, 2_000));
    }

    [Fact]
    public void StartPausesPlayAndStartAgainGoesOn()
    {
        // After 300 skipped steps the run is in play; Start and two empty steps must leave it
        // paused with the clock unchanged.
        var session = new StageSession(Made.Value, "stage1", skipSteps: 300);
        var clock = session.Run!.Clock;
        foreach (var pad in new[] { Pad.Start, Pad.None, Pad.None })
            session.Step(pad);
        Assert.Equal((true, clock), (session.Run.Paused, session.Run.Clock));
        session.Step(Pad.Start);
        // The Start that unpauses lets that same step move the clock on by one.
        Assert.Equal((false, clock + 1), (session.Run.Paused, session.Run.Clock));
    }

    [Fact]
    public void TheBouncingShipShotAfterItsBounceDies()
    {
        var session = new StageSession(Made.Value, "stage1", skipSteps: 1);
        var enemies = session.Run!.Enemies;
        // Makes a kind 0x4F record, sets A to 2, Y to 0x8000 and Hit to its Size, then one
        // StepEnemies must change its kind.
        enemies.Create(new ScriptRecord(0, 0, false, 0x4F, 0x40));
        var ship = enemies.PoolB.Slots.First(r => r.Kind == 0x4F);
        (ship.A, ship.Y, ship.Hit) = (2, 0x8000, ship.Size);
        enemies.StepEnemies();
        Assert.NotEqual(0x4F, ship.Kind);
    }
}
