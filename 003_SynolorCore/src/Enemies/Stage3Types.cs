/*
 * Runs stage 3's enemy kinds as pairs of handlers that the enemy system calls by kind number. Init
 * handlers take a script record, claim a pool slot and pack the argument bytes into position,
 * counters and table indexes; step handlers run once per frame to move the record, apply damage,
 * draw, and report whether to keep or free it. Several kinds create helper records in the same
 * pools and find them again later by their stored pool address. Destructible columns share a
 * 64-entry registry, so a collapsing column can check whether its partner still stands. Tile kinds
 * turn a trigger word into a tile address with RowAddress and walk it with Up and Down.
 */
using System.Collections.Generic;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies;

/// <summary>Stage 3's enemy behaviours, registered with the enemy system,
/// together with the stage's mid-boss, late types and boss.</summary>
public sealed class Stage3Types
{
    /// <summary>
    /// The enemy system passed to the constructor; every pool, table, clock and sprite call in this
    /// class goes through it.
    /// </summary>
    private readonly EnemySystem _e;

    public Stage3Types(EnemySystem enemies)
    {
        _e = enemies;
        // Word values read from several of these tables are turned back into list positions by
        // subtracting a fixed base, as in InitC5 and StepD8Collapse.
        _tilesC5 = enemies.Data.Table("tilesC5");
        _paramsC5 = enemies.Data.Table("paramsC5");
        _listsC5 = enemies.Data.Table("listsC5");
        _deltaC5 = enemies.Data.Table("deltaC5");
        _buildD8 = enemies.Data.Table("buildD8");
        _smallD8 = enemies.Data.Table("smallD8");
        _tilesD8 = enemies.Data.Table("tilesD8");
        _aimEE68 = enemies.Data.Table("aimEE68");
        _podEF93 = enemies.Data.Table("podEF93");
        _pillarFA04 = enemies.Data.Table("pillarFA04");
        _tilesD4 = enemies.Data.Table("tilesD4");
        // Kinds are registered in up to three roles: init for script records, enemy step and
        // bullet step. Kind 217 gets only a step handler because SpawnD9 creates it directly. Kind
        // 36 is the pillar companion from Init52, and its step just keeps it.
        _e.RegisterInit(219, InitDB);
        _e.RegisterEnemy(219, StepDB);
        _e.RegisterBullet(60, Step3C);
        _e.RegisterInit(82, Init52);
        _e.RegisterEnemy(82, Step52);
        _e.RegisterBullet(36, (_, _) => After.Keep);
        _e.RegisterInit(75, Init4B);
        _e.RegisterEnemy(75, Step4B);
        _e.RegisterInit(56, Init38);
        _e.RegisterEnemy(56, Step38);
        _e.RegisterBullet(39, Step27);
        // Kinds 221 and 223 share InitDF and StepDF; only the kind number picks the scroll and
        // layer shift they use.
        _e.RegisterInit(223, InitDF);
        _e.RegisterInit(221, InitDF);
        _e.RegisterEnemy(221, StepDF);
        _e.RegisterEnemy(223, StepDF);
        _e.RegisterBullet(63, Step3F);
        _e.RegisterInit(216, InitD8);
        _e.RegisterEnemy(216, StepD8);
        _e.RegisterEnemy(217, StepD9);
        _e.RegisterInit(197, InitC5);
        _e.RegisterEnemy(197, StepC5);
        _e.RegisterInit(212, InitD4);
        _e.RegisterEnemy(212, StepD4);
        MidBoss = new Stage3MidBoss(enemies);
        Late = new Stage3LateTypes(enemies, false);
        Boss = new Stage3Boss(enemies);
    }

    public Stage3MidBoss MidBoss { get; }

    public Stage3Boss Boss { get; }

    public Stage3LateTypes Late { get; }

    /// <summary>
    /// Null when no sprite list is attached; every draw uses ?. so objects still move, take damage
    /// and expire without drawing.
    /// </summary>
    private SpriteList? Sprites => _e.Sprites;

