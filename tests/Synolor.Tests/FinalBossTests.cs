/*
 * Runs the final boss through EnemySystem on made-up tables: one enemy kind, 256 identical deaths,
 * zero motion tables and named tables kept as small as the boss needs. Make creates the boss's
 * body from a script record. Step then repeats a frame's order: advance the clock, clear the
 * blends, tilemap pieces and sounds, reset pointers, step bullets and then enemies. Because the
 * lists are cleared on each step, every assertion sees only the last step's output.
 */
using Synolor.Core;
using Synolor.Core.Enemies;
using Synolor.Core.Objects;
using Synolor.Core.Player;
using Synolor.Core.Stage;

namespace Synolor.Tests;

/// <summary>Stage 1's end boss through the enemy system, on made-up tables.</summary>
public class FinalBossTests
{
    /// <summary>
    /// Made-up piece addresses; the tests find them in TilemapPieces when the boss draws them.
    /// </summary>
    const int Opening = 0xF320, BodyPicture = 0xF330, SecondBodyPicture = 0xF340;

    static (EnemySystem Enemies, FinalBoss Boss) Make()
    {
        var picture = new int[1038];
        // Every list named is empty (a count of 0), so drawing one writes nothing.
        var pieces = new[] { BodyPicture, BodyPicture, SecondBodyPicture, SecondBodyPicture,
            0xF350, 0xF350, 0xF350, 0xF350, 0xF350, 0xF350, 0xF350, 0xF350, 0xF350, 0xF350, 0xF350, 0xF350 };
        // The blend tables differ only in their second word, which comes from the entry given.
        int[] Blend(int entry) => [0x4BCF9 & 0xFFFF, 0x2200 + 2 * entry, 0x7FFF, 0];
        var tables = new Dictionary<string, IReadOnlyList<int>>
        {
            ["finalBoss"] = new int[30],
            ["finalBossArm"] = new int[16],
            // Entries $F06F-$F072: the children fire every 16 steps.
            ["finalBossParts"] = Enumerable.Range(0, 27).Select(i => i is >= 17 and <= 20 ? 16 : 0).ToArray(),
            ["finalBossPieces"] = pieces,
            ["finalBossOpening"] = new[] { Opening, Opening + 1, Opening + 2, Opening + 3 },
            ["finalBossPicture"] = picture,
            ["blendF095"] = Blend(48), ["blendF095Colours"] = new int[1],
            ["blendF09F"] = Blend(88), ["blendF09FColours"] = new int[1],
            ["blendF0A9"] = Blend(224), ["blendF0A9Colours"] = new int[1],
            ["blendF079"] = Blend(48), ["blendF079Colours"] = new int[1],
            ["blendF083"] = Blend(224), ["blendF083Colours"] = new int[1],
            ["glowF08D"] = new[] { 0xD851, 0, 91, 0 }, ["glowF08DColours"] = new int[1],
        };
        // With 256 copies of the same death, a death looked up by any byte index finds an entry.
        var data = new EnemyData([new EnemyKind(6, 12, 1, 1)], 0,
            Enumerable.Repeat(new EnemyDeath(0, 0, 1), 256).ToList(), [0], new int[8], tables);
        var sine = new int[256];
        var motion = new MotionTables(sine, sine, sine, new int[257]);
        // Rng seeded with 1 gives every run the same sequence.
        var enemies = new EnemySystem(data, motion, new Rng(1), new SceneryOffsets(), new Score(), new Ship());
        var boss = new FinalBoss(enemies);
        // The record puts the body in PoolB slot 0, where Body reads it.
        enemies.Create(new ScriptRecord(0, 0, false, FinalBoss.Type, 0));
        return (enemies, boss);
    }

    static void Step(EnemySystem enemies, int steps = 1)
    {
        for (int i = 0; i < steps; i++)
        {
            enemies.Clock++;
            enemies.PaletteBlends.Clear();
            enemies.TilemapPieces.Clear();
            enemies.Sounds.Clear();
            // Pointers are reset before any object steps, as on every frame.
            enemies.ResetPointers();
            enemies.StepBullets();
            enemies.StepEnemies();
        }
    }

    static ObjectRecord Body(EnemySystem enemies) => enemies.PoolB.Slots[0];

    /// <summary>Steps through the descent, until the body can be hit.</summary>
    static void Enter(EnemySystem enemies)
    {
        // The 400 cap stops the loop if the body never leaves mode 0.
        for (int i = 0; i < 400 && Body(enemies).Mode == 0; i++) Step(enemies);
    }

