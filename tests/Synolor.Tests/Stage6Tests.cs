/*
 * Checks stage 6's object types through an EnemySystem built without a stage run, on tables that
 * are zero except the bytes each test writes at offsets from a table's base address. The hatch,
 * hull, laser and boss come from script records and move under StepHulls or StepEnemies. Results
 * are read from pool B, the BG1 patches, hull picture writes, the laser and the ship.
 */
using Synolor.Core;
using Synolor.Core.Enemies;
using Synolor.Core.Objects;
using Synolor.Core.Player;
using Synolor.Core.Stage;

namespace Synolor.Tests;

public class Stage6Tests
{
    /// <summary>Stage 6's tables, made up: zeros except what a test sets.</summary>
    private static (EnemySystem Enemies, Stage6Types Six) Make(Action<Dictionary<string, int[]>>? fill = null)
    {
        // Each array must reach past the highest index a test writes: $B2 in hatchPictures and $79
        // in hullPieces.
        var tables = new Dictionary<string, int[]>
        {
            ["beam22"] = new int[100], ["lifts23"] = new int[64], ["machine24"] = new int[16],
            ["links2F"] = new int[16], ["paths33"] = new int[33], ["hatchD6"] = new int[16],
            ["hatchPictures"] = new int[304], ["delaysEFA5"] = new int[8], ["flash24"] = new int[64],
            ["hull95Lists"] = new int[164], ["wave95Types"] = new int[42], ["wave95Misc"] = new int[28],
            ["hullPieces"] = new int[383], ["bossBAColours"] = new int[16], ["bossBAFade"] = new int[16],
            ["bossBAPulse"] = new int[2], ["bossBATilemap"] = new int[248],
        };
        fill?.Invoke(tables);
        var data = new EnemyData([], 16, [.. Enumerable.Repeat(new EnemyDeath(0, 0, 0), 240)], [0],
            new int[8], tables.ToDictionary(t => t.Key, t => (IReadOnlyList<int>)t.Value));
        var sine = new int[256];
        var enemies = new EnemySystem(data, new MotionTables(sine, sine, sine, sine), new Rng(1),
            new SceneryOffsets(), new Score(), new Ship());
        return (enemies, new Stage6Types(enemies));
    }

    /// <summary>
    /// Little-endian: each word as its low byte then its high byte, from index at onward.
    /// </summary>
    private static void Put(int[] bytes, int at, params int[] words)
    {
        foreach (int word in words) { bytes[at++] = word & 0xFF; bytes[at++] = word >> 8; }
    }

    [Fact]
    public void AHatchsPictureReachesTheBg1PatchesAndTheGroundDropsThem()
    {
        var (enemies, six) = Make(t =>
        {
            t["hatchD6"][8] = 100;                       // phase 0: picture 0, a long wait
            Put(t["hatchPictures"], 0xFF58 - 0xFEC0, 0xFF68);   // $D6, argument 0, picture 0
            Put(t["hatchPictures"], 0xFF68 - 0xFEC0, 0x1234, 0x1235, 0x00FE);
            t["hatchPictures"][0xFF68 - 0xFEC0 + 6] = 32; // the next row
            Put(t["hatchPictures"], 0xFF68 - 0xFEC0 + 7, 0x1236, 0x00FF);
        });
        enemies.Create(new ScriptRecord(0, 0, false, 0xD6, 0x40));

        // X $8800, Y $4000: row 16 of the second screen, column 2 (word $602).
        Assert.Equal(new[] { (0x602, 0x1234), (0x603, 0x1235), (0x622, 0x1236) },
            six.Bg1Patches.OrderBy(p => p.Word).Select(p => (p.Word, (int)p.Piece)));
        int version = six.Bg1PatchVersion;
        // (34, 16) is column 32 + 2 on row 16; the second screen starts at word $400, so $400 + 16
        // × 32 + 2 = $602, and the row below is $622.
        six.DropBg1Patches([(34, 16)]);
        Assert.DoesNotContain(six.Bg1Patches, p => p.Word == 0x602);
        Assert.NotEqual(version, six.Bg1PatchVersion);
    }

    [Fact]
    public void AHullLetsOutItsWaveAtItsDistanceAndAPartBurstsIntoItsPiece()
    {
        var (enemies, six) = Make(t =>
        {
            // The first hull's list: at distance 0 a $CC with vy $10 and bits 1, then distance 9.
            new[] { 0, 0x10, 0xCC, 1, 9, 0x10, 0xCA, 0 }.CopyTo(t["hull95Lists"], 0);
            Put(t["wave95Types"], 12, 0, 0x0808);        // $CC: hitbox $0808, 4 hit points
            t["wave95Types"][16] = 4;
            Put(t["hullPieces"], 0xF1F9 - 0xF199, 0xF210);       // part piece 0
            t["hullPieces"][0xF210 - 0xF199] = 2;
            Put(t["hullPieces"], 0xF211 - 0xF199, 0x2345);
        });
        enemies.Create(new ScriptRecord(0, 0, false, 0x95, 0));
        six.StepHulls();

        var parts = enemies.PoolB.Slots.Where(r => !r.IsFree).ToList();
        var part = Assert.Single(parts);
        // The part takes the list's kind $CC, the hitbox $0808 as Mode, the bits 1 as A and vy
        // $10.
        Assert.Equal((0xCC, 0x0808, 1, 0x10), ((int)part.Kind, (int)part.Mode, (int)part.A, (int)part.Vy));

        // Full damage makes the next StepEnemies burst the part into piece 0, whose one word $2345
        // is the only write for hull 0.
        part.Hit = part.Size;
        enemies.StepEnemies();
        Assert.Equal(0x2345, Assert.Single(enemies.HullPictureWrites[0]).Value);
    }

    [Fact]
    public void TheLaserFollowsItsEmitter()
    {
        var (enemies, six) = Make(t => Put(t["paths33"], 0, 0xEC6D));
        enemies.Create(new ScriptRecord(0, 0, false, 0x33, 0x5000));
        Assert.False(six.Laser.On);

        var emitter = enemies.PoolB.Slots.First(r => r.Kind == 0x33);
        // At X $6000 the laser turns on with lanes $C000 and middle line $50, equal to the high
        // byte of the argument $5000, and a $34 object exists; at X $A000 it is off.
        emitter.X = 0x6000;
        enemies.StepEnemies();
        Assert.True(six.Laser.On);
        Assert.Equal((0xC000, 0x50), (six.Laser.Lanes, six.Laser.MiddleLine));
        Assert.Contains(enemies.PoolB.Slots, r => r.Kind == 0x34);

        emitter.X = 0xA000;
        enemies.StepEnemies();
        Assert.False(six.Laser.On);
    }

    [Fact]
    public void TheBossesDestructionEndsTheLastStage()
    {
        var (enemies, six) = Make();
        enemies.Create(new ScriptRecord(0, 0, false, Stage6Boss.Type, 0));
        var boss = enemies.PoolB.Slots.First(r => r.Kind == Stage6Boss.Type);

        // Once Mode leaves 0 the boss takes full damage every step, for up to 2000 steps, until
        // the ship begins to leave.
        for (int step = 0; step < 2000 && !enemies.Ship.Leaving; step++)
        {
            if (boss.Mode != 0) boss.Hit = boss.Size;
            enemies.StepEnemies();
        }

        // The death ends the last stage: StageEnd $100, the boss slot free and no BG1 wave.
        Assert.True(enemies.Ship.Leaving);
        Assert.Equal(0x100, (int)enemies.Ship.StageEnd);
        Assert.True(boss.IsFree);
        Assert.Null(six.Bg1Wave);
    }
}
