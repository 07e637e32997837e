/*
 * Runs the stage three mid-boss as records in pool B: the parent in slot 0, a pod in slot 1 and
 * guns in slots 2 and 3, which Init writes directly and the parent's Step keeps positioned. The
 * parent's A field selects waiting, fighting or dying. While fighting, it drives the back layer's
 * vertical scroll from its own position, writes tile changes to the picture map, and spawns a
 * launched gun, debris, sparks, fixed shots, a laser sweep and a falling bar. The sweep counter,
 * gun-lost flags, flash level and step count live in this instance, alongside the fixed slots.
 * Death clears the parts and ramps the backgrounds, and Dying frees the parent 64 steps after Init
 * left B at zero.
 */
using System;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies
{
    /// <summary>
    /// The stage three mid-boss, objects 145, 146, 148 and 188 and the bar 28.
    /// </summary>
    public sealed class Stage3MidBoss
    {
        // Object types.
        public const int Type = 0x92;
        public const int Shooter = 0x91;
        public const int Piece = 0x94;
        public const int Spark = 0xBC;
        public const ushort Bar = 0x1C;

        // Slots in the B pool.
        private const int Parent = 0;
        private const int Pod = 1;
        private const int LeftGun = 2;
        private const int RightGun = 3;

        private readonly EnemySystem _e;

        /// <summary>
        /// These are the scroll positions at Init plus the parent's rounded start position.
        /// Subtracting the rounded current position gives scroll values that follow the parent's
        /// movement.
        /// </summary>
        private ushort _baseX;
        private ushort _baseY;
        /// <summary>
        /// This counts down from 0x20 during a laser sweep; the bar drops when it reaches zero.
        /// </summary>
        private ushort _sweep;
        /// <summary>
        /// These flags make GunGone rewrite each gun's tile columns only once.
        /// </summary>
        private bool _leftGone;
        private bool _rightGone;

        // The front layer's horizontal scroll.
        public ushort Horizontal { get; private set; }

        // The back layer's vertical scroll.
        public ushort Vertical { get; private set; }

        /// <summary>
        /// This advances once per fight step, and half its value indexes the sine table for the
        /// bob.
        /// </summary>
        public ushort BobCounter { get; private set; }

        // The colour flash over palette entries 49 to 63.
        // It is set to 128 on a hit and runs down 16 a step.
        public ushort Flash { get; private set; }

        // How long the parent has sat before giving up.
        public ushort Steps { get; private set; }

        public Stage3MidBoss(EnemySystem enemies)
        {
            _e = enemies;
            _e.RegisterInit(Type, Init);
            _e.RegisterEnemy(Type, Step);
            // Kind 1 marks the pod and gun records. Their step does nothing, because the parent
            // moves them and checks their damage.
            _e.RegisterEnemy(1, static (_, _) => After.Keep);
            _e.RegisterEnemy(Shooter, StepShooter);
            _e.RegisterEnemy(Piece, StepPiece);
            _e.RegisterEnemy(Spark, StepSpark);
            _e.RegisterBullet(Bar, StepBar);
        }

        /// <summary>
        /// This throws when the stage has no scroll, so Init and every parent step need one.
        /// </summary>
        private StageScroll Scroll
            => _e.Scroll ?? throw new InvalidOperationException(
                "the mid-boss needs the stage scroll");

        /// <summary>
        /// The net result is v shifted right by 7, from 0 to 511; for example, 0x1234 gives 0x24
        /// (36) and 0x1280 gives 0x25.
        /// </summary>
        private static ushort Round(ushort v)
        {
            int s = ((v & 0xFF80) << 1) & 0xFFFF;
            s = (s & 0xFFFF) + (s >> 16);
            return (ushort)((s << 8) | (s >> 8));
        }

        private void Init(ScriptRecord record)
        {
            // Every pool B record is cleared first, which frees the four fixed slots to be written
            // directly.
            foreach (var r in _e.PoolB.Slots)
            {
                r.Kind = 0;
                r.Mode = MoveMode.None;
            }
            var p = _e.PoolB.Slots[Parent];
            p.Kind = Type;
            p.Mode = MoveMode.None;
            p.Size = 0;
            p.Hit = 0;
            // This is the same argument arithmetic as elsewhere, but bit 8 is flipped before
            // halving, which moves X by 0x8000. For example, low byte 0x40 with ScrollPixels 0
            // gives X = 0xC000 instead of 0x4000.
            int target = ((2 * (record.Argument & 0xFF)
                - _e.ScrollPixels) & 0xFFFF ^ 0x100) >> 1;
            p.X = (ushort)((target & 0xFF) << 8 | target >> 8);
            p.A = 0;
            p.B = 0;
            p.Vx = 0;
            // The parent moves 0x68 per step from Y 0x1800 until Fight starts replacing Vy with
            // the bob.
            p.Vy = 0x68;
            p.Y = 0x1800;

            var pod = _e.PoolB.Slots[Pod];
            pod.Kind = 1;
            pod.Mode = 0x1C1E;
            pod.Size = 1;
            pod.Hit = 0;
            foreach (int s in new[] { LeftGun, RightGun })
            {
                var g = _e.PoolB.Slots[s];
                g.Kind = 1;
                g.Mode = 0x1A08;
                g.Size = (byte)_e.ScaleHitPoints(0x80);
                g.Hit = 0;
            }

            // The background layers back to rest.
            Scroll.Bg1.RampTarget = 0;
            Scroll.Bg1.RampStep = 0xFFFF;
            Scroll.Bg2.RampTarget = 0;
            Scroll.Bg2.RampStep = 0xFFFF;

            PlaceParts(p);
            // SectionMode holds the boss type until Dying clears it.
            _e.SectionMode = Type;
            _e.HScroll.Quarter = 0;
            _sweep = 0;
            _leftGone = false;
            _rightGone = false;
            Horizontal = _e.ScrollPixels;
            Vertical = Scroll.Bg1.Position;
            // Since the base adds the start position, Horizontal and Vertical equal the scroll
            // positions just read until the parent moves.
            _baseX = (ushort)(_e.ScrollPixels + Round(p.X));
            _baseY = (ushort)(Scroll.Bg1.Position + Round(p.Y));
            BobCounter = 0;
            Flash = 0;
            Steps = 0;
        }

        private void PlaceParts(ObjectRecord r)
        {
            var l = _e.PoolB.Slots[LeftGun];
            // The guns sit 0xC00 either side of the parent at Y + 0x1000, and the pod is at Y -
            // 0x1400.
            l.X = (ushort)(r.X - 0xC00);
            l.Y = (ushort)(r.Y + 0x1000);
            var g = _e.PoolB.Slots[RightGun];
            g.X = (ushort)(r.X + 0xC00);
            g.Y = (ushort)(r.Y + 0x1000);
            PlacePod(r);
        }

        private void PlacePod(ObjectRecord r)
        {
            var pod = _e.PoolB.Slots[Pod];
            pod.X = r.X;
            pod.Y = (ushort)(r.Y - 0x1400);
        }

        private After Step(int slot, ObjectRecord r)
        {
            // Flash starts at 128 and fades over 8 steps. Shade rises from 0x8F to 0xFF, leaving
            // the colours unwhitened at the end.
            if (Flash != 0)
            {
                Flash -= 16;
                int shade = (0xFF - Flash) & 0xFF;
                var colours = _e.Data.Table("colours3b");
                for (int i = 1; i < 16; i++)
                {
                    _e.Palette.Set(48 + i,
                        PaletteBuffer.Whiten(colours[i], shade));
                }
            }
            // The parent moves by its velocity plus the scenery shift, and the scroll values then
            // follow its rounded position.
            r.Y = (ushort)(r.Y + _e.Offsets.ShiftY + r.Vy);
            r.X = (ushort)(r.X + _e.Offsets.ShiftX + r.Vx);
            Horizontal = (ushort)(_baseX - Round(r.X));
            Vertical = (ushort)(_baseY - Round(r.Y));
            Scroll.Bg1.SetPosition(Vertical);
            // Any A above 1 is the dying phase, which Death sets to 2.
            return r.A switch
            {
                0 => Wait(slot, r),
                1 => Fight(slot, r),
                _ => Dying(slot, r),
            };
        }

        private After Wait(int slot, ObjectRecord r)
        {
            PlaceParts(r);
            // The fight starts only once Bg1's speed reaches zero.
            if (Scroll.Bg1.Speed != 0)
            {
                return After.Keep;
            }
            // On the switch, the parent becomes shootable and only the left gun's hit points are
            // reset; Fight then runs in this same step.
            r.A++;
            r.Mode = MoveMode.Shot | MoveMode.OffLeft
                | MoveMode.OffRight | MoveMode.OffTop | MoveMode.OffBottom;
            r.Size = (byte)_e.ScaleHitPoints(0xC0);
            r.Hit = 0;
            var left = _e.PoolB.Slots[LeftGun];
            left.Size = (byte)_e.ScaleHitPoints(0x80);
            left.Hit = 0;
            return Fight(slot, r);
        }

        private After Fight(int slot, ObjectRecord r)
        {
            // After 0x2000 fight steps the boss dies without the 8192 points given for a kill.
            if (++Steps >= 0x2000)
            {
                return Death(slot, r);
            }

            var left = _e.PoolB.Slots[LeftGun];
            var right = _e.PoolB.Slots[RightGun];
            // A launched gun is sent on one step in 16, only while both guns are destroyed,
            // meaning their kind is no longer 1.
            if (left.Kind != 1 && right.Kind != 1 && (_e.Clock & 0xF) == 0)
            {
                Shoot(r);
            }
            Scroll.Bg1.RebuildTable();
            Sway(r);
            BobCounter++;
            // The signed sine value is halved, so Vy swings both ways.
            r.Vy = (ushort)((short)_e.Tables.SineE529[(BobCounter >> 1) & 0xFF] >> 1);
            AnimateTiles();
            PlacePod(r);

            // Damage is checked only on even clock steps while a hit is pending. A hit that does
            // not kill plays a sound and starts the flash.
            if ((_e.Clock & 1) == 0 && r.Hit != 0)
            {
                if (EnemySystem.TakeDamage(r))
                {
                    _e.AddScore(8192);
                    return Death(slot, r);
                }
                _e.Sounds.Add(8);
                Flash = 128;
            }

            Gun(r, left, -0xC00);
            Gun(r, right, 0xC00);
            Volley(r);
            // Laser sweeps and bars run only while the parent's Y is below 0xC000.
            if (r.Y >= 0xC000)
            {
                return After.Keep;
            }
            SideShots(r);
            return After.Keep;
        }

        // A word of the tile table, by its original address.
        private int Tile(int address)
            => _e.Data.Table("tiles92")[(address - 0xFA24) / 2];

        // Writes tiles down a column of the picture map.
        private void Column(int word, int table, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Adding 32 moves one map row down, so the tiles stack in a column.
                _e.PictureWrites.Add((word + 32 * i,
                    (ushort)Tile(table + 2 * i)));
            }
        }

        private void Row(int word, int table, int count)
        {
            for (int i = 0; i < count; i++)
            {
                _e.PictureWrites.Add((word + i,
                    (ushort)Tile(table + 2 * i)));
            }
        }

        private void AnimateTiles()
        {
            // Tile animation stops after 0x1C00 fight steps.
            if (Steps >= 0x1C00)
            {
                return;
            }
            // Clock bit 2 switches every four steps between two tile sets 0x20 bytes apart.
            int step = (_e.Clock & 4) << 3;
            Column(0x0596, 0xFA24 + step, 2);
            Column(0x0597, 0xFA28 + step, 5);
            Column(0x0598, 0xFA32 + step, 5);
        }

        private void GunGone(bool left)
        {
            if (left ? _leftGone : _rightGone)
            {
                return;
            }
            if (left)
            {
                _leftGone = true;
            }
            else
            {
                _rightGone = true;
            }
            // This writes four adjacent columns of ten tiles each, and each column reads 0x14
            // bytes (ten words) further into the table.
            for (int i = 0; i < 4; i++)
            {
                Column((left ? 0x05D3 : 0x05D9) + i,
                    (left ? 0xFA9C : 0xFAEC) + 0x14 * i, 10);
            }
        }

        private void SideTiles(int table, int word, int step)
        {
            // This writes a 2-word row, then two 3-word rows one map row apart, starting at word +
            // step.
            Row(word, table, 2);
            Row(word + step, table + 4, 3);
            Row(word + step + 0x20, table + 0x0A, 3);
        }

        // The parent eases sideways toward the ship's column.
        private void Sway(ObjectRecord r)
        {
            // d is the parent's X minus the ship's X in 16 bits, so bit 15 set means the parent
            // has the smaller X.
            int d = (ushort)(r.X - _e.Ship.X);
            if (d == 0)
            {
                return;
            }
            if ((d & 0x8000) == 0)
            {
                // Vx changes by 2 per step toward the ship, and the sign tests keep it between
                // about -0xC2 and +0xC0.
                if ((r.Vx - 0xFF40 & 0x8000) == 0)
                {
                    r.Vx -= 2;
                }
            }
            else if ((r.Vx - 0xC0 & 0x8000) != 0)
            {
                r.Vx += 2;
            }
        }

        private void Shoot(ObjectRecord r)
        {
            // The launched gun takes any free pool B slot. B = 0x1000 is the height that
            // StepShooter raises.
            int s = _e.PoolB.Allocate();
            if (s < 0)
            {
                return;
            }
            var b = _e.PoolB.Slots[s];
            b.Kind = Shooter;
            b.Mode = MoveMode.Shot | MoveMode.OffLeft
                | MoveMode.OffRight | MoveMode.OffTop | MoveMode.OffBottom;
            b.Size = (byte)_e.ScaleHitPoints(2);
            b.Hit = 0;
            b.Y = (ushort)(r.Y - 0x2800);
            b.X = r.X;
            b.Vx = 0;
            b.Vy = 0;
            b.A = 0;
            b.B = 0x1000;
        }

        // A gun follows the parent; when destroyed it bursts into ten debris.
        private void Gun(ObjectRecord parent, ObjectRecord gun, int dx)
        {
            ushort gx = (ushort)(parent.X + dx);
            // A gun whose kind is no longer 1 has been destroyed. Its tiles are rewritten once,
            // and it keeps shedding debris every fourth step.
            if (gun.Kind != 1)
            {
                if (_e.Tables is not null && gun.Kind == 0)
                {
                    GunGone(dx < 0);
                }
                if ((_e.Clock & 3) == 0)
                {
                    Debris(gx, (ushort)(parent.Y + 0x0800));
                }
                return;
            }
            gun.X = gx;
            gun.Y = (ushort)(parent.Y + 0x1000);
            // Damage is checked as for the parent: only on even clock steps, and only with a hit
            // pending.
            if ((_e.Clock & 1) != 0 || gun.Hit == 0)
            {
                return;
            }
            if (!EnemySystem.TakeDamage(gun))
            {
                _e.Sounds.Add(3);
                return;
            }
            _e.Sounds.Add(0x39);
            _e.AddScore(768);
            gun.Kind = 0;
            gun.Mode = MoveMode.None;
            // Debris is placed 0x400 apart, from Y + 0x2800 up to Y + 0x400.
            for (int i = 10; i > 0; i--)
            {
                Debris(gx, (ushort)(parent.Y + (i << 10)));
            }
        }

        private void Debris(ushort x, ushort y)
        {
            int s = _e.PoolB.Allocate();
            if (s < 0)
            {
                return;
            }
            var r = _e.PoolB.Slots[s];
            r.X = x;
            r.Y = y;
            // Half the debris becomes a burst explosion with three random offsets, and half
            // becomes a spark. For sparks, Vx is the lifetime that StepSpark counts down.
            if ((_e.Rng.Next() & 1) == 0)
            {
                r.Kind = _e.Explosion(EnemySystem.BurstExplosion);
                r.Mode = 0;
                r.Vx = 20;
                r.B = _e.BurstOffset();
                r.C = _e.BurstOffset();
                r.D = _e.BurstOffset();
            }
            else
            {
                // A spark that lasts 24 steps.
                r.Kind = Spark;
                r.Mode = 0;
                r.Vx = 24;
            }
        }

        // A shot from each side when the ship is within its arc.
        private void Volley(ObjectRecord r)
        {
            // A volley comes once every 64 clock steps.
            if ((_e.Clock & 0x3F) != 0)
            {
                return;
            }
            // The parent's position is moved to each side point in turn so AngleToShip measures
            // from there, and it is restored at the end.
            ushort sx = r.X;
            ushort sy = r.Y;
            r.Y = (ushort)(sy - 0x1000);
            r.X = (ushort)(sx - 0x1A00);
            int a = _e.AngleToShip(r);
            // The left point fires only at angles with bit 7 set, taking 0xA0 or 0xC0 by which
            // side of 0xA0 the angle falls. The right point mirrors this around 0x60.
            if ((a & 0x80) != 0)
            {
                if ((a & 0xFF) < 0xA0)
                {
                    FixedShot(r, 0xA0, 0);
                    SideTiles(0xFA5C, 0x0531, 0x1F);
                }
                else
                {
                    FixedShot(r, 0xC0, 1);
                    SideTiles(0xFA6C, 0x0531, 0x1F);
                }
            }
            r.X = (ushort)(sx + 0x1A00);
            a = _e.AngleToShip(r);
            if ((a & 0x80) == 0)
            {
                if ((a & 0xFF) < 0x60)
                {
                    FixedShot(r, 0x40, 0);
                    SideTiles(0xFA8C, 0x053D, 0x20);
                }
                else
                {
                    FixedShot(r, 0x60, 1);
                    SideTiles(0xFA7C, 0x053D, 0x20);
                }
            }
            r.X = sx;
            r.Y = sy;
        }

        private void FixedShot(ObjectRecord at, int angle, int carry)
        {
            // No shot when the ship is too close.
            bool nearX = (ushort)(at.X - _e.Ship.X - (1 - carry) + 0x0800) < 0x1000;
            // The unsigned wraparound tests make a window 0x1000 wide in X and 0x2000 in Y around
            // the ship, and carry shifts the X window by one.
            bool nearY = (ushort)(at.Y - _e.Ship.Y - 1 + 0x1000) < 0x2000;
            if (nearX && nearY)
            {
                return;
            }
            int s = _e.PoolA.Allocate();
            if (s < 0)
            {
                return;
            }
            var b = _e.PoolA.Slots[s];
            b.Kind = 2;
            b.Mode = MoveMode.Hostile;
            b.X = at.X;
            b.Y = at.Y;
            // The angle is fixed by the caller, so this shot is not aimed at the ship.
            var (vx, vy) = _e.Tables.VelocityE129(angle);
            b.Vx = vx;
            b.Vy = vy;
        }

        private void SideShots(ObjectRecord r)
        {
            HorizontalScroll h = _e.HScroll;
            // Quarter 0 means no sweep is running. A new sweep starts on 1 in 64 steps, and only
            // from a side whose gun still exists.
            if (h.Quarter == 0)
            {
                if ((_e.Rng.Next() & 0x3F) != 0)
                {
                    return;
                }
                if ((_e.Rng.Next() & 0x80) != 0)
                {
                    if (_e.PoolB.Slots[LeftGun].Kind != 1)
                    {
                        return;
                    }
                    // 0xF400 is -0xC00, the left gun's offset, and 0xC00 is the right gun's.
                    h.Quarter = 0xF400;
                }
                else
                {
                    if (_e.PoolB.Slots[RightGun].Kind != 1)
                    {
                        return;
                    }
                    h.Quarter = 0xC00;
                }
                _sweep = 0x20;
            }
            // A sweep lasts 0x20 steps. On the last one, Quarter is cleared and the bar drops at
            // the sweep's X.
            if (--_sweep == 0)
            {
                ushort bx = (ushort)(r.X + h.Quarter);
                h.Quarter = 0;
                _e.Sounds.Add(0x1C);
                DropBar(r, bx);
                return;
            }
            ushort x = (ushort)(r.X + h.Quarter);
            // No laser is drawn while the sweep's X has bit 15 set.
            if ((x & 0x8000) != 0)
            {
                return;
            }
            // The laser length is random, from 0x60 to 0x9F.
            int len = (_e.Rng.Next() & 0x3F) + 0x60;
            _e.Effects?.Laser(x, (ushort)(r.Y + 0x1C00), len);
        }

        private void DropBar(ObjectRecord r, ushort x)
        {
            int s = _e.PoolA.Allocate();
            if (s < 0)
            {
                return;
            }
            var b = _e.PoolA.Slots[s];
            b.Kind = Bar;
            b.Mode = MoveMode.Shot | MoveMode.Hostile;
            b.Size = 3;
            b.Hit = 0;
            b.X = x;
            b.Y = (ushort)(r.Y + 0x2800);
            b.Vx = 0;
            // The bar falls 0x400 per step, and A counts its links for StepBar.
            b.Vy = 0x400;
            b.A = 0;
        }

        private After Death(int slot, ObjectRecord r)
        {
            // The parent keeps its slot and loses only its mode, while the pod and guns are
            // cleared outright.
            r.Mode = MoveMode.None;
            _e.PoolB.Slots[Pod].Kind = 0;
            _e.PoolB.Slots[Pod].Mode = MoveMode.None;
            _e.PoolB.Slots[LeftGun].Kind = 0;
            _e.PoolB.Slots[LeftGun].Mode = MoveMode.None;
            _e.PoolB.Slots[RightGun].Kind = 0;
            _e.PoolB.Slots[RightGun].Mode = MoveMode.None;
            // The background layers ramp back up.
            Scroll.Bg1.RampTarget = 0x100;
            Scroll.Bg1.RampStep = 4;
            Scroll.Bg2.RampTarget = 0x80;
            Scroll.Bg2.RampStep = 2;
            // A = 2 sends every later step to Dying.
            r.A = 2;
            _e.Sounds.Add(0x45);
            int s = _e.PoolB.Allocate();
            if (s >= 0)
            {
                var e = _e.PoolB.Slots[s];
                e.Kind = EnemySystem.LargeExplosion;
                e.Mode = 0;
                e.X = r.X;
                e.Y = r.Y;
                e.Vx = 24;
            }
            return Dying(slot, r);
        }

        private After Dying(int slot, ObjectRecord r)
        {
            r.B++;
            // On the 64th dying step the boss frees its slot and clears SectionMode.
            if (r.B == 64)
            {
                _e.SectionMode = 0;
                return After.Free;
            }
            // Tiles and pieces are produced only while B is 1 to 12.
            if (r.B >= 13)
            {
                return After.Keep;
            }

            // Two tile runs are cleared each step.
            _e.TileWrites.Add((1392 + 32 * r.B, 32, (ushort)0));
            // With B = 1 the two 32-word runs start at 1424 and 1392, and each later step moves
            // them one map row further apart.
            _e.TileWrites.Add((1424 - 32 * r.B, 32, (ushort)0));

            // Pieces appear at four points 0xC00 either side of the parent and B times 0x400 above
            // and below, so they spread outward.
            ushort dy = (ushort)(r.B << 10);
            PieceAt((ushort)(r.X - 0xC00), (ushort)(r.Y + dy));
            PieceAt((ushort)(r.X + 0xC00), (ushort)(r.Y + dy));
            PieceAt((ushort)(r.X - 0xC00), (ushort)(r.Y - dy));
            PieceAt((ushort)(r.X + 0xC00), (ushort)(r.Y - dy));
            return After.Keep;
        }

        private void PieceAt(ushort x, ushort y)
        {
            int s = _e.PoolB.Allocate();
            if (s < 0)
            {
                return;
            }
            var r = _e.PoolB.Slots[s];
            r.Kind = Piece;
            r.Mode = MoveMode.None;
            r.X = x;
            r.Y = y;
            // Vx is the piece's lifetime, so it lasts five steps.
            r.Vx = 5;
            r.B = RandomOffset();
            r.C = RandomOffset();
            r.D = RandomOffset();
        }

        /// <summary>
        /// Bits 0xE0F8 are always set, so the high byte is -32 to -1 and the low byte is -8 to -1.
        /// </summary>
        private ushort RandomOffset()
            => (ushort)((_e.Rng.Next() & 0x1F07) | 0xE0F8);

        // The launched gun: it rises, swings, then drops back.
        private After StepShooter(int slot, ObjectRecord r)
        {
            var parent = _e.PoolB.Slots[Parent];
            // The launched gun dies as soon as slot 0 no longer holds the boss.
            if (parent.Kind != Type)
            {
                return _e.Die(slot, r);
            }
            if (EnemySystem.TakeDamage(r))
            {
                return _e.Die(slot, r);
            }
            switch (r.A)
            {
                case 0: // rise
                    // It rises 0x100 per step from 0x1000 and starts the swing once B reaches
                    // 0x2000, after 16 steps.
                    if (r.B >= 0x2000)
                    {
                        r.A++;
                        r.B = 0x10;
                    }
                    else
                    {
                        r.B += 0x100;
                        r.X = (ushort)(parent.X + 0xC00);
                        r.Y = (ushort)(parent.Y - 0x1800 - r.B);
                    }
                    break;
                case 1: // the swing
                {
                    // B runs from 0x10 to 0xF0 in steps of 2, which is 112 steps, and its low byte
                    // is the swing angle.
                    r.B += 2;
                    if (r.B == 0xF0)
                    {
                        r.A++;
                        r.B = 0x2000;
                        break;
                    }
                    int a = r.B & 0xFF;
                    int base25 = _e.Tables.SineE129[a] << 1;
                    // The index is the angle plus 0xC0, which gives the second axis; for example,
                    // a = 0x10 reads entry 0xD0.
                    int tilt = _e.Tables.SineE129[((a ^ 0x80) + 0x40) & 0xFF] << 2;
                    int dx = base25 * 17;
                    int dy = tilt * 10;
                    // X swings by the sine times 34 and Y by the second sine times 40, around a
                    // point 0x1800 above the parent.
                    r.X = (ushort)(dx + parent.X);
                    r.Y = (ushort)(dy + parent.Y - 0x1800);
                    break;
                }
                default: // send it home
                    // It sinks 0x100 per step and frees at 0x1000 after 16 steps, on the side
                    // opposite its rise.
                    r.B -= 0x100;
                    if (r.B == 0x1000)
                    {
                        return After.Free;
                    }
                    r.X = (ushort)(parent.X - 0xC00);
                    r.Y = (ushort)(parent.Y - 0x1800 - r.B);
                    break;
            }
            _e.Sprites?.DrawShip(0xB56B, r.X, r.Y);
            return After.Keep;
        }

        // A piece of debris: three sprites at the offsets held in B, C and D.
        private After StepPiece(int slot, ObjectRecord r)
        {
            _e.MoveWithScenery(r);
            if (r.Y >= 0xF000 || --r.Vx == 0)
            {
                return After.Free;
            }

            // The sprite window is 0x8C35 less 4 × Vx, so it shifts as the piece ages. For
            // example, Vx = 4 gives window 0x8C25 with carry 1 into the first X.
            int ds = (ushort)(-(r.Vx << 2)) + 0x8C35;
            int win = ds & 0xFFFF;
            int carry = ds >> 16;
            ushort[] segments = { r.B, r.C, r.D };
            for (int i = 0; i < 3; i++)
            {
                // The offset's low byte moves X by whole high-byte units and its high byte moves
                // Y. A carry out of X's 16 bits is added to that sprite's Y.
                int x = ((segments[i] & 0xFF) << 8) + r.X + carry;
                carry = x >> 16;
                int y = (segments[i] & 0xFF00) + r.Y + carry;
                _e.Sprites?.DrawAt(win, (ushort)x, (ushort)y);
                win += 0x04;
                carry = 0;
            }
            return After.Keep;
        }

        // A spark.
        private After StepSpark(int slot, ObjectRecord r)
        {
            _e.MoveWithScenery(r);
            if (r.Y >= 0xF000 || --r.Vx == 0)
            {
                return After.Free;
            }
            // The spark cycles through four images 4 apart as Vx counts down.
            _e.Sprites?.DrawShip(0x8CC9 + ((r.Vx & 3) << 2), r.X, r.Y);
            return After.Keep;
        }

        // The bar grows by one link a step, up to eight.
        private After StepBar(int slot, ObjectRecord r)
        {
            _e.MoveWithVelocity(r, 0);
            if (r.Y >= 0xF000)
            {
                return After.Free;
            }
            // While the bar grows, it also shifts by the parent's Vx each step.
            if (r.A != 8)
            {
                r.A++;
                r.X = (ushort)(r.X + _e.PoolB.Slots[Parent].Vx);
            }
            ushort y = r.Y;
            int addr = 0xB5D3;
            // Links are drawn 0x600 apart upward from the bar's Y, the first with its own sprite,
            // then a cap. Y is restored afterwards.
            for (int i = r.A; i > 0; i--)
            {
                _e.Sprites?.DrawLargeAll(addr, r.X, r.Y);
                r.Y = (ushort)(r.Y - 0x600);
                addr = 0xB5CF;
            }
            _e.Sprites?.DrawLargeAll(0xB5CB, r.X, r.Y);
            r.Y = y;
            return After.Keep;
        }
    }
}
