/*
 * Runs the flooded stage's tile writer, splash and boss inside a StageRun built on made-up tables.
 * Each test checks what reaches BG1's video memory, the object pool, rank, score, ship and water
 * picture. Run builds the side-view stage and steps it into play. Each test then creates objects
 * from script records and steps frames one at a time, reading results through SideViewFrame and
 * Bg1Video snapshots.
 */
using Synolor.Core.Enemies;
using Synolor.Core.Objects;
using Synolor.Core.Player;
using Synolor.Core.Stage;

namespace Synolor.Tests;

/// <summary>The flooded stage's types through the enemy system, on made-up tables.</summary>
public class Stage4Tests
{
    private const ushort WriterTile = 0x1234, BossTile = 0x0C40, WreckTile = 0x0C7F;

    /// <summary>Bytes of little-endian words.</summary>
    private static List<int> Bytes(params int[] words) => [.. words.SelectMany(w => new[] { w & 255, w >> 8 & 255 })];

    private static StageRun Run()
    {
        var sine = Enumerable.Range(0, 256).Select(i => (int)(Math.Sin(i * Math.PI / 128) * 0x3FFF)).ToList();
        var motion = new MotionTables(sine, sine, sine, Enumerable.Range(0, 256).ToList());
        // tiles58 from $FC92: the first set's five list addresses, all $FDD2: two entries, the next
        // row 32 words on, one entry, the end.
        var tiles58 = Bytes(0xFDD2, 0xFDD2, 0xFDD2, 0xFDD2, 0xFDD2);
        // Zeros pad from the end of the five addresses up to offset $FDD2 − $FC92 = $140, where
        // the list they all point to begins.
        tiles58.AddRange(new int[0xFDD2 - 0xFC92 - tiles58.Count]);
        // Two tile words, then the $FE word with its single byte 32 that moves on a row, one more
        // tile word, then the $FF end.
        tiles58.AddRange([.. Bytes(WriterTile, WriterTile + 1, 0xFE), 32, .. Bytes(WriterTile + 2, 0xFF)]);
        // lists7E from $FB93: 18 addresses, picture 0 (the body: two entries at row 8, columns
        // 20-21, palette 3) and 1-16 at $FBB7, the wreck at $FBC1.
        var lists7E = Bytes([.. Enumerable.Repeat(0xFBB7, 17), 0xFBC1,
            0x8000 | 8 * 32 + 20, BossTile, BossTile + 1, 0, 0,
            0x8000 | 8 * 32 + 20, WreckTile, 0]);
        var tables = new Dictionary<string, IReadOnlyList<int>>
        {
            ["tiles58"] = tiles58, ["places58"] = [0, 0, 80, 0], ["lists7E"] = lists7E,
            ["colours7E"] = Enumerable.Range(0, 96).ToList(), ["wallTiles4"] = new int[16],
        };
        foreach (var name in new[] { "frames17", "frames0F", "children83", "turns7B", "blocksA5", "beam81", "arm85", "moves7C" })
            tables[name] = [];
        var data = new EnemyData([], Stage4Boss.Type, [new EnemyDeath(0x50, 0, 0)], [0], new int[8], tables);
        var run = new StageRun(new ScrollSetup(0, 0, 0, 0, [], 15, 2, SideView: true), [], motion,
            new SpriteDefinitions(new Dictionary<int, IReadOnlyList<SpritePiece>>()), enemies: data,
            water: new Stage4Water(0, sine, new int[14]));
        run.SetSideViewGround((_, _) => 0, 64, new byte[1024]);
        while (run.Mode != StageMode.Play) run.Step(0);
        return run;
    }

    /// <summary>
    /// The first busy pool-B slot of a kind, or null when none is left; the boss test waits on that
    /// null.
    /// </summary>
    private static ObjectRecord? Live(StageRun run, int kind) =>
        run.Enemies.PoolB.Slots.FirstOrDefault(r => !r.IsFree && r.Kind == kind);

    [Fact]
    public void TheTileWriterWritesItsListIntoBg1sVideoMemory()
    {
        var run = Run();
        // A plain record of the writer type; one step lets it copy its list into BG1's video
        // memory, read back through Snapshot.
        run.Enemies.Create(new ScriptRecord(0, 0, false, Stage4Types.TileWriter, 0x0100));
        run.Step(0);

        var map = run.Bg1Video!.Snapshot();
        Assert.Contains(WriterTile, map);
        Assert.Contains((ushort)(WriterTile + 1), map);
        // The entry after the row step.
        Assert.Contains((ushort)(WriterTile + 2), map);
    }

    [Fact]
    public void ASplashIsMadeWhereAskedOneAtATime()
    {
        var run = Run();
        // Two splashes asked for before any step give one live object, the first: X $4000, and Y
        // 100 held in the high byte of Y.
        run.Types4!.MakeSplash(0x4000, 100);
        run.Types4.MakeSplash(0x5000, 90);

        var splashes = run.Enemies.PoolB.Slots.Where(r => !r.IsFree).ToList();
        var splash = Assert.Single(splashes);
        Assert.Equal((ushort)0x4000, splash.X);
        Assert.Equal(100, splash.Y >> 8);
    }

    [Fact]
    public void TheBossRisesUnderTheCutFightsAndItsDeathEndsTheStage()
    {
        var run = Run();
        run.Script.PaletteRequest = 12;
        int before = run.SideViewFrame()!.Bg1VScroll;
        run.Enemies.Create(new ScriptRecord(0, 0, false, Stage4Boss.Type, 0));
        Assert.Equal(-1, run.Rank.Timer);
        Assert.Contains(BossTile, run.Enemies.PictureWrites.Select(w => w.Value));

        run.Step(0);
        var rising = run.SideViewFrame()!;
        Assert.Equal(128, rising.Water.Bg1EndLine);
        Assert.Equal(before - WaterPicture.BossCutLine + 1 & 1023, rising.Bg1VScroll);
        for (int i = 0; i < WaterPicture.BossCutLine; i++) run.Step(0);
        var fighting = run.SideViewFrame()!;
        Assert.Equal(224, fighting.Water.Bg1EndLine);
        Assert.Equal(before, fighting.Bg1VScroll);
        Assert.Null(fighting.Water.Bg1Wave);

        Live(run, Stage4Boss.Type)!.Hit = 255;
        for (int i = 0; i < 64; i++) run.Step(0);
        var dying = run.SideViewFrame()!;
        Assert.Equal(24, dying.Water.Bg1FirstLine);
        Assert.Equal(128, dying.Water.Bg1EndLine);
        Assert.NotNull(dying.Water.Bg1Wave);
        Assert.NotEqual(dying.Water.Bg1Wave!.Value.Base, dying.Water.Bg1Wave.Value.Delta);
        Assert.Equal(0, run.Ship.StageEnd);

        uint score = run.Score.Value;
        // Up to 256 more steps until the boss's slot frees; by then StageEnd is set, the score has
        // changed and the wreck tile is in BG1's map.
        for (int i = 0; i < 256 && Live(run, Stage4Boss.Type) is not null; i++) run.Step(0);
        Assert.Null(Live(run, Stage4Boss.Type));
        Assert.NotEqual(0, run.Ship.StageEnd);
        Assert.NotEqual(score, run.Score.Value);
        Assert.Contains(WreckTile, run.Bg1Video!.Snapshot());
    }
}