    [Fact]
    public void EntersFromAboveDrawingTheOpeningPiecesThenFights()
    {
        var (enemies, _) = Make();
        Assert.Equal(FinalBoss.Type, enemies.SectionMode);
        Assert.Equal(FinalBoss.Type, Body(enemies).Kind);

        // The first step draws the first opening piece, and 16 steps later the next one follows.
        Step(enemies);
        Assert.Contains((Opening, 0), enemies.TilemapPieces);
        Assert.Equal(0, Body(enemies).Mode);
        Step(enemies, 16);
        Assert.Contains((Opening + 1, 0), enemies.TilemapPieces);

        Enter(enemies);
        Assert.Equal(FinalBoss.HitBox, Body(enemies).Mode);
        Assert.Equal(0x3000, Body(enemies).Y);
        // Size holds the body's hit points.
        Assert.Equal(FinalBoss.HitPoints, Body(enemies).Size);
    }

    [Fact]
    public void AHitFlashesAndNoHitCountsWhileTheFlashRuns()
    {
        var (enemies, boss) = Make();
        Enter(enemies);
        // Hit is taken off Size and plays sound 9.
        Body(enemies).Hit = 10;
        Step(enemies);
        Assert.Equal(FinalBoss.HitPoints - 10, Body(enemies).Size);
        Assert.Contains(9, enemies.Sounds);

        // This hit lands during the flash, so Size stays where it was.
        Body(enemies).Hit = 10;
        Step(enemies);
        // Flash 8 has bit 1 clear: the body's list; flash 7 has it set: the other two.
        Assert.Equal(new[] { (FinalBoss.FlashList, 64) }, enemies.PaletteBlends);
        Assert.Equal(FinalBoss.HitPoints - 10, Body(enemies).Size);
        Step(enemies);
        Assert.Equal(new[] { (FinalBoss.FlashListSet, 56), (FinalBoss.FlashListSetLow, 56) }, enemies.PaletteBlends);
    }

    [Fact]
    public void AContactBoxPassesItsHitsToTheBody()
    {
        var (enemies, _) = Make();
        Enter(enemies);
        // Slot 2 holds a contact box in the same HitBox mode as the body.
        var box = enemies.PoolB.Slots[2];
        Assert.Equal(FinalBoss.HitBox, box.Mode);
        box.Hit = 5;
        // The box is stepped after the body, so the body takes the hit on the next step.
        Step(enemies, 2);
        Assert.Equal(FinalBoss.HitPoints - 5, Body(enemies).Size);
    }

    [Fact]
    public void AtSixtyHitPointsTheSecondHalfBeginsWithDebrisAndItsPictures()
    {
        var (enemies, _) = Make();
        Enter(enemies);
        // 70 − 10 = 60, which starts the second half on this step.
        Body(enemies).Size = 70;
        Body(enemies).Hit = 10;
        Step(enemies);
        Assert.Contains((SecondBodyPicture, 0), enemies.TilemapPieces);
        Assert.Contains(enemies.PoolB.Slots, s => s.Kind == FinalBoss.Debris);
    }

    [Fact]
    public void TheMouthLetsOutChildrenThatFireAtTheShip()
    {
        var (enemies, _) = Make();
        // Children come out after 32 steps; the parts table entries set to 16 make them fire 16
        // steps later.
        enemies.Difficulty = 1;
        Enter(enemies);
        Step(enemies, 32);
        Assert.Equal(2, enemies.PoolB.Slots.Count(s => s.Kind == FinalBoss.Child));
        Step(enemies, 16);
        Assert.Contains(enemies.PoolA.Slots, s => s.Kind == EnemySystem.AimedBullet);
    }

    [Fact]
    public void DestructionScoresLetsTheLegsFallAndStartsTheStageEnd()
    {
        var (enemies, _) = Make();
        Enter(enemies);
        // A 255 hit destroys the body, scores 0x3000, plays 0x60 and frees box slot 2.
        Body(enemies).Hit = 255;
        Step(enemies);
        Assert.Equal(0x3000u, enemies.Score.Value);
        Assert.Contains(0x60, enemies.Sounds);
        Assert.True(enemies.PoolB.Slots[2].IsFree);
        Assert.False(enemies.Ship.Leaving);

        // After 254 more steps, the destroyed list's blend uses a counter of 253, masked to 253 &
        // 127 = 125.
        Step(enemies, 254);
        Assert.Contains((FinalBoss.DestroyedList, 253 & 127), enemies.PaletteBlends);
        Assert.False(enemies.Ship.Leaving);
        // On the 256th step after the hit, the ship leaves, the body changes kind and 7 debris are
        // present.
        Step(enemies);
        Assert.True(enemies.Ship.Leaving);
        Assert.NotEqual(FinalBoss.Type, Body(enemies).Kind);
        Assert.Equal(7, enemies.PoolB.Slots.Count(s => s.Kind == FinalBoss.Debris));
    }
}
