/*
 * Registers step routines with the shared enemy system for a horizon strip, a wobbling gunship, a
 * spinner and the spinner's bullet, and the system then calls each routine once per step with a
 * pool slot and its record. The strip, created by Init55, moves down the screen, sets the
 * horizontal scroll from a perspective table and now and then allocates objects of kind 0xDB in
 * pool B. Each step routine returns After.Keep to keep the object or After.Free to release its
 * slot. Most of them use the record's A field as a phase counter that moves the object from one
 * behaviour to the next.
 */
using System;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies
{
    /// <summary>
    /// Objects 84, 85 and 213, and the bullet 56.
    /// </summary>
    public sealed class Stage3LateTypes
    {
        /// <summary>
        /// Every pool, table, clock, sound and draw call goes through this shared enemy system.
        /// </summary>
        private readonly EnemySystem _e;

        public Stage3LateTypes(EnemySystem enemies, bool bulletsOnly = false)
        {
            _e = enemies;
            // With bulletsOnly set, only the spinner and bullet steps are registered, so objects
            // 84 and 85 get no init or step routine from this instance.
            if (bulletsOnly)
            {
                _e.RegisterBullet(0x38, Step38);
                _e.RegisterEnemy(0xD5, StepD5);
                return;
            }
            _e.RegisterInit(0x55, Init55);
            _e.RegisterEnemy(0x55, Step55);
            _e.RegisterInit(0x54, Init54);
            _e.RegisterEnemy(0x54, Step54);
            _e.RegisterEnemy(0xD5, StepD5);
            _e.RegisterBullet(0x38, Step38);
        }

        // Object 85: a strip at the horizon that drives the horizontal
        // scroll and drops spinners.
        private void Init55(ScriptRecord record)
        {
            int slot = _e.PoolB.Allocate();
            if (slot < 0)
            {
                // With pool B full, the strip takes slot 0 and overwrites whatever record is
                // there.
                slot = 0;
            }
            var r = _e.PoolB.Slots[slot];
            r.Kind = (ushort)record.Type;
            r.Mode = 0;
            r.Size = 0;
            r.Hit = 0;
            r.Y = 0;
            r.X = 0x4000;
        }

        private After Step55(int slot, ObjectRecord r)
        {
            // Y moves 0x40 per step, so from 0 it reaches 0xF000 and frees the strip after 960
            // steps.
            r.Y += 0x0040;
            if (r.Y >= 0xF000)
            {
                return After.Free;
            }
            // The high byte of Y indexes the perspective table; for example, Y = 0x8000 reads
            // entry 0x80.
            r.A = (ushort)_e.Tables.Perspective[r.Y >> 8];
            // Because A is raised to at least 0x28 before 0x20 is subtracted, Quarter is never
            // below 8.
            int clamped = Math.Max(0x28, (int)r.A);
            _e.HScroll.Quarter = (ushort)(clamped - 0x20);
            // A 1 in 32 chance each step of a spinner over the strip.
            if (r.Y < 0x4000 || ((_e.Rng.Next()) & 0x1F) != 0)
            {
                // There is no spawn while Y is below 0x4000, or on the 31 in 32 steps where the
                // low five random bits are not all zero.
                return After.Keep;
            }
            int c = _e.PoolB.Allocate();
            if (c < 0)
            {
                return After.Keep;
            }
            var s = _e.PoolB.Slots[c];
            s.Kind = 0xDB;
            s.Mode = 0;
            s.Size = 2;
            s.Hit = 0;
            s.Y = r.Y;
            // The random offset runs from -0x4000 to +0x3F00 around the strip's X and wraps in 16
            // bits.
            s.X = (ushort)((_e.Rng.Next() & 0x7F00) - 0x4000 + r.X);
            s.Vx = 0;
            s.Vy = 0x0100;
            s.A = 3;
            s.B = 0x40;
            return After.Keep;
        }

        /// <summary>
        /// Each caller still guards its draw with ?., so when there is no sprite list, drawing is
        /// simply skipped.
        /// </summary>
        private SpriteList Sprites => _e.Sprites!;

        // Object 84: wobbles in, holds, then drifts while firing.
        private void Init54(ScriptRecord record)
        {
            int slot = _e.PoolB.Allocate();
            if (slot < 0)
            {
                return;
            }
            var r = _e.PoolB.Slots[slot];
            r.Kind = 0x54;
            r.E = 1;
            r.Mode = 0;
            r.Size = 0;
            r.Hit = 0;
            // The argument's low byte is doubled, the scroll position is subtracted, and the
            // 16-bit result is halved. For example, 0x50 with ScrollPixels 0x20 gives (0xA0 -
            // 0x20) >> 1 = 0x40.
            int target = ((2 * (record.Argument & 0xFF)
                - _e.ScrollPixels) & 0xFFFF) >> 1;
            // The bytes of target are swapped, so 0x0040 becomes X = 0x4000.
            r.X = (ushort)((target & 0xFF) << 8 | target >> 8);
            // Bit 0 of the argument's high byte is cleared from Y and instead stored in B as the
            // drift direction.
            r.Y = (ushort)((record.Argument >> 8 & 0xFE) << 8);
            r.A = 0;
            r.C = 0;
            // Wobble lowers Vx by 0x100 on each drawn step, so the split images close in over
            // eight such steps.
            r.Vx = 0x0800;
            r.D = 0x20;
            r.B = (ushort)((record.Argument >> 8) & 1);
        }

        /// <summary>
        /// The mask is indexed by difficulty 0 to 3, so the firing chance runs from 1 in 128 up to
        /// 1 in 16 per step.
        /// </summary>
        private static readonly int[] FireMask = { 0x7F, 0x3F, 0x1F, 0x0F };

        private After Step54(int slot, ObjectRecord r)
        {
            if (r.A != 0 && (_e.Rng.Next() & FireMask[_e.Difficulty & 3]) == 0)
            {
                _e.Fire(r, 0);
            }
            switch (r.A)
            {
                case 0:
                    return Wobble(r);
                case 1:
                    // Phase 1 lasts one step: it resets D, the drift angle, runs Hold once, and
                    // leaves A at 2 for Drift.
                    r.D = 0;
                    r.A++;
                    return Hold(slot, r);
                case 2:
                    return Drift(slot, r);
                default:
                    return After.Keep;
            }
        }

        private After Wobble(ObjectRecord r)
        {
            _e.MoveWithScenery(r);
            if (r.Y >= 0xF000)
            {
                return After.Free;
            }
            // Movement above happens on every step, but the rest of the wobble runs only on even
            // clock steps.
            if ((_e.Clock & 1) != 0)
            {
                return After.Keep;
            }
            Sprites?.DrawShip(0xB407, r.X, r.Y);
            if (r.D != 0)
            {
                // While D counts down, only the centre image is drawn.
                if (--r.D != 0)
                {
                    return After.Keep;
                }
            }
            // Two extra images are drawn Vx to each side of the anchor, and then X is restored.
            ushort anchor = r.X;
            r.X = (ushort)(r.X + r.Vx + _e.Offsets.ShiftX);
            Sprites?.DrawShip(0xB407, r.X, r.Y);
            r.X = (ushort)(anchor - r.Vx + _e.Offsets.ShiftX);
            Sprites?.DrawShip(0xB407, r.X, r.Y);
            r.X = anchor;
            r.Vx -= 0x100;
            if (r.Vx != 0)
            {
                return After.Keep;
            }
            // When Vx reaches zero, the ship becomes shootable with hit points scaled from 0x10.
            r.A++;
            r.Size = (byte)_e.ScaleHitPoints(0x10);
            r.Hit = 0;
            r.Mode = MoveMode.Shot | MoveMode.OffLeft
                | MoveMode.OffRight | MoveMode.OffTop | MoveMode.OffBottom;
            return After.Keep;
        }

        private After Hold(int slot, ObjectRecord r)
        {
            _e.MoveWithScenery(r);
            if (r.Y >= 0xC400)
            {
                return After.Free;
            }
            if (EnemySystem.TakeDamage(r))
            {
                return _e.Die(slot, r);
            }
            Sprites?.DrawShip(0xB407, r.X, r.Y);
            return After.Keep;
        }

        private After Drift(int slot, ObjectRecord r)
        {
            // D is the direction index. The table's X velocity is halved twice as a signed 16-bit
            // value, so its sign is kept.
            int vx = _e.Tables.VelocityBBAE(r.D & 0xFF).Item1;
            vx = (short)vx >> 1;
            vx = (short)vx >> 1;
            r.X = (ushort)(r.X + vx + _e.Offsets.ShiftX);
            r.Y = (ushort)(r.Y + _e.Offsets.ShiftY);
            if (r.Y >= 0xC400)
            {
                return After.Free;
            }
            // Hit is read before TakeDamage clears anything, so a sound plays for a hit that did
            // not kill.
            bool wasHit = r.Hit != 0;
            if (EnemySystem.TakeDamage(r))
            {
                return _e.Die(slot, r);
            }
            if (wasHit)
            {
                _e.Sounds.Add(3);
            }
            Sprites?.DrawShip(0xB407, r.X, r.Y);
            // B chooses the turn direction: D moves by 2 each step, and only its low byte is used
            // as the angle.
            r.D = (ushort)(r.B != 0 ? r.D + 2 : r.D - 2);
            return After.Keep;
        }

        // Object 213: a spinner that rises, turns and then bursts.
        private After StepD5(int slot, ObjectRecord r)
        {
            // A is the phase: 0 rises, 1 curves, and any later value hovers and then bursts.
            switch (r.A)
            {
                case 0:
                {
                    r.Y = (ushort)(r.Y - 0x0100 + _e.Offsets.ShiftY);
                    if (r.Y >= 0xF000 || r.X >= 0x9000)
                    {
                        return After.Free;
                    }
                    if (EnemySystem.TakeDamage(r))
                    {
                        return _e.Die(slot, r);
                    }
                    Sprites?.DrawShip(0xBDEB, r.X, r.Y);
                    // When B reaches zero, phase 0 ends and phase 1 gets 0x20 steps.
                    if (--r.B != 0)
                    {
                        return After.Keep;
                    }
                    r.A++;
                    r.B = 0x20;
                    return After.Keep;
                }
                case 1:
                {
                    _e.MoveWithVelocity(r, 0);
                    if (r.Y >= 0xF000 || r.X >= 0x9000)
                    {
                        return After.Free;
                    }
                    if (EnemySystem.TakeDamage(r))
                    {
                        return _e.Die(slot, r);
                    }
                    Sprites?.DrawShip(0xBDEB, r.X, r.Y);
                    // E picks the turn direction. C moves 2 per step within 0 to 0xFF, so 0x20
                    // steps turn it by 0x40.
                    r.C = (ushort)((r.E != 0 ? r.C - 2 : r.C + 2) & 0xFF);
                    var (vx, vy) = _e.Tables.VelocityE129(r.C);
                    r.Vy = vy;
                    r.Vx = (ushort)(vx << 1);
                    if (--r.B != 0)
                    {
                        return After.Keep;
                    }
                    r.A++;
                    r.B = 0x80;
                    return After.Keep;
                }
                default:
                {
                    _e.MoveWithScenery(r);
                    if (r.Y >= 0xF000)
                    {
                        return After.Free;
                    }
                    if (EnemySystem.TakeDamage(r))
                    {
                        return _e.Die(slot, r);
                    }
                    // Clock bit 2 switches between two sprites 4 apart every four steps.
                    Sprites?.DrawShip(0xBDEF + (_e.Clock & 4), r.X, r.Y);
                    if (--r.B != 0)
                    {
                        return After.Keep;
                    }
                    // Eight bullets out.
                    for (int i = 0; i < 8; i++)
                    {
                        int b = _e.PoolA.Allocate();
                        if (b < 0)
                        {
                            // When pool A is full, that bullet is dropped, but the loop still
                            // tries the rest.
                            continue;
                        }
                        var bullet = _e.PoolA.Slots[b];
                        bullet.Kind = 0x38;
                        bullet.Mode = MoveMode.Hostile;
                        bullet.X = r.X;
                        bullet.Y = r.Y;
                        // Angles 0, 32, ..., 224 split the 256-step circle into eight even
                        // directions. C keeps the angle for the bullet's sprite choice.
                        bullet.C = (ushort)(i * 32);
                        var (vx, vy) = _e.Tables.VelocityE129(i * 32);
                        bullet.Vx = vx;
                        bullet.Vy = vy;
                    }
                    _e.Sounds.Add(5);
                    return _e.Explode(r, 3);
                }
            }
        }

        private After Step38(int slot, ObjectRecord r)
        {
            _e.MoveWithVelocity(r, 0);
            // Y or X that has wrapped past these bounds in 16 bits frees the bullet.
            if (r.Y >= 0xF000 || r.X >= 0x9000)
            {
                return After.Free;
            }
            // The top five bits of the angle pick one of 32 images; for example, angle 96 draws
            // 0xBDF7 + 12.
            Sprites?.DrawLarge(0xBDF7 + (r.C >> 3), r.X, r.Y);
            return After.Keep;
        }
    }
}