    /// <summary>
    /// Sets up a rising object low on the screen, at Y 0xC700 with speed 0xFB80 (−0x480). C keeps
    /// the argument's high byte, which picks the attack in StepDB1. Nothing happens when the pool
    /// is full.
    /// </summary>
    private void InitDB(ScriptRecord record)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0)
        {
            return;
        }
        var r = _e.PoolB.Slots[slot];
        r.Kind = (ushort)record.Type;
        r.Mode = 0;
        r.Size = (byte)_e.ScaleHitPoints(16);
        r.Hit = 0;
        r.Y = 0xC700;
        int low = record.Argument & 0xFF;
        // Turns the argument's low byte into a column relative to the scroll and swaps the bytes
        // so it becomes X's high byte. With low 0x40 and ScrollPixels 0, 0x80 XOR 0x100 is 0x180,
        // halved 0xC0, so X is 0xC000; with ScrollPixels 0x10 X is 0xB800.
        int column = ((2 * low - _e.ScrollPixels) & 0xFFFF ^ 0x100) >> 1;
        r.X = (ushort)((column & 0xFF) << 8 | column >> 8);
        r.Vx = 0;
        r.Vy = 0xFB80;
        r.A = 0;
        r.C = (ushort)((record.Argument >> 8) & 0xFF);
    }

    /// <summary>
    /// Moves, frees below 0xC800 and applies damage, then dispatches on A. A 0 is the rise under
    /// gravity, A 1 the attack in StepDB1 and A 2 a fall with +8 per frame; A values 3 to 5 have
    /// their own cases.
    /// </summary>
    private After StepDB(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xC800)
        {
            return After.Free;
        }
        // Hit is sampled before TakeDamage, so the sound below follows this frame's hit whatever
        // TakeDamage does with the flag.
        bool hit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r))
        {
            return _e.Die(slot, r);
        }
        if (hit)
        {
            _e.Sounds.Add(3);
        }
        switch (r.A)
        {
            case 1:
                return StepDB1(r);
            // B counts frames from the reset in StepDB1: frames 1 to 15 show one picture, and
            // after that the cap is drawn as well.
            case 2:
                r.Vy += 8;
                r.B++;
                if (r.B < 16)
                {
                    Sprites?.DrawShip(0xB613, r.X, r.Y);
                    return After.Keep;
                }

                Sprites?.DrawShip(0xB60F, r.X, r.Y);
                DrawCap(r);
                return After.Keep;
            // Undo removes half of this frame's scroll shift. When B runs out, state 4 starts with
            // a 0x40-frame count and speed 0xFE80.
            case 3:
                Undo(r);
                if (--r.B == 0)
                {
                    r.A++;
                    r.B = 0x40;
                    r.Vy = 0xFE80;
                }
                Sprites?.DrawShip(0xB607, r.X, r.Y);
                return After.Keep;
            // Counts B down under +8 gravity and shows another picture once fewer than 0x20 frames
            // remain. At zero it enters state 5 with speed 0x200.
            case 4:
                Undo(r);
                if (--r.B == 0)
                {
                    r.A++;
                    r.Vy = 0x0200;
                    r.Mode = 0x0c06;
                }
                r.Vy += 8;
                Sprites?.DrawShip(r.B < 0x20 ? 0xB60F : 0xB60B, r.X, r.Y);
                return After.Keep;
            // The sign bit of the 16-bit difference X − ship X adds 8 when the difference is
            // negative, so with the fixed −4 the speed changes by +4 or −4 per frame toward the
            // ship.
            case 5:
                r.Vx += (r.X - _e.Ship.X & 0x8000) != 0 ? (ushort)8 : (ushort)0;
                r.Vx -= 4;
                Sprites?.DrawShip(0xB613, r.X, r.Y);
                DrawCap(r);
                return After.Keep;
        }
        // State 0: gravity of 16 per frame slows the rise, which reaches zero from −0x480 after 72
        // frames. The object then stops, changes Mode and enters state 1.
        r.Vy += 16;
        if ((short)r.Vy >= 0)
        {
            r.A++;
            r.B = 0;
            r.Vx = 0;
            r.Vy = 0;
            r.Mode = 0x0c06;
        }
        // The picture follows speed: below 0xFE00 (faster than −0x200) the first, below 0xFF00 the
        // second, otherwise the third.
        int picture = r.Vy < 0xFE00
            ? 0xB607
            : r.Vy < 0xFF00 ? 0xB60B : 0xB60F;
        Sprites?.DrawShip(picture, r.X, r.Y);
        return After.Keep;
    }

    /// <summary>
    /// Subtracts half of each scroll shift, using an arithmetic shift on the signed value: a ShiftY
    /// of −3 halves to −2, so Y grows by 2.
    /// </summary>
    private void Undo(ObjectRecord r)
    {
        r.Y -= (ushort)((short)_e.Offsets.ShiftY >> 1);
        r.X -= (ushort)((short)_e.Offsets.ShiftX >> 1);
    }

    /// <summary>
    /// Draws the cap 0x600 above the object, switching pictures every 4 clock ticks, then restores
    /// Y so the stored position is unchanged.
    /// </summary>
    private void DrawCap(ObjectRecord r)
    {
        ushort y = r.Y;
        r.Y = (ushort)(r.Y - 0x600);
        Sprites?.DrawLarge(0xB62F + (_e.Clock & 4), r.X, r.Y);
        r.Y = y;
    }

    /// <summary>
    /// B counts frames, and at 0x60 the object moves on to state 2 with B cleared. Frames 1–15 show
    /// fixed pictures; after that C picks the attack.
    /// </summary>
    private After StepDB1(ObjectRecord r)
    {
        r.B++;
        if (r.B == 0x60)
        {
            r.A++;
            r.B = 0;
            DrawAlt(r);
            return After.Keep;
        }
        if (r.B < 8)
        {
            Sprites?.DrawShip(0xB613, r.X, r.Y);
            return After.Keep;
        }
        if (r.B < 16)
        {
            DrawAlt(r);
            return After.Keep;
        }
        // With C zero, a kind-60 shot fires at B 32 and 64, alternately right and left. At B 32,
        // (0x20 << 8) − 0x1000 is 0x1000, halved 0x800; at B 64 it is −0x1000, halved −0x800.
        if (r.C == 0)
        {
            if ((r.B & 0x1F) == 0)
            {
                int shotSlot = _e.PoolA.Allocate();
                if (shotSlot >= 0)
                {
                    var b = _e.PoolA.Slots[shotSlot];
                    b.Kind = 60;
                    b.Mode = 1;
                    int dx = ((short)((r.B & 0x20) << 8) - 0x1000) >> 1;
                    b.X = (ushort)(r.X + dx);
                    b.Y = r.Y;
                    b.Vx = b.Vy = b.A = b.B = 0;
                }
            }
            DrawAlt(r);
            return After.Keep;
        }
        // With C nonzero a sound starts at B 16, and a kind-60 shot is placed every fourth frame.
        if (r.B == 0x10)
        {
            _e.Sounds.Add(0x34);
        }
        if ((r.B & 3) == 0)
        {
            int shotSlot = _e.PoolA.Allocate();
            if (shotSlot >= 0)
            {
                var b = _e.PoolA.Slots[shotSlot];
                b.Kind = 60;
                b.Mode = 1;
                b.X = r.X;
                // The shot starts a random 0x1000 to 0x1FFF below the object and falls at 0x0C00.
                // Because B is 1, Step3C moves it but never draws it.
                b.Y = (ushort)((_e.Rng.Next() & 0x0FFF) + 0x1000 + r.Y);
                b.Vx = 0;
                b.Vy = 0x0c00;
                b.A = 0;
                b.B = 1;
            }
        }
        // (Clock << 1) & 12 steps through offsets 0, 4, 8 and 12, changing every two ticks.
        Sprites?.DrawShip(0xB61F + ((_e.Clock << 1) & 12), r.X, r.Y);
        ushort y = r.Y;
        // Borrows Y to draw a column of flat sprites. It starts at the perspective-table row plus
        // a random fraction, and each pass draws a randomly chosen pair 0x1000 apart until Y
        // reaches 0xE000; Y is restored after.
        r.Y = (ushort)(_e.Tables.Perspective[r.Y >> 8] << 8);
        r.Y = (ushort)(r.Y + (_e.Rng.Next() & 0x0FFF));
        do
        {
            int picture = 0xB64B + ((_e.Rng.Next() & 3) << 3);
            Sprites?.DrawFlatAll(picture, r.X, r.Y >> 8);
            r.Y += 0x1000;
            Sprites?.DrawFlatAll(picture + 4, r.X, r.Y >> 8);
            r.Y += 0x1000;
        } while (r.Y < 0xE000);
        r.Y = y;
        return After.Keep;
    }

    /// <summary>
    /// (Clock &lt;&lt; 2) &amp; 4 is Clock's bit 0 moved up, so the picture alternates every tick.
    /// </summary>
    private void DrawAlt(ObjectRecord r)
    {
        Sprites?.DrawShip(0xB617 + ((_e.Clock << 2) & 4), r.X, r.Y);
    }

    /// <summary>
    /// Moves, then frees at Y 0xD000 or X 0x9000; while B is set nothing more happens. Otherwise A
    /// counts frames: seven frames accelerate down by 4, frames 8 to 0x1FF home on the ship, and
    /// after that it falls at +16.
    /// </summary>
    private After Step3C(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xD000 || r.X >= 0x9000)
        {
            return After.Free;
        }
        if (r.B != 0)
        {
            return After.Keep;
        }
        r.A++;
        if (r.A < 8)
        {
            r.Vy += 4;
            Sprites?.DrawLarge(0xB637, r.X, r.Y);
            return After.Keep;
        }
        if (r.A >= 0x200)
        {
            r.Vy += 16;
        }
        else
        {
            // Each axis gains +16 − 8 when the 16-bit difference to the ship is negative and −8
            // otherwise, so speed turns toward the ship by 8 per frame.
            r.Vx += (r.X - _e.Ship.X & 0x8000) != 0 ? (ushort)16 : (ushort)0;
            r.Vx -= 8;
            r.Vy += (r.Y - _e.Ship.Y & 0x8000) != 0 ? (ushort)16 : (ushort)0;
            r.Vy -= 8;
        }
        // A & 12 steps through four pictures, changing every 4 frames.
        Sprites?.DrawLarge(0xB637 + (r.A & 12), r.X, r.Y);
        return After.Keep;
    }

    /// <summary>
    /// Step52 never calls TakeDamage, and A 2 gives two grow-and-shrink cycles. Y and Vy are rows
    /// 0x3800 apart: Y follows the scenery and Vy the second background, and DrawPillar spreads the
    /// segments between them. Vx keeps the low byte for the column.
    /// </summary>
    private void Init52(ScriptRecord record)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0)
        {
            return;
        }
        var r = _e.PoolB.Slots[slot];
        r.Kind = (ushort)record.Type;
        r.Mode = 0;
        r.Size = 0;
        r.Hit = 0;
        int low = record.Argument & 0xFF;
        int high = (record.Argument >> 8) & 0xFF;
        r.Y = (ushort)(high << 8);
        r.Vy = (ushort)(r.Y + 0x3800);
        r.Vx = (ushort)(low << 8);
        int column = ((2 * low - _e.ScrollPixels) & 0xFFFF ^ 0x100) >> 1;
        r.X = (ushort)((column & 0xFF) << 8 | column >> 8);
        r.A = 2;
        r.B = 0;
        r.C = 0;
        r.D = 0;
        // A kind-36 companion from PoolA is remembered by its pool address in D. If PoolA is full,
        // D stays 0 and Step52 runs without it.
        int top = _e.PoolA.Allocate();
        if (top < 0)
        {
            return;
        }
        var pillar = _e.PoolA.Slots[top];
        pillar.Kind = 36;
        pillar.Mode = 0;
        r.D = (ushort)_e.PoolA.AddressOf(top);
    }

    private After Step52(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);

        // Turns the stored address back into a slot index, taking slots as 24 units apart; the
        // companion is kept at the pillar's position.
        var pillar = r.D != 0 ? _e.PoolA.Slots[(r.D - _e.PoolA.AddressOf(0)) / 24] : null;
        if (pillar != null)
        {
            pillar.X = r.X;
            pillar.Y = r.Y;
        }

        // Once Vy reaches 0xD000, the pillar and its companion are freed.
        r.Vy = (ushort)(r.Vy + _e.Offsets.Bg2Shift);
        if (r.Vy >= 0xD000)
        {
            return FreePillar(pillar);
        }

        // C, the top height, grows by 3 up to 0xF0. After that its low nibble cycles with the top
        // bits held (0xFF + 3 gives 0xF2), the companion's Mode is 3 and B, the bottom, rises by
        // 3. When B reaches 0xF0 a cycle ends: A counts down, freeing at zero, or B, C and the
        // companion Mode are reset.
        if (r.C < 0xF0)
        {
            r.C += 3;
        }
        else
        {
            r.C = (ushort)((r.C + 3 & 0xFF) | 0xF0);
            Sprites?.DrawLarge(0xB693 + (_e.Clock & 4), r.X, r.Y);
            if (pillar != null)
            {
                pillar.Mode = 3;
            }
            r.B += 3;
            if (r.B >= 0xF0)
            {
                if (--r.A == 0)
                {
                    return FreePillar(pillar);
                }
                r.B = 0;
                r.C = 0;
                if (pillar != null)
                {
                    pillar.Mode = 0;
                }
            }
        }

        // Draws only while bit 7 of target + 32 minus a quarter of the scroll's low byte is clear.
        // At scroll 0, column byte 0x40 gives 0x40 and is drawn, while 0xC0 gives 0x80 and is not.
        int target = (r.Vx >> 8) >> 1;
        if (((-((_e.ScrollPixels & 0xFF) >> 2) + target + 32) & 0x80) == 0)
        {
            DrawPillar(r);
        }
        return After.Keep;
    }

    private static After FreePillar(ObjectRecord? pillar)
    {
        pillar?.Free();
        return After.Free;
    }

    /// <summary>
    /// Draws segments from height C down in steps of 0x20 until the 16-bit height − B is zero or
    /// negative. C 0x90 with B 0 draws 0x90, 0x70, 0x50, 0x30 and 0x10. X and Y are borrowed and
    /// restored afterwards.
    /// </summary>
    private void DrawPillar(ObjectRecord r)
    {
        ushort savedX = r.X;
        ushort savedY = r.Y;
        int height = r.C;
        // slope is the signed byte difference of the two rows. At first Y − Vy is −0x38, so the
        // byte is 0xC8 and the negative branch scales by 0x38.
        int slope = (byte)((r.Y >> 8) - (r.Vy >> 8));
        int animation = _e.Clock & 4;
        do
        {
            // h is 0xFF − height with its bytes swapped, divided by 8; width is half the height
            // with bit 7 forced. Height 0x90 gives h 0xDE0 and width 0xC8.
            int angle = 0xFF - height & 0xFFFF;
            int h = ((angle & 0xFF) << 8 | angle >> 8) >> 3;
            int width = (height & 0xFF) >> 1 | 0x80;
            r.X = (ushort)(width * (r.Vx >> 8) + h - width * ((_e.ScrollPixels & 0xFF) >> 1));
            r.Y = (ushort)((slope & 0x80) == 0
                ? r.Vy + (height & 0xFF) * slope
                : r.Vy - (height & 0xFF) * (-slope & 0xFF));
            // One word per 16-unit height band; words with bit 15 set are drawn as parts, others
            // as bullets after adding 0x8000.
            int part = Word(_pillarFA04, (height & 0xF0) >> 3);
            if ((part & 0x8000) != 0)
            {
                Sprites?.DrawPart(part + animation, r.X, r.Y);
            }
            else
            {
                Sprites?.DrawBullet(part + 0x8000 + animation, r.X, r.Y, 1);
            }
            height = height - 0x20 & 0xFFFF;
        } while ((height - r.B & 0xFFFF) != 0 && (height - r.B & 0x8000) == 0);
        r.X = savedX;
        r.Y = savedY;
    }

    /// <summary>
    /// Counts free PoolB slots from Pointer and needs four, for the body and three parts, before
    /// allocating. Vy is the sign-extended high byte of the argument (0xFE gives 0xFFFE) and
    /// becomes the turn rate. The parts' pool addresses go into C, D and E.
    /// </summary>
    private void Init4B(ScriptRecord record)
    {
        int free = 0;
        for (int i = _e.PoolB.Pointer; i < _e.PoolB.Count; i++)
        {
            if (_e.PoolB.Slots[i].IsFree)
            {
                free++;
            }
        }
        if (free < 4)
        {
            return;
        }
        int slot = _e.PoolB.Allocate();
        if (slot < 0)
        {
            return;
        }
        var r = _e.PoolB.Slots[slot];
        r.Kind = (ushort)record.Type;
        r.Mode = 0x140A;
        r.Size = (byte)_e.ScaleHitPoints(8);
        r.Hit = 0;
        int low = record.Argument & 0xFF;
        int high = (record.Argument >> 8) & 0xFF;
        int column = ((2 * low - _e.ScrollPixels) & 0xFFFF ^ 0x100) >> 1;
        r.X = (ushort)((column & 0xFF) << 8 | column >> 8);
        r.Y = 0x2000;
        r.Vx = 0;
        r.Vy = (high & 0x80) != 0 ? (ushort)(high | 0xFF00) : (ushort)high;
        for (int part = 0; part < 3; part++)
        {
            int child = _e.PoolB.Allocate();
            if (child < 0)
            {
                return;
            }
            var c = _e.PoolB.Slots[child];
            c.Kind = 1;
            c.Mode = 0x0c06;
            c.Size = 0xFF;
            c.Hit = 0;
            c.X = r.X;
            c.Y = r.Y;
            ushort address = (ushort)_e.PoolB.AddressOf(child);
            if (part == 0)
            {
                r.C = address;
            }
            else if (part == 1)
            {
                r.D = address;
            }
            else
            {
                r.E = address;
            }
        }
    }

    /// <summary>
    /// The parts are freed together with the body, both when it leaves and when it dies.
    /// </summary>
    private After Step4B(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        if (r.Y >= 0xC800)
        {
            FreeParts(r);
            return After.Free;
        }
        bool hit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r))
        {
            FreeParts(r);
            return _e.Die(slot, r);
        }
        if (hit)
        {
            _e.Sounds.Add(3);
        }
        Sprites?.DrawShip(0xB437, r.X, r.Y);
        PlacePart(r, r.C);
        PlacePart(r, r.D);
        PlacePart(r, r.E);
        // Vx is the arm angle. PlacePart adds 0x55 three times (0xFF), so with this line the angle
        // grows by 0x100 + Vy and its low byte turns by Vy: Vy 2 turns 2 units a frame, and 0xFFFE
        // turns back 2.
        r.Vx = (ushort)(r.Vx + r.Vy + 1);
        return After.Keep;
    }

    private void FreeParts(ObjectRecord r)
    {
        foreach (ushort address in new[] { r.C, r.D, r.E })
        {
            _e.PoolB.Slots[(address - _e.PoolB.AddressOf(0)) / 24].Free();
        }
    }

    /// <summary>
    /// Resets the part to the body's position and advances the body angle by 0x55, so the arms are
    /// a third of a turn apart. The table gives the arm step (dx, dy), and five sprites are drawn
    /// along it. The part's X and Y end on the third sprite or the arm's end, switching each tick.
    /// </summary>
    private void PlacePart(ObjectRecord parent, ushort address)
    {
        int picture;
        var p = _e.PoolB.Slots[(address - _e.PoolB.AddressOf(0)) / 24];
        // Returns the carry for the next step, or 1 when there is no sprite list.
        int Draw() => Sprites?.DrawPart(picture, p.X, p.Y) ?? 1;

        // The part's sprite-pool entry is borrowed until the method returns.
        using var _ = Sprites?.Borrow(
            Synolor.Core.Objects.SpritePool.Enemies,
            (address - _e.PoolB.AddressOf(0)) / 24, p.Kind);
        p.X = parent.X;
        p.Y = parent.Y;
        parent.Vx = (ushort)(parent.Vx + 0x55);
        var (dx, dy) = _e.Tables.VelocityE329(parent.Vx & 0xFF);
        int stepY = (short)dy >> 1 & 0xFFFF;
        // Adding 8 before masking rounds the angle to one of 16 directions, four picture units
        // apart: angle 0x57 gives 0x5F, masked 0x50, offset 0x14.
        picture = PartPictures + ((parent.Vx + 8 & 0xF0) >> 2);

        // With dy negative the arm is drawn outward from the body. The carry of each 16-bit X sum
        // is added into Y, and Draw's result carries into the next X sum.
        if ((dy & 0x8000) != 0)
        {
            int carry = dy & 1;
            for (int phase = 1; phase <= 5; phase++)
            {
                int x = p.X + dx + carry;
                carry = x >> 16 & 1;
                p.X = (ushort)x;
                p.Y = (ushort)(p.Y + stepY + carry);
                if (phase == 3)
                {
                    p.Vx = p.X;
                    p.Vy = p.Y;
                }
                carry = Draw();
            }
            // Even ticks put the part back on the third sprite, saved in Vx and Vy; odd ticks
            // leave it on the fifth.
            if ((_e.Clock & 1) == 0)
            {
                p.X = p.Vx;
                p.Y = p.Vy;
            }
            return;
        }

        // Otherwise the part jumps six steps out, saves that tip in Vx and Vy, and steps back
        // inward. 1 − c is the borrow of the previous subtraction.
        int bx = p.X + (6 * dx & 0xFFFF);
        p.X = (ushort)bx;
        p.Vx = p.X;
        int by = p.Y + (6 * stepY & 0xFFFF);
        int c = by >> 16 & 1;
        p.Y = (ushort)by;
        p.Vy = p.Y;
        for (int phase = 1; phase <= 5; phase++)
        {
            int x = p.X - dx - (1 - c);
            c = x >= 0 ? 1 : 0;
            p.X = (ushort)x;
            int y = p.Y - stepY - (1 - c);
            p.Y = (ushort)y;
            if (phase == 3)
            {
                p.A = p.X;
                p.B = p.Y;
            }
            c = Draw();
        }
        // Odd ticks leave the part on the third sprite, saved in A and B; even ticks return it to
        // the tip.
        if ((_e.Clock & 1) != 0)
        {
            p.X = p.A;
            p.Y = p.B;
        }
        else
        {
            p.X = p.Vx;
            p.Y = p.Vy;
        }
    }

    private readonly IReadOnlyList<int> _tilesC5;
    private readonly IReadOnlyList<int> _paramsC5;
    private readonly IReadOnlyList<int> _listsC5;
    private readonly IReadOnlyList<int> _deltaC5;

    /// <summary>
    /// The high byte picks a parameter block: the word at 2·high, less 0xFD83, is the block's index
    /// in the same table. The block supplies flags, the row step Vx and the repeat count Vy. Flag
    /// bit 1 picks Up in MoveRow; while it is clear, X is raised by 0x1000.
    /// </summary>
    private void InitC5(ScriptRecord record)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0)
        {
            return;
        }
        var r = _e.PoolB.Slots[slot];
        int low = record.Argument & 0xFF;
        int high = (record.Argument >> 8) & 0xFF;
        r.Kind = (ushort)record.Type;
        r.Mode = 0;
        r.Size = 0;
        r.Hit = 0;
        r.B = (ushort)low;
        // Without the 0x100 flip used in InitDB, low 0x40 at scroll 0 gives X 0x4000.
        int scroll = record.Type == 221 ? _e.ScrollHalf : _e.ScrollPixels;
        int column = ((2 * low - scroll) & 0xFFFF) >> 1;
        r.X = (ushort)((column & 0xFF) << 8 | column >> 8);
        // E takes the next shared counter value and fixes which frame of each 8-frame cycle the
        // object works on.
        r.D = (ushort)RowAddress(record.TriggerWord, low);
        r.E = _counter0858++;

        int parameters = (_paramsC5[2 * high] | _paramsC5[2 * high + 1] << 8) - 0xFD83;
        int flags = _paramsC5[parameters];
        r.Vx = (ushort)_paramsC5[parameters + 1];
        r.Vy = (ushort)_paramsC5[parameters + 2];
        r.C = (ushort)((flags << 8) | high);
        if ((flags & 2) == 0)
        {
            r.X = (ushort)(r.X + 0x1000);
        }
        r.Y = 0x1000;
        r.A = 0;
        // B ends as the 0x20-frame count for state 1.
        r.B = 0x20;
    }

    /// <summary>
    /// Freed at Y 0xB800, and idle while X is negative as a signed value. A 0 waits until the ship
    /// is within 0x2000 on both axes. A 1 draws and moves the row after 0x20 frames. Then states 2
    /// and 3 alternate: 2 writes a tile list one step away and counts Vy down, freeing at zero, and
    /// 3 waits 4 frames and moves the row.
    /// </summary>
    private After StepC5(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        if (r.Y >= 0xB800)
        {
            return After.Free;
        }
        if ((short)r.X < 0)
        {
            return After.Keep;
        }
        int nibble = (r.C >> 8) & 0x0F;
        switch (r.A)
        {
            case 0:
                if (Distance(r.X, _e.Ship.X) < 0x2000 && Distance(r.Y, _e.Ship.Y) < 0x2000)
                {
                    r.A++;
                }
                break;
            case 1:
                // Tile work happens only when the clock's low three bits equal E's, so objects
                // spawned in sequence use different frames.
                if ((_e.Clock & 7) == (r.E & 7))
                {
                    DrawPicture(r, nibble);
                }
                if (--r.B == 0)
                {
                    r.B = 4;
                    r.A++;
                    r.D = MoveRow(r);
                }
                break;
            case 2:
                if ((_e.Clock & 7) == (r.E & 7))
                {
                    DrawPicture(r, nibble);
                    // Nibbles 0 and 1 write the list Vx above the row, others below; the list
                    // offset is rebased by 0xFDBF.
                    int next = nibble < 2 ? Up(r.D, r.Vx) : Down(r.D, r.Vx);
                    int offset = _listsC5[2 * nibble] | _listsC5[2 * nibble + 1] << 8;
                    _e.DrawTileList(next, _listsC5, offset - 0xFDBF);
                    if (--r.Vy == 0)
                    {
                        return After.Free;
                    }
                    r.A++;
                }
                break;
            case 3:
                if (--r.B == 0)
                {
                    r.A--;
                    r.B = 4;
                    r.D = MoveRow(r);
                }
                break;
        }
        return After.Keep;
    }

    /// <summary>
    /// Absolute 16-bit difference with wraparound: 0x1000 and 0xF000 are 0x2000 apart in either
    /// order.
    /// </summary>
    private static int Distance(ushort a, ushort b)
    {
        int d = (ushort)(a - b);
        return (d & 0x8000) != 0 ? (ushort)-d : d;
    }

    /// <summary>
    /// Each nibble owns four words, and the shared counter rotates through them; the address is
    /// rebased by 0xA5DC.
    /// </summary>
    private void DrawPicture(ObjectRecord r, int nibble)
    {
        _counter0854++;
        int i = (nibble << 3) + ((_counter0854 & 3) << 1);
        int address = _tilesC5[i] | _tilesC5[i + 1] << 8;
        _e.DrawTilePicture(r.D, _tilesC5, address - 0xA5DC);
    }

    /// <summary>
    /// Bit 9 of C is flag bit 1: set steps up, clear steps down, by the nibble's delta.
    /// </summary>
    private ushort MoveRow(ObjectRecord r)
    {
        int step = _deltaC5[(r.C >> 8) & 0x0F];
        return (ushort)((r.C & 0x200) == 0 ? Down(r.D, step) : Up(r.D, step));
    }

    private readonly IReadOnlyList<int> _buildD8;
    private readonly IReadOnlyList<int> _smallD8;
    private readonly IReadOnlyList<int> _tilesD8;
    /// <summary>
    /// Maps column ids (C &amp; 63) to PoolB addresses while standing and to 0xFFFF once destroyed.
    /// </summary>
    private readonly ushort[] _registry0870 = new ushort[0x40];
    private ushort _counter0854;
    /// <summary>
    /// Handed out in turn as E to C5, D8 and D4 objects to spread them over frames.
    /// </summary>
    private ushort _counter0858;
    private const int PartPictures = 0xB43B;
    private readonly IReadOnlyList<int> _aimEE68;
    private readonly IReadOnlyList<int> _podEF93;
    private readonly IReadOnlyList<int> _pillarFA04;
    private readonly IReadOnlyList<int> _tilesD4;

    /// <summary>
    /// The column sits 16 past the argument's low byte. D is its tile address and C its id from the
    /// high byte, registered in _registry0870. Vy starts a 0x40-frame countdown, and A and Vx start
    /// StepD8Collapse at zero.
    /// </summary>
    private void InitD8(ScriptRecord record)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0)
        {
            return;
        }
        var r = _e.PoolB.Slots[slot];
        int low = record.Argument & 0xFF;
        r.Kind = (ushort)record.Type;
        r.Mode = 0x0c0A;
        r.Size = 32;
        r.Hit = 0;
        r.B = (ushort)low;
        int column = ((2 * (low + 16) - _e.ScrollPixels) & 0xFFFF) >> 1;
        r.X = (ushort)((column & 0xFF) << 8 | column >> 8);
        r.D = (ushort)RowAddress(record.TriggerWord, low);
        r.Vy = 0x40;
        r.C = (ushort)((record.Argument >> 8) & 0xFF);
        r.E = _counter0858++;
        _registry0870[r.C & 63] = (ushort)_e.PoolB.AddressOf(slot);
        r.Vx = 0;
        r.Y = 0x800;
        r.A = 0;
    }

    /// <summary>
    /// Any nonzero A hands the column to StepD8Collapse.
    /// </summary>
    private After StepD8(int slot, ObjectRecord r)
    {
        if (r.A != 0)
        {
            return StepD8Collapse(r);
        }
        // While the countdown runs, the hit points are refilled and
        // hits taken are discarded.
        if (r.Vy != 0)
        {
            r.Vy--;
            r.Size = (byte)_e.ScaleHitPoints(32);
            r.Hit = 0;
        }
        // Leaving at Y 0xB000 frees it without changing the registry.
        _e.MoveWithScenery(r);
        if (r.Y >= 0xB000)
        {
            return After.Free;
        }
        bool hit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r))
        {
            // Destruction keeps the object: A 1 runs the collapse on the next frames.
            r.A++;
            _e.Sounds.Add(69);
            BlastAbove(r);
            _e.AddScore(256);
            // The registry entry reads $FFFF, so other columns
            // leaning on this one know it is gone.
            _registry0870[r.C & 63] = 0xFFFF;
        }
        else if (hit)
        {
            _e.Sounds.Add(3);
        }
        return After.Keep;
    }

    /// <summary>Spawns the blast above a destroyed column.</summary>
    private void BlastAbove(ObjectRecord r)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0)
        {
            return;
        }
        var b = _e.PoolB.Slots[slot];
        b.Kind = 21;
        b.Mode = 0;
        b.Size = 0;
        b.Hit = 0;
        b.X = r.X;
        b.Y = (ushort)(r.Y - 0x1000);
        b.Vx = 0x18;
    }

    /// <summary>
    /// Pointer reads the column's script start from the word at 2·C and adds Vx; entries are
    /// indexed after subtracting 0xFCC9. Steps run only on frames whose clock parity matches E's.
    /// The column is freed when X reaches 0xB000 or the script ends.
    /// </summary>
    private After StepD8Collapse(ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        if (r.X >= 0xB000)
        {
            return After.Free;
        }
        Sprites?.DrawLarge(0x8C25, r.X, r.Y);
        if ((r.E & 1) != (_e.Clock & 1))
        {
            return After.Keep;
        }
        int pointer = Pointer(r);
        switch (r.A)
        {
            // Clears the first block at D with the shape picked by the first byte, then NextPair
            // loads the following run.
            case 1:
                r.Vy = r.D;
                _e.ClearTileRows(r.D, _buildD8, Word(_buildD8, 116 + 2 * _buildD8[pointer - 0xFCC9]) - 0xFCC9);
                r.Vx++;
                r.A++;
                NextPair(r, pointer);
                return After.Keep;
            // Clears one block per step, moving Vy by a width from the small table in the
            // direction of B's bit 1, until the count in B's high byte is used up. A falling piece
            // is spawned first when the next byte is 254 or names a standing column.
            case 2:
                if ((r.B & 0xFF00) == 0)
                {
                    r.A++;
                    return After.Keep;
                }
                int next = _buildD8[pointer + 1 - 0xFCC9];
                if (next == 254 || _registry0870[next & 0x3F] != 0xFFFF)
                {
                    SpawnD9(r);
                }
                int low = r.B & 0xFF;
                int width = _smallD8[20 + low];
                r.Vy = (ushort)((low & 2) == 0 ? Up(r.Vy, width) : Down(r.Vy, width));
                _e.ClearTileRows(r.Vy, _buildD8, Word(_buildD8, 130 + 2 * low) - 0xFCC9);
                int count = (r.B >> 8) - 1;
                if (count == 0)
                {
                    r.A++;
                }
                else
                {
                    r.B = (ushort)(count << 8 | low);
                }
                return After.Keep;
            // Finishes the entry with a block picked by its low nibble. With bit 4 set and a
            // partner of 254 or a standing column, a tile picture is drawn instead, from base
            // 0x9EC6 for 254 and 0x9E7E otherwise. A 255 two bytes on ends the script.
            case 3:
                int entry = _buildD8[pointer - 0xFCC9];
                int index = entry & 0xF;
                int width2 = _smallD8[24 + index];
                r.Vy = (ushort)((entry & 2) == 0 ? Up(r.Vy, width2) : Down(r.Vy, width2));
                int source = Word(_buildD8, 154 + 2 * index) - 0xFCC9;
                if ((entry & 16) == 0)
                {
                    _e.ClearTileRows(r.Vy, _buildD8, source);
                }
                else
                {
                    int partner = _buildD8[pointer + 1 - 0xFCC9];
                    if (partner == 254 || _registry0870[partner & 0x3F] != 0xFFFF)
                    {
                        int tile = partner == 254 ? 0x9EC6 : 0x9E7E;
                        int pic = Word(_tilesD8, tile - 0x9E7E + 2 * index);
                        _e.DrawTilePicture(r.Vy, _tilesD8, pic - 0x9E7E);
                    }
                    else
                    {
                        _e.ClearTileRows(r.Vy, _buildD8, source);
                    }
                }
                if (_buildD8[pointer + 2 - 0xFCC9] == 255)
                {
                    return After.Free;
                }
                r.Vx += 2;
                r.A--;
                NextPair(r, pointer + 1);
                return After.Keep;
        }
        return After.Keep;
    }

    private int Pointer(ObjectRecord r) => Word(_buildD8, 2 * r.C) + r.Vx;

    /// <summary>
    /// Little-endian 16-bit value from two table entries.
    /// </summary>
    private static int Word(IReadOnlyList<int> table, int at) => table[at] | table[at + 1] << 8;

    /// <summary>
    /// B takes the byte after at as its low byte and the next byte as the count in its high byte,
    /// which E's high byte also gets. Vy restarts at D, or three below it unless the first byte is
    /// 0 or 3. Bytes 1 and 4 give B 0x0401 and Vy Down(D, 3).
    /// </summary>
    private void NextPair(ObjectRecord r, int at)
    {
        int low = r.D;
        int step = _buildD8[at + 1 - 0xFCC9];
        switch (step)
        {
            case 0:
            case 3:
                break;
            default:
                low = Down(r.D, 3);
                break;
        }
        r.Vy = (ushort)low;
        int high = _buildD8[at + 2 - 0xFCC9] << 8;
        r.B = (ushort)(step | high);
        r.Vx = (ushort)(r.Vx + 2);
        r.E = (ushort)(r.E & 0xFF | high);
    }

    /// <summary>
    /// Places a kind-217 piece 0x800 above the column, with a picture offset and steps C and D
    /// chosen by B's low byte. count is the number of blocks already cleared, E's high byte minus
    /// B's. With 5 and 3 the piece shifts twice by 2·C and 2·D.
    /// </summary>
    private void SpawnD9(ObjectRecord parent)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0)
        {
            return;
        }
        var r = _e.PoolB.Slots[slot];
        r.Kind = 217;
        r.Mode = 0;
        r.Size = 0;
        r.Hit = 0;
        r.A = 0x80;
        r.Vx = 0;
        r.X = parent.X;
        r.Y = (ushort)(parent.Y - 0x800);
        r.B = parent.B;
        int low = parent.B & 0xFF;
        r.Vy = (ushort)_smallD8[low];
        r.C = (ushort)Word(_smallD8, 4 + 4 * low);
        r.D = (ushort)Word(_smallD8, 6 + 4 * low);
        int count = (ushort)((parent.E >> 8) - (r.B >> 8));
        r.E = (ushort)count;
        if (count == 0)
        {
            return;
        }
        int dx = (ushort)(2 * r.C);
        int dy = (ushort)(2 * r.D);
        do
        {
            r.X = (ushort)(r.X + dx);
            r.Y = (ushort)(r.Y + dy);
        } while (--r.E != 0);
    }

    /// <summary>
    /// For the first 0x18 frames Vx counts up. The piece draws itself plus three sprites, each one
    /// step of C and D further out and shifted by the scroll, and the second also gets a picture
    /// offset by Vy. B and E keep the last position, and X and Y are restored.
    /// </summary>
    private After StepD9(int slot, ObjectRecord r)
    {
        if (r.Vx != 0x18)
        {
            r.Vx++;
            Sprites?.DrawLarge(0x8C25 + (r.Vx & 0x1C), r.X, r.Y);
            ushort x = r.X;
            ushort y = r.Y;
            int animation = r.Vx;
            int part = 3;
            while (part > 0)
            {
                r.X = (ushort)(r.X + r.C + _e.Offsets.ShiftX);
                r.B = r.X;
                r.Y = (ushort)(r.Y + r.D + _e.Offsets.ShiftY);
                r.E = r.Y;
                Sprites?.DrawLarge(0x8C25 + (animation & 0x1C), r.X, r.Y);
                if (part == 2)
                {
                    Sprites?.DrawShip(0xB5EB + r.Vy, r.X, r.Y);
                }
                part--;
                animation++;
            }
            r.X = x;
            r.Y = y;
            return After.Keep;
        }
        // While A's bit 15 is clear the piece falls from B and E, moving with the scroll plus 128
        // a frame in Y, and is freed at 0xF000.
        if ((r.A & 0x8000) == 0)
        {
            r.B = (ushort)(r.B + _e.Offsets.ShiftX);
            r.X = r.B;
            r.E = (ushort)(r.E + _e.Offsets.ShiftY + 128);
            r.Y = r.E;
            if (r.Y >= 0xF000)
            {
                return After.Free;
            }
            // A from 0x80 down to 64 picks a picture per 16-frame band.
            if (r.A >= 64)
            {
                Sprites?.DrawShip(0xB5D7 + ((r.A - 64 & 0xF0) >> 2) + r.Vy, r.X, r.Y);
                if (--r.A == 0)
                {
                    r.A = 0x8030;
                }
                return After.Keep;
            }
        }
        // Below 64 a bullet picture is drawn per band, and the piece is freed when A's low byte
        // reaches zero; A 0x3F gives offset 0x0C.
        Sprites?.DrawBullet(0xE0F1 + ((r.A & 0xF0) >> 2), r.X, r.Y, 0);
        r.A--;
        if ((r.A & 0xFF) != 0)
        {
            return After.Keep;
        }
        return After.Free;
    }

    /// <summary>
    /// Allocates from the end of PoolB. An odd high byte gives D 1, others 0x100. StepDF counts D
    /// down each drawn frame, and once it passes zero into bit 15 the object stops aiming and
    /// firing. B 1 is a one-frame delay.
    /// </summary>
    private void InitDF(ScriptRecord record)
    {
        int slot = _e.PoolB.AllocateFromEnd();
        if (slot < 0)
        {
            return;
        }
        var r = _e.PoolB.Slots[slot];
        int low = record.Argument & 0xFF;
        int high = (record.Argument >> 8) & 0xFF;
        r.Kind = (ushort)record.Type;
        // Kind 221 is placed against ScrollHalf, matching the half horizontal shift StepDF gives
        // it.
        int scroll = record.Type == 221 ? _e.ScrollHalf : _e.ScrollPixels;
        int column = ((2 * low - scroll) & 0xFFFF) >> 1;
        r.X = (ushort)((column & 0xFF) << 8 | column >> 8);
        r.Vx = 0;
        r.Vy = 0;
        r.A = 0;
        r.Y = (ushort)(high << 8);
        r.B = 1;
        r.D = (ushort)((high & 1) != 0 ? 1 : 0x100);
        r.Size = (byte)_e.ScaleHitPoints(16);
        r.Hit = 0;
        r.E = 0xB4D7;
    }

    private After StepDF(int slot, ObjectRecord r)
    {
        if (r.Kind == 221)
        {
            r.X = (ushort)(r.X + ((short)_e.Offsets.ShiftX >> 1) + r.Vx);
            r.Y = (ushort)(r.Y + _e.Offsets.Bg2Shift + r.Vy);
        }
        else
        {
            r.X = (ushort)(r.X + _e.Offsets.ShiftX + r.Vx);
            r.Y = (ushort)(r.Y + _e.Offsets.ShiftY + r.Vy);
        }
        bool hit = r.Hit != 0;
        // Damage comes before the Y check, so a hit still counts on the frame the object leaves.
        if (EnemySystem.TakeDamage(r))
        {
            r.A = 0xFF;
            r.Vx = 0;
            r.Vy = 0;
            r.Mode = 0;
            return _e.Die(slot, r);
        }
        if (hit)
        {
            _e.Sounds.Add(3);
        }
        if (r.Y >= 0xD000)
        {
            return After.Free;
        }
        int colour;
        switch (r.A)
        {
            case 0:
                if (--r.B == 0)
                {
                    r.A++;
                }
                return After.Keep;
            // (B >> 2) & 12 gives colours 0x30, 0x34 and 0x38. At B 48 it reaches 12, Mode changes
            // and state 2 starts with 0x30 frames.
            case 1:
                r.B++;
                int phase1 = (r.B >> 2) & 12;
                if (phase1 < 12)
                {
                    colour = phase1 + 0x30;
                    break;
                }
                r.A++;
                r.Mode = 0x0c06;
                r.B = 0x30;
                goto case 2;
            // At zero, C is the heading: 128 once D has expired, otherwise the angle to _aimEE68
            // entries 7 and 9 plus a random −32 to +31. That heading sets the velocity for 0x30
            // frames of state 3.
            case 2:
                if (--r.B == 0)
                {
                    r.C = (r.D & 0x8000) != 0
                        ? (ushort)128
                        : (ushort)(_e.Angle(r.X >> 8, r.Y >> 8, _aimEE68[7], _aimEE68[9]) + (_e.Rng.Next() & 63) - 32);
                    (r.Vx, r.Vy) = _e.Tables.VelocityBBAE(r.C & 255);
                    r.A++;
                    r.B = 0x30;
                }
                else
                {
                    colour = (r.B & 0x1C) + 16;
                    break;
                }
                goto case 3;
            // When B runs out the object stops. B 32 makes state 2 wait 32 frames, and it fires if
            // D has not expired.
            case 3:
                if (--r.B == 0)
                {
                    r.B = 32;
                    r.A--;
                    if ((r.D & 0x8000) == 0)
                    {
                        FireDF(r);
                    }
                    r.Vx = 0;
                    r.Vy = 0;
                }
                colour = r.B & 12;
                break;
            // Any other A draws colour 0x3C, or explodes the object once D has expired.
            default:
                if ((r.D & 0x8000) != 0)
                {
                    return _e.Explode(r, 1);
                }
                colour = 0x3C;
                break;
        }
        Sprites?.DrawShip((ushort)(colour + r.E), r.X, r.Y);
        r.D--;
        return After.Keep;
    }

    /// <summary>
    /// The heading stored in E picks Step3F's picture; only the horizontal speed is doubled.
    /// </summary>
    private void FireDF(ObjectRecord r)
    {
        int slot = _e.SpawnBullet(63, r);
        if (slot < 0)
        {
            return;
        }
        _e.Sounds.Add(0x22);
        var b = _e.PoolA.Slots[slot];
        b.Mode++;
        b.E = (ushort)_e.Angle(r.X >> 8, r.Y >> 8, _e.Ship.X >> 8, _e.Ship.Y >> 8);
        (b.Vx, b.Vy) = _e.Tables.VelocityBBAE(b.E & 255);
        b.Vx = (ushort)(b.Vx << 1);
        b.A = 0;
    }

    /// <summary>
    /// Frames 1–23 ride with the scenery, and (A &amp; 24) &gt;&gt; 1 gives pictures 0, 4 and 8.
    /// After that the bullet moves by velocity until it leaves or A reaches 256.
    /// </summary>
    private After Step3F(int slot, ObjectRecord r)
    {
        r.A++;
        if (r.A < 24)
        {
            _e.MoveWithScenery(r);
            Sprites?.DrawShip((ushort)(0xB517 + ((r.A & 24) >> 1)), r.X, r.Y);
            return After.Keep;
        }
        _e.MoveWithVelocity(r, 1);
        if (r.Y >= 0xF000 || r.X >= 0x9000 || r.A >= 256)
        {
            return After.Free;
        }
        // The top three bits of E's low byte pick one of eight directions (E 0x47 gives 8); bit 1
        // of A adds 32 every other pair of frames.
        int animation = (r.A << 4) & 32;
        Sprites?.DrawShip((ushort)(((r.E & 0xE0) >> 3) + 0xB523 + animation), r.X, r.Y);
        return After.Keep;
    }

    /// <summary>
    /// X takes the type as its low byte and the argument's low byte as its high byte. Vx points
    /// toward 0x4000 in proportion to the distance: X 0x2038 gives aim 0x1FC8, doubled 0x3F90, high
    /// 0x3F, Vx 0x7E; X 0x6038 gives 0xFF7E. C holds two pods.
    /// </summary>
    private void Init38(ScriptRecord record)
    {
        int slot = _e.CreateOfKind(10, record);
        if (slot < 0)
        {
            return;
        }
        var r = _e.PoolB.Slots[slot];
        r.X = (ushort)(record.Type | ((record.Argument & 0xFF) << 8));
        r.Y = 0;
        int aim = 0x4000 - r.X & 0xFFFF;
        int doubled = (aim << 1) & 0xFFFF;
        int high = ((aim & 0x8000) != 0 ? 0xFF00 : 0) | doubled >> 8;
        r.Vx = (ushort)(high << 1);
        r.Vy = 512;
        r.A = 0;
        r.C = 2;
    }

    /// <summary>
    /// Once the pods are gone (A 1), Vy drops 24 a frame, so the fall turns into a climb. Before
    /// that, from Y 0x6000, one pod per frame leaves as a kind-39 bullet at C's offset. C drops
    /// only when a slot was found.
    /// </summary>
    private After Step38(int slot, ObjectRecord r)
    {
        if (r.A == 1)
        {
            r.Vy -= 24;
        }
        else if (r.C != 0 && r.Y >= 0x6000)
        {
            int shot = _e.SpawnBullet(39, r);
            if (shot >= 0)
            {
                var b = _e.PoolA.Slots[shot];
                int y = Word(_podEF93, 2 * r.C);
                EnemySystem.PlaceAt(b, r, y);
                r.C--;
                b.Vx = 0;
                b.Vy = r.Vy;
                _e.Sounds.Add(0x36);
            }
            if (r.C == 0)
            {
                r.A++;
            }
        }
        bool hit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r))
        {
            return _e.Die(slot, r);
        }
        if (hit)
        {
            _e.Sounds.Add(3);
        }
        _e.MoveWithVelocity(r, 1);
        if (r.Y >= 0xF000 || r.X >= 0x9000)
        {
            return After.Free;
        }
        // The quarter of the screen height, 0 to 3, that picks pictures.
        int phase = r.Y >> 14;
        if ((short)r.Vy < 0)
        {
            // Travelling up: the head turns with the sign of the x
            // velocity.
            Sprites?.DrawShip((ushort)(((r.Vx & 0x8000) != 0 ? 0xB497 : 0xB487) + 4 * phase), r.X, r.Y);
            return After.Keep;
        }
        // Remaining pods are drawn below the top quarter through a temporary record, so the real
        // position is untouched.
        Sprites?.DrawShip((ushort)(0xB47B + Word(_podEF93, 6 + 2 * phase)), r.X, r.Y);
        if (r.C != 0 && phase != 0)
        {
            for (int part = r.C; part > 0; part--)
            {
                var drawn = new ObjectRecord { Y = r.Y };
                int y = Word(_podEF93, 2 * part);
                EnemySystem.PlaceAt(drawn, r, y);
                Sprites?.DrawLargeAll(0xB4A7, drawn.X, drawn.Y);
            }
        }
        return After.Keep;
    }

    /// <summary>
    /// When ShiftY + Vy is non-negative in 16 bits, Vy drops by 3 (65533 is −3) and that sum's
    /// carry is passed; otherwise the carry of ShiftY + Vy is passed. With Vy 0x200 and ShiftY 0,
    /// Vy becomes 0x1FD with carry 1.
    /// </summary>
    private After Step27(int slot, ObjectRecord r)
    {
        int total = _e.Offsets.ShiftY + r.Vy;
        int carry = total >> 16 & 1;
        if ((short)(ushort)total >= 0)
        {
            total = r.Vy + 65533;
            carry = total >> 16 & 1;
            r.Vy = (ushort)total;
        }
        _e.MoveWithVelocity(r, carry);
        if (r.Y >= 0xF000 || r.X >= 0x9000)
        {
            return After.Free;
        }
        Sprites?.DrawShip((_e.Clock & 1) != 0 ? 0xB4C7 : 0xB4D3, r.X, r.Y);
        return After.Keep;
    }

    /// <summary>
    /// C's high byte starts the picture step at 0, and its low byte, the argument's high byte,
    /// picks a direction by bit 0. B 2 counts frames before the first step.
    /// </summary>
    private void InitD4(ScriptRecord record)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0)
        {
            return;
        }
        var r = _e.PoolB.Slots[slot];
        int low = record.Argument & 0xFF;
        r.Kind = (ushort)record.Type;
        r.Mode = 0x0c0A;
        r.Size = (byte)_e.ScaleHitPoints(16);
        r.Hit = 0;
        r.Vy = 0;
        r.Vx = 0;
        r.Y = 0x400;
        r.E = _counter0858++;
        int column = ((2 * (low + 8) - _e.ScrollPixels) & 0xFFFF) >> 1;
        r.X = (ushort)((column & 0xFF) << 8 | column >> 8);
        r.C = (ushort)((record.Argument >> 8) & 0xFF);
        r.D = (ushort)RowAddress(record.TriggerWord, low);
        r.B = 2;
        r.A = 0;
    }

    private After StepD4(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        if (r.Y >= 0xD000)
        {
            return After.Free;
        }
        bool hit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r))
        {
            bool rightwards = (r.C & 1) != 0;
            int pictures = rightwards ? 0x9FFF : 0x9F8E;
            // On destruction, the final picture set for C's bit 0 is drawn 34 or 29 units above D.
            _e.DrawTilePicture(Up(r.D, rightwards ? 34 : 29), _tilesD4, pictures - 0x9F4E);
            return _e.Die(slot, r);
        }
        if (hit)
        {
            _e.Sounds.Add(3);
        }
        if ((short)r.X < 0)
        {
            return After.Keep;
        }
        // A 0 counts B over two frames; A 1 then waits for the phase frame to take a step.
        if (r.A == 0)
        {
            if (--r.B != 0)
            {
                return After.Keep;
            }
            r.A = 1;
            r.B = 2;
            return After.Keep;
        }
        if ((_e.Clock & 7) != (r.E & 7))
        {
            return After.Keep;
        }
        // nibble is the step 0–15. Step 10 fires, and the picture is the nibble's word in one of
        // two 16-word blocks chosen by C's bit 0.
        int nibble = r.C >> 8;
        if ((r.C & 0xFF00) == 0x0A00)
        {
            _e.Fire(r, 0);
        }
        int tileOffset = (nibble << 1) + ((r.C & 1) << 5);
        _e.DrawTilePicture(r.D, _tilesD4, (_tilesD4[tileOffset] | _tilesD4[tileOffset + 1] << 8) - 0x9F4E);
        r.A = 0;
        // Steps 9–14, or any step while Vy is set, are extreme. Level with or below the ship, they
        // count down with Vy set, so the sweep swings back. Otherwise steps count up, wrapping 15
        // to 0 (C 0x0F01 becomes 0x0001).
        bool extreme = r.Vy != 0 || (nibble >= 9 && nibble < 15);
        if (extreme && r.Y >= _e.Ship.Y)
        {
            r.C = (ushort)((r.C - 0x100 & 0xF00) | (r.C & 0xFF));
            r.Vy = 1;
            return After.Keep;
        }
        if (extreme)
        {
            r.Vy = 0;
        }
        r.C = (ushort)((r.C + 0x100 & 0xF00) | (r.C & 0xFF));
        return After.Keep;
    }

    /// <summary>
    /// Trigger 0 with column 0x10 gives masked 0x400: base 0x3E0, plus 0x800 for bit 0x400, plus 4,
    /// so 0xBE4. Column bit 7 adds 0x400: trigger 0x10 with column 0x84 gives 0xFA1.
    /// </summary>
    private static int RowAddress(int triggerWord, int low)
    {
        int masked = (triggerWord + 256 & 0x1ff) << 2 & 0xffff;
        int first = 0x3e0 - (masked & 0x3ff);
        if ((masked & 0x400) != 0)
        {
            first += 0x800;
        }
        first = (first + ((low & 0x7f) >> 2)) & 0xffff;
        if ((low & 0x80) != 0)
        {
            first |= 0x400;
        }
        return first & 0xffff;
    }

    /// <summary>
    /// Crossing into another 0x400 block skips one more block within 12 bits: 0x3F0 down 0x20 is
    /// 0x410, which becomes 0x810.
    /// </summary>
    private static int Down(int address, int step)
    {
        int next = (ushort)(address + step);
        if ((next & 0xC00) != (address & 0xC00))
        {
            next = (next + 0x400) & 0xFFF;
        }
        return next;
    }

    /// <summary>
    /// Crossing a block boundary wraps from address + 0xBE0 + (32 − step) within 12 bits: 0x810 up
    /// 0x20 gives 0x3F0, undoing the Down example.
    /// </summary>
    private static int Up(int address, int step)
    {
        int next = (ushort)(address - step);
        if ((next & 0xC00) != (address & 0xC00))
        {
            next = (address + 0xBE0 + (32 - step)) & 0xFFF;
        }
        return next;
    }
}
