/*
 * Checks the state that outlives a stage and the state a stage shows. GameProgress carries score,
 * hi score, lives and continues from one StageRun to the next, and Score counts extends near its
 * cap. HorizontalScroll keeps its pixel offset between Base and Base + Range, and StageHud
 * snapshots a run. Each test builds its runs with NewRun on empty tables, which these checks never
 * reach.
 */
using Synolor.Core.Flow;
using Synolor.Core.Objects;
using Synolor.Core.Player;
using Synolor.Core.Stage;

namespace Synolor.Tests;

public class CoreTests
{
    static StageRun NewRun() => new(new ScrollSetup(0, 0, 0, 0, [], 15, 1), [],
        new MotionTables([], [], [], []), new SpriteDefinitions(new Dictionary<int, IReadOnlyList<SpritePiece>>()));

    [Fact]
    public void ProgressCarriesScoreAndLivesToTheNextStageAndAContinueStartsAfresh()
    {
        // Start copies this hi score into each run it is given.
        var progress = new GameProgress(GameProgress.StartingContinues(1), 0) { HiScore = 0x5000 };
        var first = NewRun();
        progress.Start(first);
        Assert.Equal(0x5000u, first.Score.HiScore);
        first.Score.Add(0x1234);
        first.Ship.Lives--;                     // a life lost on the way
        // EndRun takes the run's score and lives back, and NextStage moves StageIndex from 0 to 1.
        progress.EndRun(first);
        progress.NextStage();

        var second = NewRun();
        progress.Start(second);
        // The score 0x1234 and the lives, 2 after the loss, both arrive in the next stage's run.
        Assert.Equal((1, 0x1234u, (ushort)2), (progress.StageIndex, second.Score.Value, second.Ship.Lives));
        Assert.Equal([true, false], second.Ship.HudLivesRow.Take(2));
        // 0x1234 + 0x5000 = 0x6234 passes the hi score 0x5000, so it becomes the new hi score.
        second.Score.Add(0x5000);               // past the hi score
        second.Ship.Lives = 0;                  // game over
        progress.EndRun(second);
        // The continue restarts stage 1 with score 0 and 3 lives, keeps hi score 0x6234 and costs
        // one continue.
        progress.TakeContinue();
        progress.Continue();

        var third = NewRun();
        progress.Start(third);
        Assert.Equal(GameProgress.StartingContinues(1) - 1, progress.Continues);
        Assert.Equal((1, 0u, 0x6234u, (ushort)3), (progress.StageIndex, third.Score.Value, third.Score.HiScore, third.Ship.Lives));
    }

    [Fact]
    public void TheLastExtendBelowTheScoresCapIsTheLast()
    {
        // 0x996000 + 0x1000 reaches NextExtend 0x997000, which counts one extend; after that,
        // further points count none.
        var score = new Score { Value = 0x996000, NextExtend = 0x997000 };
        Assert.Equal(1, score.Add(0x1000));
        Assert.Equal(0, score.Add(0x10));
    }

    [Fact]
    public void TakeContinueWithNoneLeftLeavesNone()
    {
        // With no continues left, the count stays at 0 and doesn't go below it.
        var progress = new GameProgress(0, 0);
        progress.TakeContinue();
        Assert.Equal(0, progress.Continues);
    }

    [Fact]
    public void HorizontalScrollCentresOnTheShipAndStaysInItsRange()
    {
        var scroll = new HorizontalScroll { Range = 64, Base = 16 };
        var ship = new Ship();
        // Loading 0x8000 gives Pixels 48, between Base 16 and Base + Range 80, and Bg2 24.
        scroll.Load(0x8000);
        Assert.Equal((48, 24), (scroll.Pixels, scroll.Bg2));
        ship.PlaceAt(0x3F00, 0x8000);           // the start X is the middle
        scroll.Centre(ship, 8);
        Assert.Equal(48, scroll.Pixels);
        // A ship far right clamps Pixels at 80 (16 + 64), and a ship at 0 clamps it at 16.
        ship.PlaceAt(0xF000, 0x8000);
        scroll.Centre(ship, 8);
        Assert.Equal(80, scroll.Pixels);
        ship.PlaceAt(0, 0x8000);
        scroll.Centre(ship, 8);
        Assert.Equal(16, scroll.Pixels);

        // Range is 0 here, so Pixels stays at Base wherever the ship is.
        var still = new HorizontalScroll { Base = 16 };
        ship.PlaceAt(0x7000, 0x8000);
        still.Centre(ship, 8);
        Assert.Equal(16, still.Pixels);
    }

    [Fact]
    public void HorizontalScrollOffsetsTheMidBossPictureByQuarter()
    {
        // Bg1 adds Quarter for 19 but not for 8.
        var scroll = new HorizontalScroll { Quarter = 0xFFC0 };
        Assert.Equal((0xFFC0, 0), (scroll.Bg1(19), scroll.Bg1(8)));
    }

    [Fact]
    public void HudSnapshotsScoreLivesIconsAndTheDemoPrompt()
    {
        var run = NewRun();
        run.Score.Add(0x0500);
        run.Ship.Demo = true;
        // In the demo, clock 0x20 shows the prompt and 0x40 hides it.
        run.SetClock(0x20);
        // Losing slot 2 marks the third icon with LostBit.
        run.Weapons.Slots.Lose(2);
        var hud = StageHud.From(run);

        Assert.True(hud.PushStart);
        Assert.Equal((0x0500u, 0x0500u), (hud.Score, hud.HiScore));
        Assert.Equal([(2, 1), (3, 0), (7 | WeaponSlots.LostBit, 0)], hud.Icons);
        // The snapshot taken before still shows the redraw, so its LivesRow follows the ship's own
        // row.
        run.Ship.Lives = 6;
        run.Ship.DrawLives();
        Assert.Equal([true, true, false], hud.LivesRow.Take(3));
        run.SetClock(0x40);
        Assert.False(StageHud.From(run).PushStart);
    }
}
