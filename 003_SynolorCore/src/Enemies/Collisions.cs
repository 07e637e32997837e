/*
 * Runs one frame of collision tests between the player's shots, two enemy pools, the ship and the
 * ground or hull. Shots are tested first against pool B and then pool A, and the ship tests follow
 * only while the ship's BlinkTimer is zero. Each pool loop visits every other slot, starting at a
 * slot picked by clock parity, so each slot is tested on alternate frames. Box tests use 8-bit
 * wraparound subtraction through Sub8, with a borrow carried from one test into the next.
 */
using Synolor.Core.Objects;
using Synolor.Core.Player;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies;

/// <summary>The object-vs-object and object-vs-ground sweep, driven once a frame.</summary>
public sealed class Collisions(
    PlayerObjects shots,
    EnemySystem enemies,
    Ship ship,
    MotionTables tables,
    EffectList effects)
{
    private PlayerObjects _po = shots;
    private EnemySystem _enemies = enemies;
    private Ship _ship = ship;
    private MotionTables _motionTables = tables;
    private EffectList _effects = effects;

    /// <summary>Set while the stage is seen from the side; widens the ship's box against
    /// bullets and halves the ship's row in the ground test.
    /// </summary>
    public bool SideView { get; set; }

    public void Step(ushort clock, SceneryOffsets offsets)
    {
        // Returns 0 when no shot is live and 1 otherwise; that value is the carry into the ship's
        // first subtraction, so with no shots the ship's box sits one pixel further left.
        var carry = ShotsAgainstEnemies(clock);
        if (_ship.BlinkTimer != 0) return;
        ShipAgainstBullets(clock, carry);
        ShipAgainstEnemies(clock);
        ShipAgainstGround(offsets);
    }

    // Carry-0 means borrow, like 65816 SBC. The routine mixes x+1/x-1 adds with borrowing
    // subtracts exactly as written, so the two biases are kept explicit instead of collapsed.
    private static int Sub8(int a, int b, int carry, out int carryOut)
    {
        // Example: Sub8(0x10, 0x20, 1) gives wide = -16, carryOut 0 and result 0xF0; Sub8(5, 3, 0)
        // gives 1 with carryOut 1.
        var wide = a - b - (1 - carry);
        carryOut = wide >= 0 ? 1 : 0;
        return wide & 0xFF;
    }

    // --- shots vs enemies ---
    private int ShotsAgainstEnemies(ushort clock)
    {
        var live = new List<ObjectRecord>();
        foreach (var o in _po.Slots) if (o.Mode != 0) live.Add(o);
        if (live.Count == 0) return 0;
        var odd = (clock & 1) != 0;
        var poolB = _enemies.PoolB;
        for (int k = odd ? 0 : 1; k < poolB.Count; k += 2)
        {
            var c = poolB.Slots[k];
            if (c.Mode == 0) continue;
            // In pool B the Mode word holds the box half-sizes: x in the low byte, y in the high
            // byte.
            var cxLo = c.Mode & 0xFF;
            var cyHi = c.Mode >> 8;
            // Half-sizes below 0x80 borrow one more, so cxLo = 6 gives a left edge of X - 7.
            var ex = Sub8(c.X >> 8, cxLo, (cxLo >> 7) & 1, out _);
            var ey = Sub8(c.Y >> 8, cyHi, (cyHi >> 7) & 1, out var carry);
            // The box is twice the half-size, cut to 8 bits.
            var wx = (cxLo << 1) & 255;
            var wy = (cyHi << 1) & 255;
            _enemies.Scratch94 = (ushort)(wx << 8 | ex);
            foreach (var o in live)
            {
                // The shot's offset from the left edge is unsigned, so a shot left of the box
                // wraps high and fails the width test. A miss sets carry to 1 for the next shot; a
                // hit sets it to 0, which moves the next shot's edge by one.
                var xs = Sub8(o.X >> 8, ex, carry, out _);
                if (xs >= wx) { carry = 1; continue; }
                if (Sub8(o.Y >> 8, ey, 0, out _) >= wy) { carry = 1; continue; }
                // Each side takes the other's Size as its hit value.
                o.Hit = c.Size;
                c.Hit = o.Size;
                carry = 0;
            }
        }
        var poolA = _enemies.PoolA;
        var carryA = odd ? 1 : 0;
        for (int w = odd ? 0 : 1; w < poolA.Count; w += 2)
        {
            var c = poolA.Slots[w];
            // Only Mode 2 objects in pool A can be shot; the carry is 1 only for the first slot
            // visited on odd frames.
            if (c.Mode != 2) { carryA = 0; continue; }
            // A fixed box 8 wide and 16 tall around the object.
            var ex = Sub8(c.X >> 8, 4, carryA, out var carry);
            _enemies.Scratch94 = (ushort)(0x800 | ex);
            var ey = Sub8(c.Y >> 8, 8, carry, out carry);
            foreach (var o in live)
            {
                var xs = Sub8(o.X >> 8, ex, carry, out _);
                if (xs >= 8) { carry = 1; continue; }
                if (Sub8(o.Y >> 8, ey, 0, out _) >= 0x10) { carry = 1; continue; }

                o.Hit = 1;
                c.Kind = 0;
                c.Mode = 0;
                // The Ring result becomes the carry for the next shot's test.
                carry = _effects.Ring(c, true);
            }
            carryA = 0;
        }
        return 1;
    }

    // --- ship vs bullets ---
    private void ShipAgainstBullets(ushort clock, int carry)
    {
        int wx, wy, rx, ry;
        rx = 4; ry = 6; wx = 8; wy = 12;
        // Side view widens the box from 8 by 12 to 10 by 14.
        if (SideView) {
            rx = 5; ry = 7; wx = 10; wy = 14;
        }
        var xs = Sub8(_ship.X >> 8, rx, carry, out var borrow);
        var ys = Sub8(_ship.Y >> 8, ry, borrow, out _);
        var odd = (clock & 1) != 0;
        var xCarry = odd ? 1 : 0;
        for (int s = odd ? 0 : 1; s < _enemies.PoolA.Count; s += 2, xCarry = 0)
        {
            var e = _enemies.PoolA.Slots[s];
            if (e.Mode == 0) continue;
            if (Sub8(e.X >> 8, xs, xCarry, out _) >= wx) continue;
            if (Sub8(e.Y >> 8, ys, 0, out _) >= wy) continue;

            _ship.Hit = 1;
            KnockBack(e);
            // Mode 3 objects survive contact; only the first overlap found is handled.
            if (e.Mode != 3) e.Free();
            return;
        }
    }

    // --- ship vs enemies (shared B pool) ---
    private void ShipAgainstEnemies(ushort clock)
    {
        _enemies.Scratch9A = _ship.X;
        var odd = (clock & 1) != 0;
        var xCarry = odd ? 1 : 0;
        for (int s = odd ? 1 : 0; s < _enemies.PoolB.Count; s += 2, xCarry = 0)
        {
            var e = _enemies.PoolB.Slots[s];
            if (e.Mode == 0) continue;
            var dx = Sub8(e.X >> 8, _ship.X >> 8, xCarry, out _);
            // Flipping the bits when bit 7 is set gives the distance: 0xFE becomes 1. Every
            // overlapping pool B object is hit in the same frame.
            if ((dx & 0x80) != 0) dx ^= 0xFF;
            if (dx >= (e.Mode & 0xFF)) continue;
            var dy = Sub8(e.Y >> 8, _ship.Y >> 8, 0, out _);
            if ((dy & 0x80) != 0) dy ^= 0xFF;
            if (dy >= e.Mode >> 8) continue;
            _ship.Hit = 2;
            e.Hit = 2;
            KnockBack(e);
        }
    }

    /// <summary>When set, the ground test samples the hull instead of the ground table.</summary>
    public bool ShipGroundOff { get; set; }
    /// <summary>The structure on screen, sampled when ShipGroundOff is set; absent, nothing's
    /// sampled.
    /// </summary>
    public HullGround? Hull { get; set; }

    private void ShipAgainstGround(SceneryOffsets offsets)
    {
        if (ShipGroundOff)
        {
            // With no Hull the flag reads 0 and nothing is hit.
            if ((Hull?.FlagAt(_ship.X >> 8, _ship.Y >> 8).Item1 ?? 0) > 0) _ship.Hit = 2;
            return;
        }
        if (_po.Ground == null || _po.GroundTable == null) return;   // nothing loaded there
        if (GroundUnderShip(_po.Ground, _po.GroundTable, _ship, offsets, SideView)) _ship.Hit = 2;
    }

    /// <summary>Whether the ground table marks the tile under the ship.</summary>
    public static bool GroundUnderShip(IGroundTiles ground, IReadOnlyList<byte> table,
                                       Ship ship, SceneryOffsets offsets, bool sideView)
    {
        // The ship's row, halved in side view, is offset and wrapped to 0..255.
        var wy = ((sideView ? ship.Y >> 9 : ship.Y >> 8) + offsets.GroundY) & 255;
        // Example: ship X 100 with GroundX 30 gives 130, masked to 128, column 32.
        var wx = (((ship.X >> 8) + offsets.GroundX) & 252) >> 2;
        return table[ground.EntryAt(wx, wy >> 2) & 0x3FF] != 0;
    }

    private void KnockBack(ObjectRecord from)
    {
        // The angle from the object to the ship picks a table pair, doubled into the ship's
        // velocity.
        var angle = _enemies.Angle(from.X >> 8, from.Y >> 8, _ship.X >> 8, _ship.Y >> 8);
        var (a, b) = _motionTables.VelocityBBAE(angle);
        _ship.Vx = (ushort)(a << 1);
        _ship.Vy = (ushort)(b << 1);
    }
}
