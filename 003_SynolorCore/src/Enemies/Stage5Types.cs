/*
 * Registers init and per-frame step handlers for a set of object kinds with the shared enemy
 * system, then runs each object as a small state machine kept in its record's generic fields. Init
 * handlers take a slot in pool B (or pool A for shots and helpers) and fill it from the script
 * record's argument bytes. Step handlers move, take damage, spawn children and draw, and return
 * After.Keep or After.Free. Objects link to each other by storing pool addresses in record fields,
 * which are turned back into slots with a 24-byte stride. State shared across objects is held
 * here: the five worm trail blocks, the frigate part lists keyed by the frigate's C value, and
 * four counters that stagger spawns and pick worm blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies;

/// <summary>
/// Stage 5 object types on the common enemy system.
/// </summary>
public sealed class Stage5Types
{
    /// <summary>
    /// A worm's head address in r.A is BlockFirst + BlockSize * index + 4, and BlockOf reverses it.
    /// For example, index 2 gives 1568 + 192 + 4 = 1764, and (1764 - 4 - 1568) / 96 = 2.
    /// </summary>
    private const int BlockFirst = 1568;
    private const int BlockSize = 96;
    /// <summary>
    /// Wait lengths for the wall, indexed by r.D &amp; 7 when a wait ends. The 48 at index 3 is the
    /// wait during which MakeD5 fires three times.
    /// </summary>
    private static readonly byte[] Wait9C = [1, 1, 1, 48, 48, 1, 1, 64];
    /// <summary>
    /// Three headings taken in turn by MakeD5 through _counter0854, which wraps from 3 to 0.
    /// </summary>
    private static readonly byte[] AngleD5 = [0, 0x55, 0xAA];
    /// <summary>
    /// Indexed by step &gt;&gt; 2 in Step06. Without the side bit, step runs 0..40, giving indices
    /// 0..10. With the side bit, step + 44 gives indices 11..21. A 0 hides the child, and 1..4 pick
    /// an entry of SpotX06.
    /// </summary>
    private static readonly byte[] Spot06 = [0, 1, 1, 1, 0, 0, 0, 2, 2, 2, 0, 0, 3, 3, 3, 0, 0, 0, 4, 4, 4, 0];
    /// <summary>
    /// X offsets added to the flash child's position; spot value n uses entry n - 1.
    /// </summary>
    private static readonly int[] SpotX06 = [7 << 10, 55 << 10, 59 << 10, 11 << 10];

    private readonly EnemySystem _e;
    /// <summary>
    /// Only entries 7 and 9 are read, as the fixed point the tower aims at.
    /// </summary>
    private readonly IReadOnlyList<int> _aimEE68;
    /// <summary>
    /// Indexed by (r.A &gt;&gt; 4) &amp; 15 in Step40, so it must hold at least 16 entries.
    /// </summary>
    private readonly IReadOnlyList<int> _frames40;
    /// <summary>
    /// Indexed by tier in DrawFlame96, where tier can reach 7 + 16 = 23.
    /// </summary>
    private readonly IReadOnlyList<int> _flame96;
    /// <summary>
    /// Read at even indices 2 * n for n in 0..15 in Step97.
    /// </summary>
    private readonly IReadOnlyList<int> _crackOffsets;
    /// <summary>
    /// Keyed by a frigate's C value (0x610 or 0x680). Each value holds up to eight pool-B addresses
    /// of its parts, and 0 marks no part. A new frigate of the same form replaces the list.
    /// </summary>
    private readonly Dictionary<int, ushort[]> _parts = new();

    // The worm body blocks: five records.
    private readonly Block[] _blocks = [.. Enumerable.Range(0, 5).Select(_ => new Block())];

    // The block-entry and crack counters.
    private ushort _counter0850, _counter0854, _counter0852, _counter0856;

    /// <summary>
    /// The tables are fetched before any handler is registered, so every handler can read them from
    /// the first frame.
    /// </summary>
    public Stage5Types(EnemySystem enemies)
    {
        _e = enemies;
        _aimEE68 = enemies.Data.Table("aimEE68");
        _crackOffsets = enemies.Data.Table("crackOffsets");
        _flame96 = enemies.Data.Table("flame96");
        _frames40 = enemies.Data.Table("frames40");

        // Each kind gets an init handler for script spawns and a step handler. Kinds that are only
        // ever spawned by other objects here get only a step handler.
        _e.RegisterInit(0x9E, Init9E); _e.RegisterEnemy(0x9E, Step9E); _e.RegisterBullet(0x44, Step44);
        _e.RegisterInit(0xDC, InitDC); _e.RegisterEnemy(0xDC, StepDC);
        _e.RegisterBullet(0x3D, Step3D); _e.RegisterBullet(0x3E, Step3E);
        _e.RegisterInit(0x96, Init96); _e.RegisterEnemy(0x96, Step96);
        _e.RegisterInit(0xA9, InitA9); _e.RegisterEnemy(0xA9, StepA9); _e.RegisterBullet(0x3B, Step3B);
        _e.RegisterInit(0xA7, InitA7); _e.RegisterEnemy(0xA7, StepA7);
        _e.RegisterInit(0xDE, InitDE); _e.RegisterEnemy(0xDE, StepDE);
        // Kind 1 (frigate parts) and kind 0x24 (flash child) step as no-ops, because PartsPass and
        // Step06 move, hit-test and draw them for their owners.
        _e.RegisterEnemy(1, (_, _) => After.Keep);
        _e.RegisterBullet(0x40, Step40);
        _e.RegisterInit(0x97, Init97); _e.RegisterEnemy(0x97, Step97);
        _e.RegisterEnemy(0x37, Step37); _e.RegisterEnemy(0x56, Step56);
        _e.RegisterInit(0x50, Init50); _e.RegisterBullet(0x06, Step06); _e.RegisterBullet(0x24, (_, _) => After.Keep);
        _e.RegisterInit(0xE1, InitE1); _e.RegisterEnemy(0xE1, StepE1);
        _e.RegisterBullet(0x41, Step41); _e.RegisterBullet(0x42, Step42);
        _e.RegisterInit(0x9C, Init9C); _e.RegisterEnemy(0x9C, Step9C);
        _e.RegisterInit(0xA8, InitA8); _e.RegisterEnemy(0xA8, StepA8);
        // Only the construction of this object matters here; the reference is not kept.
        _ = new Stage3LateTypes(enemies, true);
        Boss = new Stage5Boss(enemies);
    }

    /// <summary>The stage's boss.</summary>
    public Stage5Boss Boss { get; }

    /// <summary>
    /// Every draw goes through a null-conditional call, so nothing is drawn while the enemy system
    /// has no sprite list, but all movement and spawning still run.
    /// </summary>
    private SpriteList? Sprites => _e.Sprites;
    private void Draw(int definition, ObjectRecord r) => Sprites?.DrawShip(definition, r.X, r.Y);

    // ---- shared: spawning with the position byte ----

    /// <summary>The position byte of a spawn (0 → a random column).</summary>
    private int PositionByte(ScriptRecord record)
    {
        // The high byte of the argument, for example 0x34 from 0x3402. A zero byte is replaced by
        // a random value 0..255, so a spawn can ask for a random row or column.
        int b = record.Argument >> 8 & 0xFF;
        return b == 0 ? _e.Rng.Next() & 0xFF : b;
    }

    /// <summary>A pool-B slot back from its address.</summary>
    private ObjectRecord? PoolBRecord(int address)
    {
        // Turns a 16-bit address back into a slot. It rejects addresses below the pool, addresses
        // not on a 24-byte boundary, and addresses past the last slot. For example, FirstAddress +
        // 48 gives slot 2.
        int offset = address - _e.PoolB.FirstAddress;
        return offset < 0 || offset % 24 != 0 || offset / 24 >= _e.PoolB.Count
            ? null : _e.PoolB.Slots[offset / 24];
    }

    // ---- OBJ $9E – the rock shower ------------------------------------------

    private void Init9E(ScriptRecord record)
    {
        // The low byte of the argument chooses where the rock enters, and it stays in r.A to pick
        // the behaviour in Step9E.
        int index = _e.PoolB.Allocate();
        if (index < 0) return;
        ObjectRecord r = _e.PoolB.Slots[index];
        r.Kind = (ushort)record.Type;
        r.Mode = 3078;
        r.Size = (byte)_e.ScaleHitPoints(2);
        r.Hit = 0; r.B = 0;
        int origin = record.Argument & 0xFF;
        r.A = (ushort)origin;
        switch (origin)
        {
            // Origins 1 and 2 enter from the left edge moving right (Vx 128) or from X 32768
            // moving left (65408, which is -128).
            case 0x01:
                r.X = 0; r.Y = (ushort)(PositionByte(record) << 8);
                r.Vy = 0; r.Vx = 128; break;
            case 0x02:
                r.X = 32768; r.Y = (ushort)(PositionByte(record) << 8);
                r.Vy = 0; r.Vx = 65408; break;
            case 0x03:
                // Starts on the half of the screen opposite the ship: X is 0 when the ship's top
                // bit is set, and 0x8000 otherwise.
                r.X = (ushort)((_e.Ship!.X & 32768) ^ 32768);
                r.Y = (ushort)(PositionByte(record) << 8);
                r.Vy = 0;
                // Swaps the bytes of X, so delta is 0 for X 0 and 0x80 for X 0x8000.
                int delta = (r.X >> 8 | r.X << 8) & 0xFFFF;
                // Negates 2 * delta - 128, giving Vx 128 for X 0 and 0xFF80 (-128) for X 0x8000,
                // so the rock always heads toward the far half.
                r.Vx = (ushort)(~((delta << 1) - 128 & 0xFFFF) + 1); break;
            case 0x04:
                // Origin 4 and any other origin fall from the top at a column set by the position
                // byte << 7. Origin 4 falls slower (0x100 against 0x180).
                r.Y = 0; r.X = (ushort)(PositionByte(record) << 7);
                r.Vy = 0x100; r.Vx = 0; break;
            default:
                r.Y = 0; r.X = (ushort)(PositionByte(record) << 7);
                r.Vy = 0x180; r.Vx = 0; break;
        }
    }

    private After Step9E(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        // Y at or past 0xF000 frees the rock before any damage or drawing.
        if (r.Y >= 0xF000) return After.Free;
        // TakeDamage reports a kill, and the death is handed to Die, whose result becomes the step
        // result.
        if (EnemySystem.TakeDamage(r)) return _e.Die(slot, r);
        // Now and then a rock drops a small rock bullet ($44).
        if ((_e.Rng.Next() & 0xFF) == 0)
        {
            int bulletSlot = _e.PoolA.Allocate();
            if (bulletSlot >= 0)
            {
                ObjectRecord b = _e.PoolA.Slots[bulletSlot];
                b.Kind = 0x44; b.Mode = 3; b.X = r.X; b.Y = r.Y;
                // The bullet moves at twice the rock's speed. A rock from origin 4 gives it no
                // sideways speed, and A = origin & 3 makes origin-4 and origin-0 bullets use the
                // falling frames in Step44.
                b.Vx = (ushort)(r.A == 4 ? 0 : r.Vx << 1);
                b.Vy = (ushort)(r.Vy << 1);
                b.A = (ushort)(r.A & 3);
                _e.Sounds.Add(0x1B);
            }
        }
        // Rocks with origin 0 just fall and use the depth-based body frames.
        if (r.A == 0) { DrawBody(r); return After.Keep; }
        if (r.A == 4)
        {
            // For origin 4, B is set only once, when the rock first reaches Y 0x6000. It becomes
            // +16 or -16 toward the ship's X and is then added to Vx every frame, so the rock
            // curves ever faster toward that side.
            r.Vx = (ushort)(r.Vx + r.B);
            if (r.Y >= 0x6000 && r.B == 0) r.B = (ushort)(r.X < _e.Ship!.X ? 0x0010 : 0xFFF0);
            DrawBody(r); return After.Keep;
        }
        // Rocks moving sideways pick one of two frames by the sign of Vx.
        Draw((r.Vx & 0x8000) != 0 ? 0xC0BF : 0xC0BB, r);
        return After.Keep;
    }

    /// <summary>
    /// The frame steps by 4 at each depth threshold. For example, Y 0x3400 passes two thresholds
    /// and draws 0xC0B3.
    /// </summary>
    private void DrawBody(ObjectRecord r)
    {
        int definition = 0xC0AB;
        if (r.Y >= 0x1000) definition += 4;
        if (r.Y >= 0x3000) definition += 4;
        if (r.Y >= 0x5000) definition += 4;
        Draw(definition, r);
    }

    // ---- OBJ $44 – the small rock bullet ------------------------------------

    private After Step44(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
        // B counts frames, and B & 4 flips between two frames every four frames.
        r.B = (ushort)(r.B + 1);
        if (r.A == 0)
        {
            Draw(0xC0C3 + (r.B & 4), r);
            return After.Keep;
        }
        // Sideways bullets add 8 when Vx is negative, so left- and right-moving bullets use
        // different frame pairs.
        Draw(0xC0CB + (r.B & 4) + ((r.Vx & 0x8000) != 0 ? 8 : 0), r);
        return After.Keep;
    }

    // ---- OBJ $DC/$3D/$3E – the 3-D column ------------------------------------

    private void InitDC(ScriptRecord record)
    {
        // The pool-B record is taken first. The pool-A partner is then found by a scan from the
        // last slot down to slot 1, so slot 0 is never used for it.
        int index = _e.PoolB.Allocate();
        if (index < 0) return;
        int child = -1;
        for (int i = _e.PoolA.Count - 1; i >= 1 && child < 0; i--)
            if (_e.PoolA.Slots[i].IsFree) child = i;
        if (child < 0) return;
        ObjectRecord parent = _e.PoolA.Slots[child];
        parent.Kind = 0x3D; parent.Mode = 0;
        // The low byte of the argument is shifted left by 8 and then right by 1, so a byte of 0x40
        // gives X 0x2000.
        parent.X = (ushort)((record.Argument & 0xFF) << 8 >> 1);
        // The high byte comes from the argument's high byte, and the low byte from the following
        // trigger word.
        parent.Y = (ushort)(((record.Argument >> 8 & 0xFF) << 8) | _e.Script.FollowingTriggerWord & 0xFF);
        parent.A = 0; parent.B = 0;
        // The two records point at each other. The 0x3D drawing object keeps the 0xDC record's
        // address in E, so Fade3D can clear it. The 0xDC record keeps the pool-A address in E, so
        // StepDC can follow it.
        parent.E = (ushort)_e.PoolB.AddressOf(index);
        ObjectRecord own = _e.PoolB.Slots[index];
        own.Kind = 0xDC; own.Mode = 3078;
        own.X = parent.X; own.Y = parent.Y;
        own.E = (ushort)_e.PoolA.AddressOf(child);
    }

    /// <summary>
    /// Copies the 0x3D object's position each frame, so the 0xDC record stays where the column is
    /// drawn.
    /// </summary>
    private After StepDC(int slot, ObjectRecord r)
    {
        int child = r.E - _e.PoolA.FirstAddress;
        if (child >= 0 && child / 24 < _e.PoolA.Count)
        {
            ObjectRecord p = _e.PoolA.Slots[child / 24];
            r.X = p.X; r.Y = p.Y;
        }
        return After.Keep;
    }

    /// <summary>The perspective table: depth of an on-screen height.</summary>
    private int Perspective(int yHigh) => _e.Tables.Perspective[yHigh & 0xFF] & 0xFF;

    /// <summary>The offset that moves an X position to the other half of the screen.</summary>
    private static ushort Lane(ushort x) => (ushort)(((x & 0x4000 ^ 0x4000) << 1) - 0x4000);

    /// <summary>
    /// Advances a column by one row: the lateral speed changes by ±32 and the row moves
    /// up by $1000; returns whether the row was still at or below $1000.
    /// </summary>
    private static bool Column(ObjectRecord r)
    {
        // Vx grows by 32 toward the screen centre side on every row, so the row offsets are 32,
        // 96, 192 and so on, and the column bends. Callers zero Vx before the first row.
        r.Vx = (ushort)(r.Vx + ((r.X & 0x4000) == 0 ? 32 : -32));
        r.X = (ushort)(r.X + r.Vx);
        // Reports whether Y was at least 0x1000 before the step. Callers loop until a row lands
        // below 0x1000: from Y 0x2800, rows are drawn at 0x2800, 0x1800 and 0x0800.
        bool more = r.Y >= 0x1000;
        r.Y = (ushort)(r.Y - 0x1000);
        return more;
    }

    /// <summary>Draws <paramref name="definition"/> at (<c>r.X</c>, <c>r.Y</c>&gt;&gt;8).</summary>
    private void DrawColumn(ObjectRecord r, int definition)
        => Sprites?.DrawFlatAll(definition, r.X, r.Y >> 8);

    /// <summary>
    /// A short spark: X jitters by -0x400..0x3FF, it starts 0x800 above, Vx is -64..63, Vy is 0 to
    /// -511 (upward), and A = 8 frames of life.
    /// </summary>
    private void SparkSmall(ObjectRecord r)
    {
        int p = _e.PoolA.Allocate();
        if (p < 0) return;
        ObjectRecord c = _e.PoolA.Slots[p];
        c.Kind = 0x3E; c.Mode = 0;
        c.X = (ushort)(((_e.Rng.Next() & 0x07FF) - 0x400) + r.X);
        c.Y = (ushort)(r.Y - 0x800);
        c.Vx = (ushort)((_e.Rng.Next() & 0x7F) - 64);
        c.Vy = (ushort)(-(_e.Rng.Next() & 0x01FF));
        c.A = 8; c.B = 0;
    }

    /// <summary>
    /// A bigger spark: X jitters by -0x1000..0xFFF, it starts 0x1000 above, Vx is -128..127, Vy is
    /// -256..-767, and A = 16 frames of life.
    /// </summary>
    private void SparkBig(ObjectRecord r)
    {
        int p = _e.PoolA.Allocate();
        if (p < 0) return;
        ObjectRecord c = _e.PoolA.Slots[p];
        c.Kind = 0x3E; c.Mode = 0;
        c.X = (ushort)(((_e.Rng.Next() & 0x1FFF) - 0x1000) + r.X);
        c.Y = (ushort)(r.Y - 0x1000);
        c.Vx = (ushort)((_e.Rng.Next() & 0xFF) - 128);
        c.Vy = (ushort)(-((_e.Rng.Next() & 0x01FF) + 0x100));
        c.A = 16; c.B = 0;
    }

    /// <summary>The ground piece.</summary>
    private void Base3D(ObjectRecord r) { DrawColumn(r, 0xD80B + ((_e.Clock & 6) << 1)); SparkSmall(r); }

    /// <summary>The top piece at height $B800.</summary>
    private void Top3D(ObjectRecord r)
    {
        // Clock & 6 shifted left gives offsets 0, 4, 8, 12, and 12 is folded back to 4, so the
        // frames run 0, 4, 8, 4.
        int frame = (_e.Clock & 6) << 1;
        if (frame == 12) frame = 4;
        // Y is set to 0xB800 only for the draw and the spark, then restored, so the caller's Y is
        // left unchanged.
        ushort savedY = r.Y;
        r.Y = 0xB800;
        DrawColumn(r, 0xD81B + frame);
        SparkBig(r);
        r.Y = savedY;
        if ((_e.Clock & 7) == 0) _e.Sounds.Add(0x37);
    }

    private After Step3D(int slot, ObjectRecord r)
    {
        // The states in A: 0 grows the column, 1 holds it for 64 frames, 2 raises a second column,
        // 3 drops the first, 4 holds the tail for 64 frames, and 5 and up fade it and free it.
        switch (r.A)
        {
            case 0:
            {
                ushort x0 = r.X, y0 = r.Y;
                // Y is replaced by the perspective depth for drawing. The saved x0 and y0 are
                // restored at the end, because Column changes X and Y on every row.
                r.Y = (ushort)(Perspective(r.Y >> 8) << 8);
                Base3D(r);
                // B grows by 256 each frame. Its 0x0F00 nibble shifts the first row inside a
                // 0x1000 row, and its top nibble counts extra full rows. For example, B 0x1300
                // lowers the start by 0x300 and draws one body row before the two end pieces.
                r.B = (ushort)(r.B + 256);
                r.Y = (ushort)(r.Y - (r.B & 0x0F00));
                r.Vx = 0;
                int remaining = r.B & 0xF000;
                while (remaining != 0)
                {
                    DrawColumn(r, 0xD7B7); Column(r);
                    remaining = (remaining - 4096) & 0xFFFF;
                }
                DrawColumn(r, 0xD7B3); Column(r);
                DrawColumn(r, 0xD7AF); Column(r);
                // Once the last row ends with its top bit set but below 0xE000, the column has
                // reached its full height, and the state moves to holding.
                if ((r.Y & 0x8000) != 0 && r.Y < 0xE000) { r.A = 1; r.C = 0; }
                r.Y = y0; r.X = x0;
                return After.Keep;
            }
            case 1:
            {
                // C counts the 64 holding frames, and Picture3D keeps B growing, so the rows still
                // slide by 0x100 a frame.
                r.C = (ushort)(r.C + 1);
                if (r.C == 64) { r.A = 2; r.C = 0; }
                return Picture3D(r);
            }
            case 2: return Rise3D(r);
            case 3: return Fall3D(r);
            case 4:
            {
                r.B = (ushort)(r.B + 1);
                // After 64 tail frames, B is set to 0xE000, which Fade3D counts down 1024 a frame.
                if (r.B == 64) { r.A = 5; r.B = 0xE000; }
                return Tail3D(r);
            }
            default: return Fade3D(slot, r);
        }
    }

    /// <summary>
    /// Draws the base and body rows down to the first row that lands below 0x1000. Unlike state 0,
    /// there are no end pieces, and the row offset cycles every 16 frames through B &amp; 0x0F00.
    /// </summary>
    private After Picture3D(ObjectRecord r)
    {
        ushort x0 = r.X, y0 = r.Y;
        r.Y = (ushort)(Perspective(r.Y >> 8) << 8);
        Base3D(r);
        r.B = (ushort)(r.B + 256);
        r.Y = (ushort)(r.Y - (r.B & 0x0F00));
        r.Vx = 0;
        bool more;
        do
        {
            DrawColumn(r, 0xD7B7);
            more = Column(r);
        }
        while (more);
        r.Y = y0; r.X = x0;
        return After.Keep;
    }

    private After Rise3D(ObjectRecord r)
    {
        // C climbs 1024 a frame from 0, so after 48 frames it reaches 0xC000 and the column starts
        // to fall.
        r.C = (ushort)(r.C + 1024);
        // On the switch, X moves to the other lane for good, B takes the depth the fall starts
        // from, and Y is fixed at 0xB000 for the tail.
        if (r.C >= 0xC000)
        {
            r.A = 3;
            r.B = (ushort)(Perspective(r.Y >> 8) << 8);
            r.X = (ushort)(r.X + Lane(r.X));
            r.Y = 0xB000;
            return Fall3D(r);
        }
        ushort y0 = r.Y, x0 = r.X;
        r.Y = r.C;
        // The rising column is drawn in the other lane: Lane adds 0x4000 when bit 0x4000 of X is
        // clear, and subtracts 0x4000 when it is set.
        r.X = (ushort)(r.X + Lane(r.X));
        int columnCounter = 0;
        r.Vx = 0;
        int layer = 0;
        int topOffset = r.C - 40960;
        // Once C passes 0xA000, the top piece is drawn, and layer starts at the top nibble of the
        // excess. For example, C 0xB400 gives layer 1, so the first row uses layer 2 and the head
        // pieces shrink as the column rises.
        if (topOffset >= 0) { layer = (topOffset & 0xF000) >> 12; Top3D(r); }
        do
        {
            layer++;
            int definition;
            if (layer < 5)
            {
                // Layers 1 to 3 draw head pieces that flip every 16 clocks (+24), and layer 4 is a
                // fixed piece.
                if (layer == 4) definition = 0xD7D3;
                else
                {
                    definition = layer == 2 ? 0xD7E3 : layer == 1 ? 0xD7E7 : 0xD7DF;
                    if ((_e.Clock & 16) != 0) definition += 24;
                }
            }
            else
            {
                // Beyond layer 4, the counter falls by 0x1000 per row: 0xF000, 0xE000 and 0xD000
                // give 0xD7DB, and 0xC000 gives 0xD7D7. The body repeats three rows of one piece
                // and one of the other.
                columnCounter = (columnCounter - 4096) & 0xFFFF;
                definition = (columnCounter & 0x3000) != 0 ? 0xD7DB : 0xD7D7;
            }
            DrawColumn(r, definition);
        }
        while (Column(r));
        r.X = x0; r.Y = y0;
        // After the rising column, the first column is drawn too, so both show while C climbs.
        return Picture3D(r);
    }

    private After Fall3D(ObjectRecord r)
    {
        ushort savedY = r.Y;
        // B drops 256 a frame from the stored depth. When it goes negative, the state moves to 4
        // with B = 0 for the holding count.
        r.B = (ushort)(r.B - 256);
        r.Y = r.B;
        if ((r.B & 0x8000) != 0) { r.A++; r.B = 0; }
        else
        {
            ushort x0 = r.X;
            // X was already moved to the new lane when the fall began, so applying Lane again puts
            // the falling column back in the original lane, while the tail stays in the new one.
            r.X = (ushort)(r.X + Lane(r.X));
            r.Vx = 0;
            int columnCounter = 0;
            bool more;
            do
            {
                columnCounter++;
                // The first two rows use end pieces, and every later row uses the plain body
                // piece.
                DrawColumn(r, columnCounter == 1 ? 0xD7BF : columnCounter == 2 ? 0xD7BB : 0xD7B7);
                more = Column(r);
            }
            while (more);
            r.X = x0;
        }
        r.Y = savedY;
        return Tail3D(r);
    }

    private After Tail3D(ObjectRecord r)
    {
        // C keeps growing by 1024 a frame. Its 0x0F00 part offsets the first row, and its value
        // seeds the row counter, so the tail pattern slides over time.
        r.C = (ushort)(r.C + 1024);
        int columnCounter = r.C;
        Top3D(r);
        ushort y0 = r.Y;
        r.Y = (ushort)(r.Y + (r.C & 0x0F00));
        ushort x0 = r.X;
        r.Vx = 0;
        bool more;
        do
        {
            // Counting up by 0x1000 from C, rows whose 0x3000 bits are clear use 0xD7D7 and the
            // others 0xD7DB.
            columnCounter = (columnCounter + 4096) & 0xFFFF;
            DrawColumn(r, (columnCounter & 0x3000) == 0 ? 0xD7D7 : 0xD7DB);
            more = Column(r);
        }
        while (more);
        r.X = x0; r.Y = y0;
        return After.Keep;
    }

    private After Fade3D(int slot, ObjectRecord r)
    {
        Top3D(r);
        // B is widened to int before subtracting, so the result can go below zero. From 0xE000 it
        // takes 56 frames to reach 0 and one more to end.
        int segment = r.B - 1024;
        r.B = (ushort)segment;
        if (segment < 0)
        {
            // On the last frame, the linked 0xDC record is cleared through its address in E before
            // this object is freed.
            ObjectRecord? doomed = PoolBRecord(r.E);
            if (doomed is not null) { doomed.Kind = 0; doomed.Mode = 0; }
            return After.Free;
        }
        // Draws top-nibble-of-B rows, counting layer down to 1. For example, B 0x5400 gives layer
        // 6, and rows are drawn for layers 5, 4, 3, 2 and 1.
        int layer = ((r.B & 0xF000) >> 12) + 1;
        ushort y0 = r.Y;
        int remaining = r.B;
        // Shifts the first row down by 0x0C00 minus B's 0x0C00 bits, so the fade slides by a
        // quarter row every frame.
        r.Y = (ushort)(r.Y + (0x0C00 - (r.B & 0x0C00)));
        ushort x0 = r.X;
        r.Vx = 0;
        while ((layer = layer - 1) != 0)
        {
            int definition;
            if (layer < 4)
            {
                // The three head layers flip every 16 clocks by +36, and layer 4 is fixed.
                definition = layer == 2 ? 0xD7CB : layer == 1 ? 0xD7C7 : 0xD7CF;
                if ((_e.Clock & 16) != 0) definition += 36;
            }
            else if (layer == 4)
            {
                definition = 0xD7D3;
            }
            else
            {
                remaining = (remaining + 4096) & 0xFFFF;
                definition = (remaining & 0x3000) != 0 ? 0xD7DB : 0xD7D7;
            }
            DrawColumn(r, definition);
            Column(r);
        }
        r.X = x0; r.Y = y0;
        return After.Keep;
    }

    // ---- OBJ $3E – the small spark -------------------------------------------

    private After Step3E(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xD000 || r.X >= 0x9000) return After.Free;
        // A counts down. When it wraps past zero, the spark is freed, so a spark with A = 8 is
        // drawn for 8 frames.
        r.A = (ushort)(r.A - 1);
        if ((r.A & 0x8000) != 0) return After.Free;
        // Sparks from this file always have B = 0, so they use four frames chosen by A & 0x0C.
        Sprites?.DrawFirstFlat(r.B == 0 ? 0xD827 + (r.A & 0x0C) : 0xF676, r.X, r.Y);
        return After.Keep;
    }

    // ---- OBJ $96 – the flame spout -------------------------------------------

    private void Init96(ScriptRecord record)
    {
        int index = _e.PoolB.Allocate();
        if (index < 0) return;
        ObjectRecord r = _e.PoolB.Slots[index];
        r.Kind = (ushort)record.Type;
        r.Mode = 0; r.Size = 1; r.Hit = 0;
        // The spawn position is stored both in X/Y and in Vx/Vy. Vx/Vy hold the anchored spot,
        // because X/Y are overwritten for drawing in the flame state.
        r.Y = (ushort)((record.Argument & 0xFF) << 8);
        r.Vy = r.Y;
        r.X = (ushort)((record.Argument >> 8 & 0xFF) << 8 >> 1);
        r.Vx = r.X; r.A = 0; r.B = 0;
    }

    private After Step96(int slot, ObjectRecord r)
    {
        // The anchor is moved with the scenery by loading it into X/Y, moving it, and copying it
        // back.
        r.X = r.Vx; r.Y = r.Vy;
        _e.MoveWithScenery(r);
        r.Vx = r.X; r.Vy = r.Y;
        if (r.Y >= 0xF000) return After.Free;
        // Any state other than 1 is the idle animation with Mode 0. B counts to 23 frames, then
        // the flame state starts with a sound.
        if (r.A != 1)
        {
            r.Mode = 0;
            r.B = (ushort)(r.B + 1);
            Sprites?.DrawLarge(0xC107 + (r.B & 12), r.X, r.Y);
            if (r.B == 23)
            {
                r.A++;
                r.B = 0;
                _e.Sounds.Add(0x28);
            }
            return After.Keep;
        }
        // The flame state runs with Mode 3078 until B reaches 64, then returns to idle with B = 0.
        r.Mode = 3078;
        r.B = (ushort)(r.B + 1);
        if (r.B == 64)
        {
            r.A = 0; r.B = 0;
            return After.Keep;
        }
        // C cycles 0..11 to pick the tier group, and D turns by 8 a frame to swing the wobble.
        r.C = (ushort)(r.C + 1 >= 12 ? 0 : r.C + 1);
        r.D = (ushort)(r.D + 8);
        DrawFlame96(r);
        // Y is lifted above the anchor by B * 64, for example 0x800 at B = 32. DrawFlame96 has
        // already run from the anchor.
        r.Y = (ushort)(r.Vy - ((r.B << 8 & 0xFFFF) >> 2));
        return After.Keep;
    }

    private void DrawFlame96(ObjectRecord r)
    {
        if (Sprites is null) return;
        // tier is B >> 3 (0..7) plus 0, 8 or 16 from C & 12. The loop draws from tier down to the
        // start of its group of eight: B 20 and C 5 give tier 10, so tiers 10, 9 and 8 are drawn.
        int tier = (r.B >> 3) + ((r.C & 12) << 1);
        int angle = r.D;
        ushort segment = (ushort)((Perspective(r.Y >> 8) << 8) - (r.B << 8));
        do
        {
            // Each piece is offset by a table velocity for an angle that advances 12 per piece,
            // and it sits 0x800 lower than the one before.
            angle = (angle + 12) & 0xFFFF;
            var (vx, vy) = _e.Tables.VelocityE129(angle);
            Sprites.DrawFlatAll(0xC107 + 4 * (_flame96[tier] & 0xFF),
                (ushort)(r.X + vx), (ushort)(segment + vy) >> 8);
            segment += 0x0800;
            tier--;
        }
        while ((tier & 7) != 7);
    }

    // ---- OBJ $A9/$3B – the boulder -------------------------------------------

    private void InitA9(ScriptRecord record)
    {
        int index = _e.PoolB.Allocate();
        if (index < 0) return;
        ObjectRecord r = _e.PoolB.Slots[index];
        r.Kind = (ushort)record.Type;
        r.Mode = 3078;
        r.Size = (byte)_e.ScaleHitPoints(16);
        r.Hit = 0;
        r.X = (ushort)((record.Argument & 0xFF) << 8 >> 1);
        r.Y = 0;
        // The horizontal speed is 0x40..0x7F, signed toward the ship's X, and the drop is a steady
        // 0x30.
        int speed = (_e.Rng.Next() & 0x3F) + 0x40;
        r.Vx = (ushort)(r.X >= _e.Ship!.X ? -speed : speed);
        r.Vy = 0x30;
        r.A = 0;
    }

    private After StepA9(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
        // The hit flag is read before TakeDamage, so a surviving hit plays a sound.
        bool hit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r)) return _e.Die(slot, r);
        if (hit) _e.Sounds.Add(3);
        // A is the boulder's age in frames and drives every phase below.
        r.A++;
        // $80–$BF: a $3B child every 4 frames.
        if (r.A >= 0x80 && r.A < 0xC0 && (r.A & 3) == 0)
        {
            int p = _e.PoolA.Allocate();
            if (p >= 0)
            {
                ObjectRecord c = _e.PoolA.Slots[p];
                c.Kind = 0x3B; c.Mode = 3;
                c.X = r.X; c.Y = (ushort)(r.Y + 0x0800);
                c.Vx = 0; c.Vy = 0x180;
                c.A = (ushort)_e.PoolB.AddressOf(slot);   // the owner link
            }
        }
        ushort phase = r.A;
        // Frames 0x60..0x7F flash a sprite under the boulder. Frames 0x80..0xBF show a steady one
        // while the children drop.
        if (phase >= 0x60 && phase < 0x80)
            Sprites?.DrawLarge(0xC467 + (_e.Clock & 4), r.X, (ushort)(r.Y + 0x0600));
        else if (phase >= 0x80 && phase < 0xC0)
            Sprites?.DrawLarge(0xC46F, r.X, (ushort)(r.Y + 0x0600));
        // the body shape by the depth
        int d = 0xC457;
        if (r.Y >= 0x1000) d += 4;
        if (r.Y >= 0x2000) d += 4;
        if (r.Y >= 0x4000) d += 4;
        Draw(d, r);
        return After.Keep;
    }

    // ---- OBJ $3B – the boulder's child ---------------------------------------

    private After Step3B(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xD000 || r.X >= 0x9000) return After.Free;
        // A child follows its owner's X only while that slot still holds a 0xA9. Otherwise the
        // link is cut and the child keeps falling straight.
        if (r.A != 0)
        {
            ObjectRecord? owner = PoolBRecord(r.A);
            if (owner is not null && owner.Kind == 0xA9) r.X = owner.X;
            else r.A = 0;
        }
        Sprites?.DrawLarge(0xC47B, r.X, r.Y);
        return After.Keep;
    }

    // ---- OBJ $A7 – the saucer ------------------------------------------------

    private void InitA7(ScriptRecord record)
    {
        int index = _e.PoolB.Allocate();
        if (index < 0) return;
        ObjectRecord r = _e.PoolB.Slots[index];
        r.Kind = (ushort)record.Type;
        r.Mode = 3078;
        r.Size = (byte)_e.ScaleHitPoints(2);
        r.Hit = 0;
        r.X = (ushort)((record.Argument & 0xFF) << 8 >> 1);
        r.Y = 0;
        // Vx is a random -64..63, and Vy 0x200 drives the saucer down the screen.
        r.Vx = (ushort)((_e.Rng.Next() & 0x7F) - 64);
        r.Vy = 0x200;
        r.A = 0; r.B = 0;
    }

    private After StepA7(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        // X is moved by 0x800 before the compare, so the saucer is freed when X lies in
        // 0x9800..0xF7FF.
        if ((ushort)(r.X + 0x0800) >= 0xA000) return After.Free;
        if (r.Y >= 0xE000) return After.Free;
        if (EnemySystem.TakeDamage(r)) return _e.Die(slot, r);
        if (r.A == 1)                     // fire phase: five shots, turning by 16 each
        {
            // burstStep is 1 while C is at least 16 before this frame's subtraction.
            int burstStep = r.C >= 16 ? 1 : 0;
            // C starts at the ship angle + 48 and drops 16 per shot, so the five shots go at +32,
            // +16, 0, -16 and -32 around the ship.
            r.C = (ushort)(r.C - 16);
            _e.Fire(r, burstStep, r.C & 0xFF);
            if (--r.B == 0)
            {
                r.A++;
                r.Vy = (ushort)(r.Vy + 2);
            }
        }
        else if (r.A == 2)                // leaving phase
        {
            r.Vy = (ushort)(r.Vy + 2);
        }
        else                              // entry phase: decelerates to a stop
        {
            // From 0x200, Vy falls by 8 a frame and turns negative on the 65th frame. At that
            // point the saucer stops, aims, and loads five shots into B.
            r.Vy = (ushort)(r.Vy - 8);
            if ((r.Vy & 0x8000) != 0) { r.A++; r.Vx = 0; r.Vy = 0;
                r.C = (ushort)(_e.AngleToShip(r) + 48); r.B = 5; }
        }
        // frame picked by depth
        int frame = 0xC0DF;
        // Above Y 0x4000 one frame is used. Deeper, the base moves by 8 at 0x6000 and 0x8000, with
        // a +4 flicker every 2 clocks.
        if (r.Y >= 0x4000) frame = 0xC0EF;
        if (r.Y >= 0x6000) frame += 8;
        if (r.Y >= 0x8000) frame += 8;
        if (r.Y >= 0x4000 && (_e.Clock & 2) != 0) frame += 4;
        Draw(frame, r);
        return After.Keep;
    }

    // ---- OBJ $DE – the frigate with its orbiting parts -----------------------

    private void InitDE(ScriptRecord record)
    {
        int index = _e.PoolB.Allocate();
        if (index < 0) return;
        ObjectRecord r = _e.PoolB.Slots[index];
        r.Kind = (ushort)record.Type;
        r.Mode = 5130;
        r.Size = (byte)_e.ScaleHitPoints(128);
        r.Hit = 0;
        r.Y = 0xC000;
        int side;
        // A low byte of zero selects the aimed form. It takes the ship's side and records it in
        // HScroll.Quarter, and a later frigate of the other form reads that value and takes the
        // opposite side.
        bool aimed = (record.Argument & 0xFF) == 0;
        if (aimed)
        {
            // aimed form: stop depth $6000, side of the ship.
            r.D = 0x6000;
            side = _e.Ship!.X;
            _e.HScroll.Quarter = (ushort)side;
        }
        else
        {
            // other form: stop depth $8000, opposite side.
            r.D = 0x8000;
            side = _e.HScroll.Quarter ^ 0x4000;
        }
        // With bit 0x4000 set, the frigate starts at X 0xF000 and moves right by 0x80. Otherwise
        // it starts at 0x9000 and moves left. Vy 0xFF40 moves it up from Y 0xC000.
        if ((side & 0x4000) != 0) { r.X = 0xF000; r.Vx = 0x80; }
        else { r.X = 0x9000; r.Vx = 0xFF80; }
        r.Vy = 0xFF40;
        // C is also the key into _parts, so the form decides which part list the frigate owns.
        r.A = 0; r.B = 0; r.C = aimed ? (ushort)0x610 : (ushort)0x680;
        r.E = 0;
        var children = new ushort[8];
        _parts[r.C] = children;
        // Difficulty + 4 parts are tried. A failed allocation leaves a 0 entry, and each part
        // starts with random phases in A and B for PartsPass.
        for (int i = 0; i < _e.Difficulty + 4; i++)
        {
            int p = _e.PoolB.Allocate();
            if (p < 0) continue;
            ObjectRecord child = _e.PoolB.Slots[p];
            child.Kind = 1; child.Mode = 3078;
            child.Size = (byte)_e.ScaleHitPoints(32);
            child.Hit = 0;
            child.X = r.X; child.Y = r.Y;
            child.A = _e.Rng.Next();
            child.B = _e.Rng.Next();
            children[i] = (ushort)_e.PoolB.AddressOf(p);
        }
    }

    /// <summary>
    /// A frigate with no part list gets an empty array, so the loops that use it stop at its
    /// length.
    /// </summary>
    private ushort[] Parts(ObjectRecord r) => _parts.TryGetValue(r.C, out var p) ? p : [];

    /// <summary>Blows up the parts; a missing part advances the RNG three times.</summary>
    private void BlastParts(ObjectRecord r)
    {
        ushort[] children = Parts(r);
        // For each part index, a linked part explodes. Any index without a live part takes three
        // RNG draws instead.
        for (int i = 0; i < _e.Difficulty + 4; i++)
        {
            if (i < children.Length && children[i] != 0)
            {
                ObjectRecord? c = PoolBRecord(children[i]);
                if (c is not null) { _e.Explode(c, 2); continue; }
            }
            _e.Rng.Next(); _e.Rng.Next(); _e.Rng.Next();
        }
    }

    private After StepDE(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        // The frigate is freed when it leaves past Y 0xF000 or into the X band 0xA000..0xDFFF, and
        // its parts are blown up first.
        if (r.Y >= 0xF000 || (r.X >= 0xA000 && r.X < 0xE000)) { BlastParts(r); return After.Free; }
        bool hit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r))
        {
            BlastParts(r);
            return _e.Die(slot, r);
        }
        if (hit)
        {
            _e.Sounds.Add(3);
            // The first hit that finds Size below 32 plays a sound and scores 0x100. E = 1 stops
            // this from happening again.
            if (r.E == 0 && r.Size < 32) { _e.Sounds.Add(0x39); r.E++; _e.AddScore(0x100); }
        }
        switch (r.A)
        {
            // The weave runs B up by 3 a frame and takes Vx from a sine table, until Y passes the
            // stop depth in D. The frigate then climbs slowly at 0xFF80.
            case 1:                       // the weaving approach up to the stop depth
                r.B = (ushort)(r.B + 3);
                r.Vx = (ushort)_e.Tables.SineE529[r.B & 0xFF];
                if (r.Y < r.D) { r.A++; r.B = 0; r.Vx = 0; r.Vy = 0xFF80; }
                break;
            case 2:                       // the attack with the $40 shot pairs
            {
                // B is checked before it is raised by 2, so a pair is fired at B 0, 128, 256, 384
                // and 512, five volleys, while Size is still 32 or more. The second shot needs the
                // first to have found a slot.
                if (r.Size >= 32 && (r.B & 127) == 0)
                {
                    _e.Sounds.Add(0x1B);
                    if (Shot40(r, 0x80, 0x0008)) Shot40(r, 0x7F, 0xFFF8);
                }
                r.B = (ushort)(r.B + 2);
                // The +64 index offsets the weave from the entry weave by a quarter of the table.
                r.Vx = (ushort)_e.Tables.SineE529[(r.B + 64) & 0xFF];
                // 0x202 is reached after 257 frames. The frigate then leaves upward and outward on
                // its own side.
                if (r.B == 0x202) { r.A++; r.B = 0; r.Vy = 0xFFC0;
                    r.Vx = (ushort)((r.X & 0x4000) == 0 ? 0x80 : 0xFF80); }
                break;
            }
            case 3: break;
            default:                      // the entry
                // The entry keeps its starting velocity for 112 frames. The weave then starts at B
                // = 64.
                if (++r.B == 112)
                {
                    r.Vx = 0;
                    r.A++; r.B = 64;
                }
                break;
        }
        PartsPass(r);
        DrawDE(r);
        return After.Keep;
    }

    private void DrawDE(ObjectRecord r)
    {
        int mouth = 0xDAB7;
        // A healthy frigate shows a warning overlay during the last 32 counts of each 128-count
        // attack cycle, stepping through four sprites as g passes 104, 112 and 120.
        if ((r.Size & 255) >= 32)
        {
            mouth = 0xDAA7;
            int g = r.B & 0x7F;
            if (r.A == 2 && g >= 0x60)
            {
                Sprites?.DrawLarge(g < 104 ? 0xDACF : g < 112 ? 0xDAD3 : g < 120 ? 0xDAD7 : 0xDADB, r.X, r.Y);
                mouth = 0xDAAF;
            }
        }
        int f = _e.Clock & 4;
        Draw(mouth + f, r);
        ushort[] children = Parts(r);
        // Only parts flagged by PartsPass (E ≠ 0) are drawn here, after the body. All other parts
        // were already drawn before it.
        for (int i = 0; i < _e.Difficulty + 4 && i < children.Length; i++)
            if (children[i] != 0)
            {
                ObjectRecord? c = PoolBRecord(children[i]);
                if (c is not null && c.E != 0) Draw(0xDA8F + f, c);
            }
    }

    // ---- OBJ $40 – the weaving shot ------------------------------------------

    private bool Shot40(ObjectRecord r, int angle, int velocity)
    {
        // Returns false when pool A is full, which makes StepDE skip the mirrored shot.
        int index = _e.PoolA.Allocate();
        if (index < 0) return false;
        ObjectRecord c = _e.PoolA.Slots[index];
        c.Kind = 0x40; c.Mode = 3;
        c.X = r.X; c.Y = (ushort)(r.Y + 0x0400);
        // A is the starting phase and B the phase step per frame. The pair uses 0x80 with +8 and
        // 0x7F with -8, so the two shots weave as mirror images.
        c.Vx = 0; c.Vy = 0x180; c.A = (ushort)angle; c.B = (ushort)velocity;
        return true;
    }

    private void PartsPass(ObjectRecord parent)
    {
        ushort[] children = Parts(parent);
        ushort x0 = parent.X, y0 = parent.Y;
        for (int i = 0; i < _e.Difficulty + 4 && i < children.Length; i++)
        {
            if (children[i] == 0) continue;
            ObjectRecord? c = PoolBRecord(children[i]);
            if (c is null) continue;
            // A destroyed part explodes, loses its link in the parent's list, and scores 0x30.
            if (EnemySystem.TakeDamage(c))
            {
                _e.Explode(c, 2);
                children[i] = 0;
                _e.AddScore(0x0030);
                continue;
            }
            // Each part keeps its own phases: X swings four times the table value around the
            // parent, and Y adds one table value at a quarter-turn offset to twice another.
            c.A = (ushort)(c.A + 4);
            ushort x = (ushort)((ushort)_e.Tables.SineE329[c.A & 0xFF] * 4 + x0);
            int y1 = (ushort)_e.Tables.SineE329[(c.A + 192) & 0xFF];
            c.B = (ushort)(c.B + 4);
            int ym = (((ushort)_e.Tables.SineE329[c.B & 0xFF] << 1) & 0xFFFF) + y1 & 0xFFFF;
            c.X = x; c.Y = (ushort)(ym + y0);
            // A part whose Y offset is negative is flagged for DrawDE and is not drawn here.
            if ((ym & 0x8000) != 0) { c.E = 1; continue; }
            Draw(0xDA8F + (_e.Clock & 4), c);
            c.E = 0;
        }
    }

    private After Step40(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000) return After.Free;
        // The phase advances by B each frame, and Vx follows the sine table, so the shot weaves
        // while it falls.
        r.A = (ushort)(r.A + r.B);
        r.Vx = (ushort)_e.Tables.SineE129[r.A & 0xFF];
        int frame = _frames40[(r.A >> 4) & 0xF] & 0xFF;
        // Table frame 10 alternates with frame 11 every two clocks.
        if (frame == 10) frame += (_e.Clock >> 1) & 1;
        Draw(0xDABF + frame * 4, r);
        return After.Keep;
    }

    // ---- OBJ $A8 – the rock spawner and its rocks ----------------------------

    private void InitA8(ScriptRecord record)
    {
        int index = _e.PoolB.Allocate();
        if (index < 0) return;
        ObjectRecord r = _e.PoolB.Slots[index];
        r.Kind = (ushort)record.Type;
        r.Mode = 0; r.Size = 0; r.Hit = 0;
        r.Y = 0;
        r.X = (ushort)((record.Argument & 0xFF) << 8 >> 1);
        // The high byte of the argument is the delay in frames before the spawner starts. B = 0
        // marks the record as the spawner rather than a rock.
        r.A = (ushort)((record.Argument >> 8) & 0xFF);
        r.B = 0;
    }

    private After StepA8(int slot, ObjectRecord r)
    {
        if (r.B == 0)                              // the spawner, moving with the scenery
        {
            _e.MoveWithScenery(r);
            if (r.Y >= 0xF000) return After.Free;
            // After the delay, each frame has a 1-in-64 chance to throw a rock.
            if (r.A != 0) { r.A--; return After.Keep; }
            if ((_e.Rng.Next() & 63) != 0) return After.Keep;
            int p = _e.PoolB.Allocate();
            if (p < 0) return After.Keep;
            ObjectRecord child = _e.PoolB.Slots[p];
            child.Kind = 0xA8; child.Mode = 3078;
            child.Size = (byte)_e.ScaleHitPoints(2);
            child.Hit = 0;
            child.Y = r.Y; child.X = r.X;
            child.Vx = (ushort)((_e.Rng.Next() & 0x7F) - 64);
            // Vy is 0xFE00..0xFE3F, a strong upward throw that gravity in the rock branch then
            // turns around.
            child.Vy = (ushort)((_e.Rng.Next() & 0x3F) + 0xFE00);
            child.A = 0; child.B = 1;
            return After.Keep;
        }
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
        if (EnemySystem.TakeDamage(r)) return _e.Die(slot, r);
        // Vy grows by 8 each frame, and A is the rock's age.
        r.Vy = (ushort)(r.Vy + 8);                     // gravity
        r.A++;
        if (r.A >= 144) return After.Free;
        // Frames 128..143 draw a fixed sprite with Mode 0 and a slow upward Vy. The rock is freed
        // at 144.
        if (r.A >= 128)
        {
            r.Mode = 0;
            r.Vy = 0xFF80;
            Sprites?.DrawLarge(0xC453, r.X, r.Y);
            return After.Keep;
        }
        int a = r.A;
        // From 0x40 on, the age is mirrored: for a = 0x40, -a & 0xFFFF plus 127 is 0x1003F, and (a
        // >> 1) & 28 gives 28. For a = 0x7F it gives 0. The frame offset rises 0..28 and then
        // falls back.
        if (a >= 0x40) a = (-a & 0xFFFF) + 127;
        Sprites?.DrawLarge(0xC433 + ((a >> 1) & 28), r.X, r.Y);
        return After.Keep;
    }

    // ---- OBJ $9C – the tunnel wall -------------------------------------------

    /// <summary>The tile position of the tunnel wall for a phase <paramref name="a"/>, shifted by <c>r.B</c>/4.</summary>
    private static ushort Fce4(int a, ObjectRecord r)
    {
        // For example, a = 0 becomes 240, s2 = 0x3C0, and 0x3E0 - 0x3C0 = 0x20 with no 0x400 bit,
        // so the result is 0x20 + (B >> 2).
        a = (a + 240) & 511;
        int s2 = (a << 2) & 0xFFFF;
        return (ushort)(((0x3E0 - (s2 & 0x3FF) & 0xFFFF) + (s2 & 0x400) & 0xFFFF) + (r.B >> 2) & 0xFFFF);
    }

    private void Init9C(ScriptRecord record)
    {
        int index = _e.PoolB.Allocate();
        if (index < 0) return;
        ObjectRecord r = _e.PoolB.Slots[index];
        r.Kind = (ushort)record.Type;
        r.Mode = 0; r.Size = 0; r.Hit = 0;
        // Unlike the other spawns, X is the low byte shifted by 8 with no halving.
        r.X = (ushort)((record.Argument & 0xFF) << 8);
        r.Y = 0; r.A = 0; r.C = 32; r.D = 0;
        // Each wall takes the next value of the shared counter. Its low three bits choose the
        // clock phase it draws on, so walls spawned together draw on different frames.
        r.E = _counter0850++;
        // B feeds the B/4 term of Fce4, and Vy keeps the wall's tile position for every later
        // draw.
        r.B = (ushort)((record.Argument & 0xFF) - 8);
        r.Vy = Fce4(record.TriggerWord + 40, r);
    }

    private After Step9C(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        if (r.Y >= 0xF000) return After.Free;
        if (r.A == 0)
        {
            // Fires while the wait after pattern 3 runs. That wait is Wait9C[3] = 48, and the
            // check is made before the decrement at C 48, 32 and 16, so three shots fire if the
            // wall is at Y 0x3800 or lower.
            if ((r.D & 7) == 4 && (r.C & 15) == 0 && r.Y >= 0x3800) MakeD5(r);
            // When the wait ends, the next wait length is loaded from Wait9C, and D moves on to
            // the next pattern.
            if (--r.C != 0) return After.Keep;
            r.A++;
            r.C = Wait9C[r.D & 7];
            r.D++;
            return After.Keep;
        }
        // The draw waits for this wall's clock phase. It then draws the pattern just chosen ((D -
        // 1) & 7) and returns to waiting.
        if ((_e.Clock & 7) == (r.E & 7))
        {
            r.A = 0;                                       // back to the wait
            _e.DrawTileStream(_e.TileStreamWord(0xFDE4 + 2 * ((r.D - 1) & 7)), r.Vy);
        }
        return After.Keep;
    }

    /// <summary>One of the three angled shots.</summary>
    private void MakeD5(ObjectRecord parent)
    {
        int index = _e.PoolB.Allocate();
        if (index < 0) return;
        ObjectRecord r = _e.PoolB.Slots[index];
        r.Kind = 0xD5; r.Mode = 3078;
        r.Size = (byte)_e.ScaleHitPoints(8);
        r.Hit = 0;
        r.X = parent.X;
        r.Y = (ushort)(parent.Y - 0x800);
        r.A = 0;
        r.B = 0x20;
        // The shot takes bit 0 of the wall's stagger value.
        r.E = (ushort)(parent.E & 1);
        r.C = AngleD5[_counter0854];
        var (vx, vy) = _e.Tables.VelocityE129(r.C);
        // Vx is doubled against Vy, so the shot's path is stretched sideways.
        r.Vy = vy; r.Vx = (ushort)(vx << 1);
        if (++_counter0854 == 3) _counter0854 = 0;
    }

    // ---- OBJ $97 – the crack that releases a worm ----------------------------

    /// <summary>The block of a worm by its head address.</summary>
    private Block? BlockOf(ushort head)
    {
        int i = (head - 4 - BlockFirst) / BlockSize;
        return i < 0 || i >= _blocks.Length ? null : _blocks[i];
    }

    private void Init97(ScriptRecord record)
    {
        // Live worm blocks are added onto whatever the counter already holds. For example, with
        // one live worm, the first call reaches 1 and spawns, and the next call reaches 2, resets
        // the counter and spawns nothing.
        foreach (Block b in _blocks) if (b.Kind == 0x37) _counter0852++;
        if ((short)_counter0852 >= 2) { _counter0852 = 0; return; }
        int index = _e.PoolB.Allocate();
        if (index < 0) return;
        ObjectRecord r = _e.PoolB.Slots[index];
        r.Kind = (ushort)record.Type;
        r.Mode = 0; r.Size = 0; r.Hit = 0;
        // Vx keeps the argument's high byte: bit 0x80 selects the single-piece form, and bit 0
        // chooses that form's tile stream and worm offset.
        r.Vx = (ushort)(record.Argument >> 8 & 0xFF);
        r.X = (ushort)((record.Argument & 0xFF) << 8);
        r.Y = 0; r.C = 160; r.A = 0; r.D = 0;
        r.E = (ushort)record.TriggerWord;
        // The multi-piece form keeps the trigger word in E and steps D from 0. The single-piece
        // form takes a stagger phase in D and a fixed tile position in E.
        if ((r.Vx & 0x80) == 0) return;
        r.D = _counter0850++;
        // B holds X with its bytes swapped, so Fce4's B >> 2 term follows the crack's column.
        r.B = (ushort)(r.X >> 8 | r.X << 8);
        r.E = Fce4(record.TriggerWord, r);
    }

    private After Step97(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        if (r.Y >= 0xF000) return After.Free;
        if (r.A == 0)
        {
            // Every crack waits 160 frames (C) before drawing anything.
            if (--r.C == 0) r.A++;
            return After.Keep;
        }
        if ((r.Vx & 0x80) == 0)
        {
            // Draws one piece per eight frames, on the clock phase equal to D. n picks pieces
            // 0..7, or 8..15 when Vx is non-zero.
            if ((_e.Clock & 7) != r.D) return After.Keep;
            int n = r.Vx != 0 ? r.D + 8 : r.D;
            // Even pieces add 0xE000 before the byte swap. For example, X 0x4000 becomes 0x2000,
            // so B = 0x0020 and Fce4 adds 8.
            int x = (r.X + ((n & 1) == 0 ? 0xE000 : 0)) & 0xFFFF;
            r.B = (ushort)(x >> 8 | x << 8);
            _e.DrawTileStream(_e.TileStreamWord(0xFDC4 + 2 * n),
                Fce4(r.E + _crackOffsets[2 * n], r));
            // After the eighth piece, the worm is released and the crack dies.
            if (++r.D != 8) return After.Keep;
        }
        else
        {
            // The single-piece form draws once, on the frame matching its stagger phase, then
            // releases the worm.
            if ((_e.Clock & 15) != (r.D & 15)) return After.Keep;
            _e.DrawTileStream(_e.TileStreamWord(0xFF38 + 2 * (r.Vx & 1)), r.E);
        }
        MakeWorm(r);
        return _e.Die(slot, r);
    }

    private void MakeWorm(ObjectRecord p)
    {
        // No worm is made once the counter left by Init97 is 3 or more.
        if ((short)_counter0852 >= 3) return;
        int index = _e.PoolB.Allocate();
        if (index < 0) return;
        ObjectRecord r = _e.PoolB.Slots[index];
        r.Kind = 0x37; r.Mode = 3078;
        r.Size = (byte)_e.ScaleHitPoints(24);
        r.Hit = 0; r.Vy = 0; r.C = 0; r.E = 0;
        r.D = 0; r.B = 0;
        if ((p.Vx & 0x80) != 0)
        {
            // A worm from the single-piece form appears 0x2000 below the crack, moved 3072 right
            // when bit 0 is set.
            r.Y = (ushort)(p.Y + 0x2000);
            r.X = (p.Vx & 1) == 0 ? p.X : (ushort)(p.X + 3072);
        }
        else { r.X = p.X; r.Y = p.Y; }
        r.Vx = 0;
        int blockIndex = Array.FindIndex(_blocks, b => b.Kind == 0);
        // Block 1 is passed over while the 0x680 frigate still has its first part, and the next
        // free block from index 2 is used instead.
        if (blockIndex == 1 && _parts.TryGetValue(0x680, out var owned) && owned[0] != 0)
            blockIndex = Array.FindIndex(_blocks, 2, b => b.Kind == 0);
        // With no free block, the new record's Kind is cleared and no link is made.
        if (blockIndex < 0) { r.Kind = 0; return; }     // no free block
        r.A = (ushort)(BlockFirst + BlockSize * blockIndex + 4);
        Block b = _blocks[blockIndex];
        // Index cycles 0, 1, 2 across worms and is matched against Clock & 3 in Step37, so worms
        // record their trails on different frames.
        b.Kind = 0x37; b.Index = _counter0856;
        if (++_counter0856 == 3) _counter0856 = 0;
        // All 14 trail entries start at the spawn point, so the body first appears stacked on the
        // head.
        for (int i = 0; i < 14; i++) { b.X[i] = r.X; b.Y[i] = r.Y; b.C[i] = r.C; }
    }

    // ---- OBJ $37 – the rock worm ---------------------------------------------

    private static int Turn(int heading, int target, int rate)
    {
        if (heading == target) return heading;
        // Turns by rate along the shorter way round the 256-step circle. For example, heading 5
        // and target 250 give a difference with bit 128 clear, so the heading moves down to 3.
        return ((heading - target) & 128) == 0 ? (heading - rate) & 255 : (heading + rate) & 255;
    }

    private static int Abs16(int d)
    {
        d &= 0xFFFF;
        // Takes the magnitude of a 16-bit signed difference, so 0xFFF0 gives 0x10.
        return (d & 0x8000) == 0 ? d : -d & 0xFFFF;
    }

    /// <summary>Turns a worm away from another worm close by.</summary>
    private int Avoid(ObjectRecord r)
    {
        // A worm flagged by another worm's avoidance skips its own turn once, and the flag is
        // cleared.
        if ((r.D & 0x8000) != 0) { r.D = 0; return r.C; }
        int heading = r.C;
        for (int i = 0; i < _e.PoolB.Count; i++)
        {
            ObjectRecord c = _e.PoolB.Slots[i];
            if (c.Kind == 0x37 && !ReferenceEquals(c, r)
                && Abs16((c.X & 0xFF00) - (r.X & 0xFF00)) < 0x1000
                && Abs16((c.Y & 0xFF00) - (r.Y & 0xFF00)) < 0x1000)
            {
                // Only the first close worm, within 0x1000 on both axes (comparing high bytes
                // only), is handled. The heading moves by 4, and that worm is flagged so it does
                // not also turn this frame.
                heading = (c.D & 0xFF) < r.C ? (heading + 4) & 255 : (heading - 4) & 255;
                c.D |= 0x8000;
                return heading;
            }
        }
        return heading;
    }

    private void Steer(ObjectRecord r)
    {
        bool turn = true;
        if (r.B != 0)
        {
            // While B is set, E counts down frames in which the worm does not turn toward the
            // ship. When E reaches zero, B is cleared.
            if (--r.E != 0) turn = false;
            else r.B = 0;
        }
        if (turn) r.C = (ushort)Turn(r.C & 255, _e.AngleToShip(r) & 255, 2);
        r.C = (ushort)Avoid(r);
        var (vx, vy) = _e.Tables.VelocityE129(r.C);
        // The step is 1.25 times the table X and 0.75 times the table Y. For example, vx = vy = 64
        // moves the worm 80 across and 48 down.
        r.X = (ushort)(r.X + vx + ((short)vx >> 2));
        r.Y = (ushort)(r.Y + ((short)vy >> 1) + ((short)vy >> 2));
        // Vy is the worm's age. After 256 frames, or whenever it is within 0x1000 of the ship on
        // both axes, the freeze is re-armed with E = 8. An old worm therefore never turns toward
        // the ship again, and a close one keeps its heading for 8 frames after leaving.
        if ((short)(r.Vy - 256) >= 0
            || (Abs16(r.X - _e.Ship!.X) < 0x1000 && Abs16(r.Y - _e.Ship.Y) < 0x1000))
        {
            r.B = 1;
            r.E = 8;
        }
    }

    private After Step37(int slot, ObjectRecord r)
    {
        // Vy is used as an age counter, not as a velocity. Steer reads it.
        r.Vy++;
        Steer(r);
        bool hit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r))
        {
            // On a kill, the block and the record both become kind 0x56, and C is reset to 0 so
            // Step56 can count segments off the screen.
            Block? body = BlockOf(r.A);
            if (body is not null) body.Kind = 0x56;
            r.Kind = 0x56; r.Mode = 0; r.B = 0; r.C = 0;
            _e.AddScore(0x0120);
            _e.Sounds.Add(0x23);
            return _e.Explode(r, 6);
        }
        if (hit) _e.Sounds.Add(3);
        Block? b = BlockOf(r.A);
        // The worm leaves only once it is at least 256 frames old and outside the visible X band,
        // or when it passes Y 0xD000. Its block is then released.
        if ((r.Vy >= 256 && (ushort)(r.X + 0x0800) >= 0xA000) || r.Y >= 0xD000)
        {
            if (b is not null) b.Kind = 0;
            return After.Free;
        }
        if (b is null) return After.Keep;
        // ((C + 8) & 0xF0) / 4 rounds the heading to one of 16 directions, 4 definitions apart.
        // For example, C 0x47 gives 16.
        Draw(0xBD67 + (((r.C + 8 & 0xF0) / 4)), r);
        // Entry 0 takes the head's position only on this worm's clock phase. Six body segments are
        // drawn from the even entries 2..12.
        if ((_e.Clock & 3) == b.Index)
        {
            b.X[0] = r.X; b.Y[0] = r.Y; b.C[0] = r.C;
        }
        for (int i = 2; i <= 12; i += 2)
            Sprites?.DrawShip(0xBDA7 + (((b.C[i] + 8) & 0xF0) / 4), b.X[i], b.Y[i]);
        r.D |= r.C;
        if ((_e.Clock & 3) != b.Index) return After.Keep;
        // On the same phase the trail shifts down one entry, so each entry lags the one before by
        // four frames.
        for (int i = 13; i >= 1; i--)
        {
            b.X[i] = b.X[i - 1]; b.Y[i] = b.Y[i - 1]; b.C[i] = b.C[i - 1];
        }
        return After.Keep;
    }

    // ---- OBJ $56 – the dying worm's scattering segments ----------------------

    private After Step56(int slot, ObjectRecord r)
    {
        // A worm with no block keeps its record without drawing or freeing it.
        Block? b = BlockOf(r.A);
        if (b is null) return After.Keep;
        if (r.C == 13)
        {
            b.Kind = 0;                                // block freed after the 13 segments
            return After.Free;
        }
        ushort x0 = r.X, y0 = r.Y;
        for (int i = 0; i < 13; i++)
        {
            // 0xFFFF marks a segment already gone. Headings stored in the trail are 0..255, so
            // they never match it.
            if (b.C[i] == 0xFFFF) continue;
            // Each segment flies off along its last heading at twice the bullet speed. r.X/r.Y are
            // set to it for the bounds check and restored after the loop.
            var (vx, vy) = _e.VelocityBullet(b.C[i] & 0xFF);
            b.X[i] = (ushort)(b.X[i] + (vx << 1));
            r.X = b.X[i];
            b.Y[i] = (ushort)(b.Y[i] + (vy << 1));
            r.Y = b.Y[i];
            // A segment that leaves is counted in C. At 13, the block and the record are freed on
            // the next frame.
            if (r.Y >= 0xF000 || r.X >= 0x9000) { r.C++; b.C[i] = 0xFFFF; }
            Sprites?.DrawShip(0xBDA7 + (_e.Rng.Next() & 60), b.X[i], b.Y[i]);
        }
        r.X = x0; r.Y = y0;
        return After.Keep;
    }

    // ---- OBJ $50/$06/$24 – the flash and its child ---------------------------

    private void Init50(ScriptRecord record)
    {
        int index = _e.PoolA.Allocate();
        if (index < 0) return;
        ObjectRecord r = _e.PoolA.Slots[index];
        // The spawned object is kind 0x06 in pool A. Vx and Vy hold its anchored position, because
        // X/Y are copied from them only after the child is placed.
        r.Kind = 0x06; r.Mode = 0;
        r.Size = 0; r.Hit = 0;
        r.Vy = (ushort)((record.Argument & 0xFF) << 8);
        int sideByte = record.Argument >> 8 & 0xFF;
        r.Vx = (ushort)(sideByte << 8 >> 1);
        // Bit 0 of the high byte picks the sound, the second half of Spot06, and a sprite offset
        // of 44.
        r.B = (ushort)(sideByte & 1);
        _e.Sounds.Add(r.B != 0 ? 0x29 : 0x2A);
        r.A = 0; r.C = 0;
    }

    private After Step06(int slot, ObjectRecord r)
    {
        if (r.C == 0)
        {
            // The helper is allocated on the first frame. Allocation is retried on each later
            // frame until a slot is found, and its address in C is how ChildOf finds it.
            int p = _e.PoolA.Allocate();
            if (p >= 0) { r.C = (ushort)_e.PoolA.AddressOf(p); _e.PoolA.Slots[p].Kind = 0x24; _e.PoolA.Slots[p].Mode = 0; }
        }
        // The anchored position follows the scroll offsets each frame.
        r.Vx = (ushort)(r.Vx + _e.Offsets.ShiftX);
        r.Vy = (ushort)(r.Vy + _e.Offsets.ShiftY);
        if (r.Vy >= 0xE000) return End06(r);
        r.A++;
        // A counts frames, and the flash ends on frame 88. step changes every 8 frames through 0,
        // 4, ..., 40.
        if ((r.A & 120) == 88) return End06(r);
        int step = (r.A & 120) >> 1;
        if (r.B != 0) step += 44;
        ObjectRecord? child = ChildOf(r);
        if (child is not null)
        {
            int spot = Spot06[step >> 2];
            // For a 0 in Spot06, the helper's Mode, Size and Hit are zeroed. Otherwise it is
            // placed near one of four offsets with random jitter, 0x1000 above, using the X/Y from
            // before this frame's update.
            if (spot == 0) { child.Mode = 0; child.Size = 0; child.Hit = 0; }
            else
            {
                child.X = (ushort)(((_e.Rng.Next() & 2047) - 1024) + SpotX06[spot - 1] + r.X);
                child.Y = (ushort)(((_e.Rng.Next() & 1023) - 512) + 0xF000 + r.Y);
                child.Mode = 3;
            }
        }
        r.X = r.Vx; r.Y = r.Vy;
        Draw(0xA96F + step, r);
        return After.Keep;
    }

    private ObjectRecord? ChildOf(ObjectRecord r)
    {
        int offset = r.C - _e.PoolA.FirstAddress;
        // A zero C means the helper has not been linked yet.
        return r.C == 0 || offset < 0 || offset % 24 != 0 || offset / 24 >= _e.PoolA.Count
            ? null : _e.PoolA.Slots[offset / 24];
    }

    private After End06(ObjectRecord r)
    {
        ObjectRecord? child = ChildOf(r);
        if (child is not null) { child.Kind = 0; child.Mode = 0; }
        return After.Free;
    }

    // ---- OBJ $E1/$41/$42 – the rock tower ------------------------------------

    private void InitE1(ScriptRecord record)
    {
        // The tower is taken from the end of pool B, not the start.
        int index = _e.PoolB.AllocateFromEnd();
        if (index < 0) return;
        ObjectRecord r = _e.PoolB.Slots[index];
        int xByte = record.Argument & 255;
        int yByte = record.Argument >> 8 & 255;
        r.Kind = (ushort)record.Type;
        // the anchor relative to the scroll position
        int anchor = (2 * xByte - _e.ScrollPixels & 65535) >> 1;
        r.X = (ushort)((anchor & 255) << 8 | anchor >> 8);
        r.Vx = 0; r.A = 0;
        r.Y = (ushort)(yByte << 8);
        // D falls by 1 each frame, and its top bit later marks the tower as spent. An odd y byte
        // starts D at 1, which sets the bit within two frames. An even one starts at 256 and sets
        // it after 257 frames.
        r.B = 1; r.D = (ushort)((yByte & 1) != 0 ? 1 : 256);
        r.Size = (byte)_e.ScaleHitPoints(16);
        r.Hit = 0;
        // Vy starts at -0x380 and rises by 32 a frame. After 44 frames it reaches 512, and the
        // tower becomes active with Mode 3078 and a 32-frame pause.
        r.Vy = 0xFC80;
        // The 0x42 helper lives 32 frames (A = 0x20).
        int child = _e.SpawnBullet(0x42, r);
        if (child >= 0) { ObjectRecord c = _e.PoolA.Slots[child]; c.A = 0x20; c.Mode = 0; }
        r.E = 0xC147;
    }

    private int TileAt(ObjectRecord r)
    {
        if (_e.Ground is null) return 0;
        // The map row is the scrolled pixel Y divided by 8, and the column is the scrolled pixel X
        // divided by 4, giving 0..63. Each row is split into two 32-wide halves, so the column's
        // top bit joins the row index.
        int gy = (((r.Y >> 8) + _e.Offsets.GroundY & 255) >> 3);
        int gx = ((r.X >> 8) + _e.Offsets.GroundX & 252) >> 2;
        gy = gy << 1 | gx >> 5;
        gx &= 31;
        // Keeps the low 10 bits of the entry, and gives 0 when there is no ground map.
        return _e.Ground.EntryAt(gx, gy) & 1023;
    }

    private After StepE1(int slot, ObjectRecord r)
    {
        if (r.A == 0)                                  // the rising phase
        {
            _e.MoveWithVelocity(r, 0);
            if ((short)(r.Vy - 512) < 0) { r.Vy = (ushort)(r.Vy + 32); Draw(r.E - 4 & 65535, r); }
            else
            {
                r.A += 2; r.Mode = 3078;
                r.Vy = 0; r.B = 32;
                Draw(r.E, r);
            }
            r.D = (ushort)(r.D - 1);
            return After.Keep;
        }
        // A = 2/3: the ground check, then the movement
        ushort x0 = (ushort)(r.X + _e.Offsets.ShiftX);
        ushort y0 = (ushort)(r.Y + _e.Offsets.ShiftY);
        r.X = (ushort)(x0 + r.Vx); r.Y = (ushort)(y0 + r.Vy);
        int tile = TileAt(r);
        if (tile == 0 || tile >= 288) { r.X = x0; r.Y = y0; r.A = 2; r.B = 1; }
        bool hit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r))
        {
            r.A = 255; r.Vx = 0; r.Vy = 0; r.Mode = 0;
            return _e.Die(slot, r);
        }
        if (hit) _e.Sounds.Add(3);
        if (r.Y >= 0xD000) return After.Free;
        switch (r.A)
        {
            case 2:
            case 3:
                if (r.A == 2)
                {
                    // B counts the pause. Frames step through B & 28.
                    if (--r.B != 0)
                    {
                        Draw(r.E + (r.B & 28) + 16 & 65535, r);
                        break;
                    }
                    // aim at the fixed point, or straight down when flagged
                    r.C = (ushort)((r.D & 0x8000) != 0 ? 128 : _e.Angle(r.X >> 8, r.Y >> 8, _aimEE68[7], _aimEE68[9])
                        + (_e.Rng.Next() & 63) - 32);
                    (r.Vx, r.Vy) = _e.Tables.VelocityBBAE(r.C & 255);
                    // The tower then moves for 48 frames. After that it stops, fires unless spent,
                    // and pauses for 32 frames.
                    r.A++; r.B = 48;
                }
                if (--r.B == 0) { r.B = 32; r.A--; if ((r.D & 0x8000) == 0) FireE1(r); r.Vx = 0; r.Vy = 0; }
                Draw(r.E + (r.B & 12) & 65535, r);
                break;
            default:
                // Any other state draws a fixed frame, and a spent tower explodes there.
                if ((r.D & 0x8000) != 0) return _e.Explode(r, 1);
                Draw(r.E + 60 & 65535, r);
                break;
        }
        r.D = (ushort)(r.D - 1);
        return After.Keep;
    }

    private void FireE1(ObjectRecord r)
    {
        int p = _e.SpawnBullet(0x41, r);
        if (p < 0) return;
        _e.Sounds.Add(0x1E);
        ObjectRecord c = _e.PoolA.Slots[p];
        // The shot's Mode is one more than SpawnBullet left it. It is aimed at the ship, and Vx is
        // doubled like the other shots here.
        c.Mode += 1;
        c.E = (ushort)_e.Angle(r.X >> 8, r.Y >> 8, _e.Ship!.X >> 8, _e.Ship.Y >> 8);
        (c.Vx, c.Vy) = _e.Tables.VelocityBBAE(c.E & 255);
        c.Vx = (ushort)(c.Vx << 1);
        c.A = 0;
    }

    private After Step41(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
        // E & 0x60 >> 3 picks one of four frames by the quarter of the aim angle.
        Draw(0xC183 + ((r.E & 0x60) >> 3), r);
        return After.Keep;
    }

    // ---- OBJ $42 – the tower's short-lived child -----------------------------

    private After Step42(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        // A is the life left, and the helper is freed when it reaches zero.
        if (--r.A == 0) return After.Free;
        Draw(0xC17B + ((r.A & 16) >> 2), r);             // two frames
        return After.Keep;
    }

    /// <summary>
    /// One worm's trail. Kind is 0 when free, 0x37 while the worm lives and 0x56 while it scatters.
    /// Index is the clock phase of its trail updates. X, Y and C hold 14 past positions and
    /// headings, newest first.
    /// </summary>
    private sealed class Block
    {
        public ushort Kind;
        public ushort Index;
        public readonly ushort[] X = new ushort[14];
        public readonly ushort[] Y = new ushort[14];
        public readonly ushort[] C = new ushort[14];
    }
}
