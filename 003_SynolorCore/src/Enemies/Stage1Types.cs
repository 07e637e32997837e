/*
 * Wires up the first stage's enemy and bullet behaviours: the constructor registers a step handler
 * for each bullet code and an init and step pair for each enemy code with the shared EnemySystem,
 * and reads every lookup table it needs once by name. An init handler runs when a ScriptRecord
 * names its code; it fills a record in PoolB, or PoolA for bullets, and packs the type's state
 * into the generic fields A to E and the velocities. Each frame the enemy system calls the step
 * handler for every live record, and the returned After value decides whether the slot is kept or
 * freed, or Die and BecomeShockwave take over. Handlers read the shared clock, random source,
 * scroll offsets, ship position and difficulty, and some write shared state such as SectionMode,
 * Shade, PhaseCounter, tile writes and palette copies. Several types spawn records of other codes,
 * so a step can hand work on to another handler registered here.
 */
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies;

/// <summary>Enemy and bullet behaviours of the first stage, registered with the enemy system by type code.</summary>
public sealed class Stage1Types
{
    /// <summary>
    /// Every handler goes through this object for pools, motion, sine and velocity tables, clock,
    /// sounds and drawing.
    /// </summary>
    readonly EnemySystem _e;
    /// <summary>
    /// Data tables fetched once in the constructor, each named after the code that reads it;
    /// handlers index them without bounds checks, so each table must hold as many entries as its
    /// handler indexes.
    /// </summary>
    readonly IReadOnlyList<int> _pods65, _fort2CChunks, _fort2CShots,
        _frames88, _ring4C, _delay4C, _drop4F, _chain87, _timer8D, _shot8D,
        _tiles8CFrames, _tiles8C, _fire8C, _shot8C, _angles8C, _timer2B, _debris8E, _sweep84, _ring60;

    /// <summary>
    /// Codes 0x65 and 0x8E get a step handler but no init handler, because their records are made
    /// by Pod65 and Destroy8C rather than by the script.
    /// </summary>
    public Stage1Types(EnemySystem enemies)
    {
        _e = enemies;
        _frames88 = enemies.Data.Table("frames88");

        _e.RegisterBullet(2, StepAimedBullet);
        _e.RegisterBullet(58, StepDebris);
        _e.RegisterBullet(16, StepBomb);
        _e.RegisterBullet(40, StepGroundBullet);
        _e.RegisterBullet(27, StepLobbed);

        _e.RegisterInit(0x88, Init88); _e.RegisterEnemy(0x88, Step88);
        _e.RegisterInit(0xA0, InitA0); _e.RegisterEnemy(0xA0, StepA0);
        _e.RegisterInit(0xA1, InitA1); _e.RegisterEnemy(0xA1, StepA1);
        _e.RegisterInit(0x76, Init76); _e.RegisterEnemy(0x76, Step76);
        _e.RegisterInit(0x4C, Init4C); _e.RegisterEnemy(0x4C, Step4C);
        _e.RegisterInit(0x87, Init87); _e.RegisterEnemy(0x87, Step87);
        _chain87 = enemies.Data.Table("chain87");
        _e.RegisterInit(0x2C, Init2C); _e.RegisterEnemy(0x2C, Step2C);
        _e.RegisterInit(0x64, Init64); _e.RegisterEnemy(0x64, Step64); _e.RegisterEnemy(0x65, Step65);
        _fort2CChunks = enemies.Data.Table("fort2CChunks");
        _fort2CShots = enemies.Data.Table("fort2CShots");
        _pods65 = enemies.Data.Table("pods65");
        // _ring4C is ring4CFirst followed by ring4COrder; Init4C makes one ship per merged entry,
        // so with 2 first entries and 6 order entries there are 8 ships and ship 3 reads
        // order4C[1].
        var first4C = enemies.Data.Table("ring4CFirst");
        var order4C = enemies.Data.Table("ring4COrder");
        int n = 0;
        var merged = new int[first4C.Count + order4C.Count];
        foreach (int v in first4C) { merged[n++] = v; }
        foreach (int v in order4C) { merged[n++] = v; }
        _ring4C = merged;
        _delay4C = enemies.Data.Table("ring4CDelay");
        _e.RegisterInit(0xA2, InitA2); _e.RegisterEnemy(0xA2, StepA2);
        _e.RegisterInit(0x84, Init84); _e.RegisterEnemy(0x84, Step84);
        _sweep84 = enemies.Data.Table("sweep84");
        _e.RegisterInit(0x60, Init60); _e.RegisterEnemy(0x60, Step60);
        _ring60 = enemies.Data.Table("ring60Step");
        _e.RegisterInit(0x8D, Init8D); _e.RegisterEnemy(0x8D, Step8D);
        _timer8D = enemies.Data.Table("timer8D");
        _shot8D = enemies.Data.Table("shot8D");
        _e.RegisterInit(0x77, Init77); _e.RegisterEnemy(0x77, Step77);
        _e.RegisterInit(0x4F, Init4F); _e.RegisterEnemy(0x4F, Step4F);
        _drop4F = enemies.Data.Table("drop4F");
        _e.RegisterBullet(38, Step26);
        _e.RegisterInit(0x8C, Init8C); _e.RegisterEnemy(0x8C, Step8C);
        _e.RegisterEnemy(0x8E, Step8E);
        _e.RegisterBullet(43, Step2B);
        _tiles8CFrames = enemies.Data.Table("tiles8CFrames");
        _tiles8C = enemies.Data.Table("tiles8C");
        _fire8C = enemies.Data.Table("fire8C");
        _shot8C = enemies.Data.Table("shot8C");
        _angles8C = enemies.Data.Table("angles8C");
        _timer2B = enemies.Data.Table("timer2B");
        _debris8E = enemies.Data.Table("debris8E");

        // Both bosses are built on the same enemy system as the types here.
        MidBoss = new MidBoss(enemies);
        FinalBoss = new FinalBoss(enemies);
    }

    public MidBoss MidBoss { get; }
    public FinalBoss FinalBoss { get; }
    /// <summary>
    /// May be null; every draw goes through ?., so stepping, motion and spawning still happen when
    /// nothing is drawn.
    /// </summary>
    SpriteList? Sprites => _e.Sprites;

    // -- Code 2, the aimed bullet.

    After StepAimedBullet(int slot, ObjectRecord r)
    {
        // Outside stage index 4 the bullet is freed as soon as it is over ground; on stage index 4
        // that test is skipped and the move is stretched by 1.
        int stretch = 0;
        if (_e.StageIndex != 4)
        {
            if (_e.OverGround(r)) { return After.Free; }
        }
        else { stretch = 1; }
        _e.MoveWithVelocity(r, stretch);
        // Positions are unsigned, so leaving past zero wraps to a large value and the same limits
        // free bullets leaving on the left or top.
        if (r.Y >= 0xD000 || r.X >= 0x9000) { return After.Free; }
        r.A++;
        // A&4 toggles between two frames every four steps.
        Sprites?.DrawBullet(0xDFD5 + (r.A & 4), r.X, r.Y, 0);
        return After.Keep;
    }

    // -- Code 58, falling debris.

    After StepDebris(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000 || r.X >= 0x9000) { return After.Free; }
        // Debris lives for a fixed count: B is raised before the test and the record is freed on
        // the step it reaches 20.
        if (++r.B == 20) { return After.Free; }
        // C cycles 0 to 5 and ((C << 1) & 12) maps it to frame offsets 0,0,4,4,8,8.
        r.C = (ushort)(r.C + 1 >= 6 ? 0 : r.C + 1);
        Sprites?.DrawSmall(0xDF3D + (((r.C << 1) & 12)), r.X, r.Y, true);
        return After.Keep;
    }

    // -- Code 16, the drifting bomb.

    After StepBomb(int slot, ObjectRecord r)
    {
        // The bomb adds the horizontal scroll shift itself but not the vertical one.
        r.X = (ushort)(r.X + r.Vx + _e.Offsets.ShiftX);
        r.Y = (ushort)(r.Y + r.Vy);
        if (r.Y >= 0xF000 || r.X >= 0x9000) { return After.Free; }
        int frame = r.E;
        // A nonzero B masks an ever rising C: with B = 4 the frame alternates between E and E+4
        // every four steps; B = 0 keeps frame E.
        if (r.B != 0) { frame = ((++r.C) & r.B) + r.E; }
        Sprites?.DrawLargeAll(frame, r.X, r.Y);
        return After.Keep;
    }

    // -- Code 40, the ground shot.

    After StepGroundBullet(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000 || r.X >= 0x9000) { return After.Free; }
        // Ground is sampled only on every fourth step, and only bit 0 of GroundAt counts as a hit.
        if ((++r.A & 3) == 0 && (_e.GroundAt(r) & 1) != 0)
        {
            _e.SmallBlastAt(r);
            return After.Free;
        }
        // The frame comes from E, set by FireGroundBullet from the firing angle.
        Sprites?.DrawShip(r.E, r.X, r.Y);
        return After.Keep;
    }

    // -- Code 27, the lobbed shot; it bursts when its timer runs out.

    After StepLobbed(int slot, ObjectRecord r)
    {
        // Vy grows by 2 each step; the sum is kept as int so the carry out of 16 bits becomes the
        // stretch, e.g. Vy 0xFFFF gives v 0x10001, Vy 1 and stretch 1.
        int v = r.Vy + 2;
        r.Vy = (ushort)v;
        _e.MoveWithVelocity(r, v >> 16);
        // A is the fuse; Wreck2C gives the four shots fuses of 64, 48, 32 and 16 steps.
        if ((--r.A) == 0) { _e.SmallBlastAt(r); return After.Free; }
        Sprites?.DrawLarge(0x9313 + (r.A & 12), r.X, r.Y);
        return After.Keep;
    }

    // -- Code 38, the shot that weaves down.

    After Step26(int slot, ObjectRecord r)
    {
        r.A++;
        // A is the sine phase; half the sine becomes Vx and its low bit the stretch, so the shot
        // weaves sideways as it moves.
        int sine = _e.Tables.SineE129[r.A & 255];
        r.Vx = (ushort)((short)sine >> 1);
        _e.MoveWithVelocity(r, sine & 1);
        if (r.Y >= 0xF000) { return After.Free; }
        // Unlike code 40, ground is checked every eighth step and any nonzero GroundAt value
        // bursts the shot.
        if ((r.A & 7) == 0 && _e.GroundAt(r) != 0) { _e.SmallBlastAt(r); return After.Free; }
        // (Clock << 2) & 12 steps through four frames, one per clock step.
        Sprites?.DrawShip(0x9257 + ((_e.Clock << 2) & 12), r.X, r.Y);
        return After.Keep;
    }

    // -- Code 136, the ship with a downward wave.

    void Init88(ScriptRecord record)
    {
        // CreateOfKind returns a negative slot when no record is free, and then nothing is set up.
        int slot = _e.CreateOfKind(13, record);
        if (slot < 0) { return; }
        var r = _e.PoolB.Slots[slot];
        // Vx points toward X 0x4000: X 0x2000 gives 0x2000 >> 7 = 0x40, X 0x6000 gives -0x40
        // (0xFFC0).
        r.Vx = (ushort)((short)(0x4000 - r.X) >> 7);
        r.Vy = 0x2E0;
    }

    After Step88(int slot, ObjectRecord r)
    {
        if (EnemySystem.TakeDamage(r)) { return _e.Die(slot, r); }

        // Adding 0xFFF8 subtracts 8 with a carry: from Vy 0x2E0 the sum is 0x102D8, so Vy becomes
        // 0x2D8 and the stretch is 1; once Vy is below 8 the carry is lost and the stretch is 0.
        int accu = r.Vy + 0xFFF8;
        int stretch = accu >> 16;
        r.Vy = (ushort)accu;
        // Once Vy has turned negative, every step asks MaybeFire and uses its result as the
        // stretch.
        if ((short)r.Vy < 0) { stretch = _e.MaybeFire(r); }

        _e.MoveWithVelocity(r, stretch);
        if (r.Y >= 0xF000) { return After.Free; }

        // The base frame depends on whether Vx and Vy have opposite sign bits.
        int frame = ((r.Vx ^ r.Vy) & 0x8000) != 0 ? 0x91E3 : 0x91FB;
        // Below 0xA000 the frame offset comes from frames88 by Y >> 13, which is 0 to 4, so the
        // table needs five entries; lower down it alternates with the clock.
        frame += r.Y is >= 0xA000 ? (_e.Clock & 4) + 16 : _frames88[r.Y >> 13];
        Sprites?.DrawShip(frame, r.X, r.Y);
        return After.Keep;
    }

    // -- Code 160, a wave of ships that swing from side to side.

    void InitA0(ScriptRecord record)
    {
        // Sixteen attempts; a failed allocation ends the whole wave, not just that ship.
        for (int n = 16; n > 0; n--)
        {
            int slot = _e.CreateOfKind(0, record);
            if (slot < 0) { return; }
            var r = _e.PoolB.Slots[slot];

            // The angle repeats every eight n: 0x4000, 0x6000, 0x8000, 0xA000, 0xC000, 0xE000,
            // then wraps to 0x0000 and 0x2000, so 12 of the 16 ships are kept.
            int angle = (ushort)(((16 - n & 7) << 13) + 0x4000);
            // Ships at 0xC000 and 0xE000 are allocated and freed again at once.
            if (angle >= 0xC000) { r.Free(); continue; }

            r.Y = (ushort)angle;
            // X is the angle scaled down, e.g. 0x6000 gives X 0x18.
            r.X = (ushort)(angle >> 10);
            r.C = 0x926B;
            // B packs a swing count in the high byte (0xFF) with a starting sine index in the low
            // byte (0x40 here, 0xC0 for the mirrored side); StepA0 reads both.
            r.B = 0xFF40;
            // When bit 3 of n is set, the ship starts on the mirrored side, reflected about X
            // 0x8000 with its own frame and sine start.
            if ((n & 8) != 0)
            {
                r.C = 0x9283;
                r.B = 0xFFC0;
                r.X = (ushort)(0x8000 - r.X);
            }
            // Vy is half the negated vertical scroll shift, kept signed by the short cast.
            r.Vy = (ushort)((short)(ushort)(-_e.Offsets.ShiftY) >> 1);
            // A is the lifetime count; it stays 0 until the ship first comes within the horizontal
            // limit.
            r.A = 0;
        }
    }

    After StepA0(int slot, ObjectRecord r)
    {
        // On odd clock steps the ship only moves, stretched by 1; on even steps, while the high
        // byte of B is nonzero, it advances the sine index, spends one count and takes half the
        // sine as Vx, so a count of 0xFF gives 255 swing steps before Vx stays fixed.
        bool stretch;
        if ((_e.Clock & 1) != 0) { stretch = true; }
        else if ((r.B >> 8) == 0) { stretch = false; }
        else
        {
            int angle = (r.B + 1) & 255;
            r.B = (ushort)((((r.B >> 8) - 1) & 255) << 8 | angle);
            int sine = _e.Tables.SineE129[angle];
            r.Vx = (ushort)(sine >> 1);
            stretch = (sine & 1) != 0;
        }
        _e.MoveWithVelocity(r, stretch ? 1 : 0);

        // Before counting starts, a ship far out to either side is not counted, so its 768-step
        // lifetime starts only once it comes in; after that it is counted on every step.
        bool counted = true;
        if (r.A == 0)
        {
            if (r.Y >= 0xF000) { return After.Free; }
            if ((ushort)(r.X + 0x800) >= 0xA000) { counted = false; }   // some way out from side to side
        }
        if (counted)
        {
            r.A++;
            if (r.A >= 768 || r.Y >= 0xF000 || r.X >= 0x9000) { return After.Free; }
        }

        // Damage is checked after the move and the lifetime tests, so a ship that leaves is freed
        // rather than killed.
        if (EnemySystem.TakeDamage(r)) { return _e.Die(slot, r); }
        Sprites?.DrawLargeAll(r.C, r.X, r.Y);
        return After.Keep;
    }

    // -- Code 161, a falling ship that fires when level with the player.

    void InitA1(ScriptRecord record)
    {
        int slot = _e.CreateOfKind(10, record);
        if (slot < 0) { return; }
        var r = _e.PoolB.Slots[slot];
        r.B = 0x80;
        r.A = 1;
        r.C = 0x20;
        // Bit 8 of the argument picks a leftward start (0xFF40), otherwise rightward (0xC0).
        r.Vx = (record.Argument >> 8 & 1) != 0 ? (ushort)0xFF40 : (ushort)0xC0;
        r.Vy = 0;
    }

    After StepA1(int slot, ObjectRecord r)
    {
        if (EnemySystem.TakeDamage(r)) { return _e.Die(slot, r); }
        int stretch = 1;
        // While bit 15 of X is clear the ship accelerates downward by 1 a step with the carry as
        // stretch, and on every sixteenth step fires if within 0x1000 of the ship horizontally;
        // otherwise it moves with a fixed stretch of 1.
        if ((r.X & 0x8000) == 0)
        {
            // The difference is taken as a signed 16-bit value so wrapped positions still give a
            // true distance.
            if ((++r.A & 15) == 0 && Math.Abs((int)unchecked((short)(_e.Ship.X - r.X))) < 0x1000)
            {
                _e.MaybeFire(r);
            }
            int accu = r.Vy + 1;
            stretch = accu >> 16;
            r.Vy = (ushort)accu;
        }
        _e.MoveWithVelocity(r, stretch);
        if (r.Y >= 0xF000) { return After.Free; }
        Sprites?.DrawShip(0x9427 + (_e.Clock & 4), r.X, r.Y);
        return After.Keep;
    }

    // -- Code 118, the little winged ship that breaks off toward the player.

    void Init76(ScriptRecord record)
    {
        // This type allocates directly and sets Kind, Mode and Size itself instead of using
        // CreateOfKind.
        int slot = _e.PoolB.Allocate();
        if (slot < 0) { return; }
        var r = _e.PoolB.Slots[slot];
        r.Kind = (ushort)record.Type;
        r.Mode = 0xC06;
        r.Size = (byte)_e.ScaleHitPoints(2);
        r.Y = 0xE000;
        // Any nonzero low 16 bits of the argument start the ship 0x3000 to the right of the player
        // moving left; zero starts it 0x3000 to the left moving right.
        bool right = (record.Argument & 0xFFFF) != 0;
        r.X = (ushort)(right ? _e.Ship.X + 0x3000 : _e.Ship.X - 0x3000);
        r.Vx = right ? (ushort)0xFF80 : (ushort)0x80;
        // Vy 0xFC00 is negative; StepA1 adds 16 a step, so it reaches zero after 64 steps.
        r.Vy = 0xFC00;
    }

    After Step76(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000) { return After.Free; }
        // Hit is read before TakeDamage, and the sound is played only for a hit that did not
        // destroy the ship.
        bool wasHit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r)) { return _e.Die(slot, r); }
        if (wasHit) { _e.Sounds.Add(3); }

        int frame = 0x91CB;
        // While Vy is negative it climbs by 16 a step; within its last 16 steps (Vy at or above
        // 0xFF00) another frame is shown. On the step Vy reaches exactly zero, the ship aims at a
        // point 32 pixels above the player: the angle minus 64 is folded with Math.Abs, so angles
        // 32 and 96 both give heading 96.
        if ((r.Vy & 0x8000) != 0)
        {
            r.Vy += 16;
            if (r.Vy == 0)
            {
                int bearing = (sbyte)(byte)(_e.Angle(r.X >> 8, r.Y >> 8, _e.Ship.X >> 8, ((_e.Ship.Y >> 8) - 32) & 255) - 64);
                (r.Vx, r.Vy) = _e.Tables.VelocityE129((Math.Abs(bearing) + 64) & 255);
            }
            else { frame = r.Vy >= 0xFF00 ? 0x91C7 : 0x91C3; }
        }
        Sprites?.DrawShip(frame, r.X, r.Y);
        return After.Keep;
    }

    // -- Code 76, the ring of small ships around the player.

    void Init4C(ScriptRecord record)
    {
        // One ship per _ring4C entry; the first failed allocation stops the rest.
        for (int n = 0; n < _ring4C.Count; n++)
        {
            int slot = _e.PoolB.Allocate();
            if (slot < 0) { return; }
            var r = _e.PoolB.Slots[slot];
            r.Kind = 0x4C;
            r.Mode = 0xC06;
            r.Size = (byte)_e.ScaleHitPoints(2);
            int order = _ring4C[n];
            // C keeps the ship's angle half a turn on from its spawn angle; the default phase
            // moves it along that heading.
            r.C = (ushort)(order * 16 + 128);                      // angle on the ring
            int angle = order * 16;
            int s = _e.Tables.SineE129[angle & 255];
            // The second index is shifted half and a quarter turn in the same sine table, giving
            // the other axis; X uses << 6 and Y << 4, so the ring is wider than tall.
            int c = _e.Tables.SineE129[((angle ^ 128) + 64) & 255] << 2;
            r.X = (ushort)((s << 6) + _e.Ship.X);
            r.Y = (ushort)((c << 4) + _e.Ship.Y);
            r.A = 0;
            // D and E hold the last seen ship position for Follow4C.
            r.D = _e.Ship.X;
            r.E = _e.Ship.Y;
            // B packs a delay for phase 3 in the high byte, from _delay4C by order, and the phase
            // 0 count of 17 in the low byte.
            r.B = (ushort)(_delay4C[order] << 8 | 17);
        }
    }

    After Step4C(int slot, ObjectRecord r)
    {
        if (EnemySystem.TakeDamage(r)) { return _e.Die(slot, r); }

        // A is the phase: phase 0 runs 17 steps, then Count4C moves to phase 1 for 80 steps, phase
        // 2 for 66, then phase 3, which waits out the high byte of B and falls 0x200 a step until
        // it leaves.
        switch (r.A)
        {
            // Phase 1 only follows the player's movement.
            case 1: Follow4C(r); Count4C(r, 66); break;
            case 2:
            {
                Follow4C(r);
                Count4C(r, 64);
                // Phase 2 moves along the fixed angle in C using SineE529, halved sideways and
                // quartered vertically.
                int angle = r.C & 255;
                int dx = _e.Tables.SineE529[angle];
                int dy = (short)(ushort)(_e.Tables.SineE529[((angle ^ 128) + 64) & 255] << 1);
                r.X = (ushort)(r.X + (dx >> 1));
                r.Y = (ushort)(r.Y + (dy >> 2));
                break;
            }
            case 3:
                if ((r.B >> 8) != 0) { r.B = (ushort)(r.B - 0x0100); }
                else
                {
                    r.Y = (ushort)(r.Y + 0x200);
                    if (r.Y >= 0xF000) { return After.Free; }
                }
                break;
            default:
            {
                Follow4C(r);
                Count4C(r, 80);
                (ushort dx, ushort dy) = _e.Tables.VelocityE129(r.C);
                // The default phase moves along heading C with the horizontal step doubled.
                r.X = (ushort)(r.X + (dx << 1));
                r.Y = (ushort)(r.Y + dy);
                break;
            }
        }
        Sprites?.DrawLarge(0x9277, r.X, r.Y);
        return After.Keep;
    }

    void Follow4C(ObjectRecord r)
    {
        // Adds half the player's horizontal move and a quarter of the vertical move since the last
        // step; the signed casts keep wrapped positions correct.
        r.X = (ushort)(r.X + (((short)unchecked(_e.Ship.X - r.D)) >> 1));
        r.D = _e.Ship.X;
        r.Y = (ushort)(r.Y + (((short)unchecked(_e.Ship.Y - r.E)) >> 2));
        r.E = _e.Ship.Y;
    }

    static void Count4C(ObjectRecord r, int next)
    {
        // Counts down the low byte of B; at zero the phase advances and the count reloads with
        // next, leaving the high-byte delay untouched.
        int low = (r.B - 1) & 255;
        if (low == 0) { r.A++; low = next; }
        r.B = (ushort)((r.B & 0xFF00) | low);
    }

    /// <summary>
    /// Joins two entries low first: entries 0x34 and 0x12 give 0x1234.
    /// </summary>
    static int TableWord(IReadOnlyList<int> t, int offset) => t[offset] | t[offset + 1] << 8;

    // -- Code 44, the ground emplacement that clears its tiles when destroyed.

    void Init2C(ScriptRecord record)
    {
        int slot = _e.CreateOfKind(10, record);
        if (slot < 0) { return; }
        var r = _e.PoolB.Slots[slot];
        // Mode, Size and Hit set by CreateOfKind are overridden for the emplacement.
        r.Mode = 0x1012;
        r.Size = 0x18;
        r.Hit = 0;
        // B is the tilemap address of the emplacement's column, X rounded down to 0x80 less
        // 0x1000, at Y 0xF000; Wreck2C clears tiles from here.
        r.B = (ushort)_e.TilemapAddress((ushort)((r.X & 0xFF80) - 0x1000), 0xF000);
        // Sets the shared SectionMode to this type's code.
        _e.SectionMode = 44;
    }

    After Step2C(int slot, ObjectRecord r)
    {
        // Mode 0 marks a wreck; every later step goes to Wreck2C.
        if (r.Mode == 0) { return Wreck2C(slot, r); }
        // Hits count only while Y is between 0x4000 and 0xAFFF; a fatal hit sets five wreck steps
        // in C.
        if (r.Y is >= 0x4000 and < 0xB000 && r.Hit != 0)
        {
            if (EnemySystem.TakeDamage(r)) { r.C = 5; r.Mode = 0; }
            _e.Sounds.Add(3);
        }

        _e.MoveWithScenery(r);
        if (r.Y >= 0xF000) { return After.Free; }

        int chance;
        if (r.A == 0)
        {
            // While idle, a burst starts only when all bits of the random value under 0x6F are
            // clear.
            if ((_e.Rng.Next() & 0x6F) != 0) { return After.Keep; }
            chance = r.A = 32;
        }
        else { chance = r.A; }
        r.A--;
        // chance is A before the decrement, so a burst of 32 fires on the steps where it is 32,
        // 24, 16 and 8: four volleys, none once Y is 0xD000 or more.
        if ((chance & 7) != 0 || r.Y >= 0xD000) { return After.Keep; }

        // Two bullets, left and right.
        var shots = new[] { (160, 0), (96, 1) };
        // Two bullets at angles 160 and 96, each placed by its own offset word from _fort2CShots.
        foreach ((int angle, int which) in shots)
        {
            var bullet = FireGroundBullet(r, angle);
            // A missing bullet ends the burst by clearing A.
            if (bullet is null) { r.A = 0; break; }
            EnemySystem.PlaceAt(bullet, r, TableWord(_fort2CShots, which * 2));
        }
        return After.Keep;
    }

    ObjectRecord? FireGroundBullet(ObjectRecord from, int angle)
    {
        // Nothing is fired while bit 15 of X is set; Step84 also calls this and ignores the
        // result.
        if ((from.X & 0x8000) != 0) { return null; }
        int slot = _e.SpawnBullet(40, from);
        if (slot < 0) { return null; }
        var bullet = _e.PoolA.Slots[slot];
        (bullet.Vx, bullet.Vy) = _e.Tables.VelocityBBAE(angle & 255);
        // The frame follows the angle in 16-step sectors rounded by 7: angle 160 gives (167 &
        // 0xF0) >> 2 = 40.
        bullet.E = (ushort)(0x929B + (((angle + 7) & 0xF0) >> 2));
        bullet.B = 0;
        return bullet;
    }

    After Wreck2C(int slot, ObjectRecord r)
    {
        // While bit 15 of Y is set, the wreck calls FireOrBlast on every eighth clock step.
        if ((r.Y & 0x8000) != 0 && (_e.Clock & 7) == 0) { _e.FireOrBlast(r); }

        // Each wreck step queues three tile writes 32 addresses apart and moves B on by 96, so
        // five steps cover fifteen addresses.
        for (int i = 0; i < 3; i++) { _e.TileWrites.Add(((r.B + 32 * i) & 0xFFFF, 18, (ushort)0)); }
        r.B += 32 * 3;

        // Each wreck step also throws a chunk with Kind 100, which Step64 runs; with Mode 0 Step64
        // counts A down from 32.
        int chunk = _e.PoolB.Allocate();
        if (chunk >= 0)
        {
            var c = _e.PoolB.Slots[chunk];
            c.Kind = 100;
            c.A = 32;
            c.Size = 4;
            c.Hit = 0;
            // C runs 5 down to 1, so the chunks read words at offsets 10, 8, 6, 4 and 2.
            int burst = TableWord(_fort2CChunks, r.C * 2);
            EnemySystem.PlaceAt(c, r, burst);
            c.Vy = (ushort)((short)burst >> 5);
            c.Vy = (ushort)(c.Vy + 48);
            // Vx is built from the low byte of the burst word and the high byte of Scratch9A, then
            // scaled down signed by 32.
            c.Vx = (ushort)((short)(ushort)((burst & 0xFF) << 8 | (_e.Scratch9A >> 8)) >> 5);
            c.B = 1;
            c.D = 0;
            c.E = 0;
        }

        if ((--r.C) != 0) { return After.Keep; }

        // When C reaches zero and bit 15 of Y is set, four lobbed shots go out at angles 24, 216,
        // 152 and 88, with fuses of 64, 48, 32 and 16.
        if ((r.Y & 0x8000) != 0)                                   // the base also threw out shots
        {
            for (int n = 4; n > 0; n--)
            {
                int slot2 = _e.SpawnBullet(27, r);
                if (slot2 < 0) { break; }
                var shot = _e.PoolA.Slots[slot2];
                shot.Mode = 0;
                (shot.Vx, shot.Vy) = _e.Tables.VelocityBBAE(n * 64 + 24 & 255);
                int dy = shot.Vy;
                // Vy is halved and the start point is pushed out along the shot's direction, with
                // the carry bits added for negative velocities.
                shot.Vy = (ushort)((short)shot.Vy >> 1);
                shot.Y = (ushort)(shot.Y + (dy << 1) + (dy >> 15 & 1));
                shot.X = (ushort)(shot.X + (shot.Vx << 2) + (shot.Vx >> 14 & 1));
                shot.A = (ushort)(n << 4);
            }
        }
        return _e.Die(slot, r);
    }

    // -- Code 100, the carrier that bursts into pods.

    void Init64(ScriptRecord record)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0) { return; }
        var r = _e.PoolB.Slots[slot];
        r.Kind = (ushort)record.Type;
        r.Mode = 0x808;
        r.Size = (byte)_e.ScaleHitPoints(32);
        r.Hit = 0;
        // Turns the argument into a screen position relative to the scroll and byte-swaps it to
        // whole.fraction form: argument 0x40 with ScrollPixels 0x10 gives 0x70 >> 1 = 0x38, so X
        // 0x3800.
        int px = (2 * (record.Argument & 255) - _e.ScrollPixels & 0xFFFF) >> 1;
        r.X = (ushort)(((px & 255) << 8) | (px >> 8));
        // Any nonzero high byte of the argument picks the second frame set in Step64.
        r.C = (ushort)(record.Argument >> 8);
        r.Y = 0;
        r.Vy = 32;
        r.Vx = 0;
        r.A = 0;
        // B is the animation counter, running 1 to 23.
        r.B = 1;
        r.D = 0;
        r.E = 0;
    }

    After Step64(int slot, ObjectRecord r)
    {
        int frame;
        // Records with Mode 0, such as Wreck2C's chunks, wait A steps and then take Mode 0xC06.
        if (r.Mode == 0)
        {
            if (--r.A == 0) { r.Mode = 0xC06; }
        }
        frame = r.C != 0 ? 0x92FB : 0x9307;

        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000 || r.X >= 0x9000) { return After.Free; }

        // Unhurt, the frame offset is (B & 24) >> 1: B 1 to 7 gives 0, 8 to 15 gives 4, 16 to 23
        // gives 8.
        if (r.Hit == 0)
        {
            Sprites?.DrawShip(frame + ((r.B & 24) >> 1), r.X, r.Y);
            if (++r.B == 24) { r.B = 1; }
            return After.Keep;
        }
        // A hit it survives plays a sound, pushes it up 0x100 and runs the animation back two
        // steps, wrapping to 23 at zero.
        if (!EnemySystem.TakeDamage(r))
        {
            _e.Sounds.Add(12);
            r.Y -= 0x100;
            Sprites?.DrawShip(frame + ((r.B & 24) >> 1), r.X, r.Y);
            if (--r.B == 0 || --r.B == 0) { r.B = 23; }
            return After.Keep;
        }

        // Destroyed: turn into the burst that scatters the pods.
        _e.Sounds.Add(39);
        // The record itself turns into a burst explosion in place, and the pods spawn around it:
        // four from Difficulty 2 up, otherwise two.
        r.Kind = EnemySystem.BurstExplosion;
        r.Mode = 0;
        r.Vx = 20;
        r.B = _e.BurstOffset();
        r.C = _e.BurstOffset();
        r.D = _e.BurstOffset();
        int pods = _e.Difficulty >= 2 ? 4 : 2;
        for (int k = 0; k < pods; k++) { Pod65(r, k); }
        return After.Keep;
    }

    void Pod65(ObjectRecord parent, int k)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0) { return; }
        var r = _e.PoolB.Slots[slot];
        r.Kind = 101;
        r.Size = (byte)_e.ScaleHitPoints(10);
        r.Hit = 0;
        r.E = 256;
        r.B = 4;
        r.A = 0;
        r.C = 19;
        // _pods65 rows are four entries apiece: a Y offset word and an X offset word at k*4, and
        // from entry 16 a starting heading at 16 + k*4.
        r.Y = (ushort)(TableWord(_pods65, k * 4) + parent.Y);
        r.X = (ushort)(TableWord(_pods65, k * 4 + 2) + parent.X);
        (r.Vx, r.Vy) = _e.Tables.VelocityBBAE(_pods65[16 + k * 4]);
        // Step65 reads the later heading from entry 20 + D.
        r.D = (ushort)k;                                           // its row in the tables
    }

    After Step65(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000 || r.X >= 0x9000) { return After.Free; }
        if (r.Hit != 0)
        {
            if (EnemySystem.TakeDamage(r)) { return _e.Die(slot, r); }
            _e.Sounds.Add(12);
        }
        Sprites?.DrawLarge(0x9313 + (r.C & 28), r.X, r.Y);
        // After B counts down its 4 steps, the pod turns to its second heading with Vy halved and
        // takes Mode 0xC06; A stops this from repeating.
        if (r.A == 0)
        {
            if (--r.B == 0)
            {
                r.A++;
                (ushort dx, ushort dy) = _e.Tables.VelocityBBAE(_pods65[20 + r.D]);
                r.Vx = dx;
                r.Vy = (ushort)((short)dy >> 1);
                r.Mode = 0xC06;
            }
        }
        // C cycles 19 down to 1, and C & 28 picks the frame.
        if (--r.C == 0) { r.C = 19; }
        return After.Keep;
    }

    // -- Code 135, the chain of segments led by a head.

    int Word87(int offset) => _chain87[offset] | _chain87[offset + 1] << 8;

    void Init87(ScriptRecord record)
    {
        // The head takes a slot counted from the end of pool B.
        int slot = _e.PoolB.AllocateFromEnd();
        if (slot < 0) { return; }
        var head = _e.PoolB.Slots[slot];
        head.Kind = 135;
        head.Size = 0x30;
        head.Vx = 0;
        head.Vy = (ushort)(0xFF20 - _e.Offsets.ShiftY);
        // X comes from the argument's low byte relative to the scroll, kept within 0 to 127 in the
        // whole part.
        head.X = (ushort)(((record.Argument & 255) - _e.ScrollPixels & 127) << 8);
        head.Y = 0xE000;
        head.A = 0;
        // Counted down once all segments are out; at zero Vy is set to 0x60.
        head.B = (ushort)((record.Argument >> 8) * 4);             // a timer
        // C is the number of segments still to drop.
        head.C = 2;

        // Queues a palette copy and loads palette items from the paletteCopy87 table.
        _e.PaletteCopies.Add((0x4EAF7, 352, 33));
        _e.Palette.LoadItems(_e.Data.Table("paletteCopy87"));
    }

    /// <summary>
    /// MakeSegment87 sets A to 0xFFFF and Init87 sets it to 0, so bit 7 of A separates segments
    /// from the head.
    /// </summary>
    After Step87(int slot, ObjectRecord r) => (r.A & 128) != 0 ? Segment87(slot, r) : Head87(slot, r);

    After Head87(int slot, ObjectRecord r)
    {
        if (r.C != 0)
        {
            // Yet to drop its segments.
            if (r.Y < 0x6000)
            {
                // Above Y 0x6000, one segment drops each step until C is used up; MakeSegment87
                // lowers C, and after the last one the head's Vy becomes 0xFFA0.
                int s = MakeSegment87(r);
                if (s >= 0)
                {
                    var seg = _e.PoolB.Slots[s];
                    seg.C = 0;
                    // The segment finds the head by pool address; Segment87 turns it back into a
                    // slot index.
                    seg.D = (ushort)_e.PoolB.AddressOf(slot);      // head record
                    seg.E = 0;
                }
                if (r.C == 0) { r.Vy = 0xFFA0; }
            }
        }
        else
        {
            // After the drop, while Vy plus the vertical shift is negative, Vy gains a small step
            // made from the shift.
            if ((short)(ushort)(r.Vy + _e.Offsets.ShiftY) < 0) { r.Vy = (ushort)(r.Vy + ((_e.Offsets.ShiftY << 1 & 0xFFFF) >> 8)); }
            if (--r.B == 0) { r.Vy = 0x60; }
        }

        // While bit 15 of X is set, D is reset from 0x4000 - X with its bytes swapped.
        if ((r.X & 0x8000) != 0)
        {
            int d = (ushort)(0x4000 - r.X);
            r.D = (ushort)((d << 8 & 0xFF00) | (d >> 8));
        }
        r.D++;
        // The low byte of D is a sine phase that rises every step, and half the sine becomes Vx.
        r.Vx = (ushort)(_e.Tables.SineE129[r.D & 255] >> 1);

        bool wasHit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r)) { return _e.Die(slot, r); }
        if (wasHit) { _e.Sounds.Add(3); }
        _e.MoveWithVelocity(r, 1);
        if (r.Y >= 0xE000) { return After.Free; }

        // While Mode is 0 and the head is low, the shared Shade follows height: (Y >> 8) - 128 is
        // doubled and held at 127, so Y 0xA000 gives 64 and Y 0xC800 gives 127.
        if (r.Mode == 0 && r.Y >= 0x80FF)
        {
            int shade = ((r.Y >> 8) - 128) & 255;
            if ((shade & 128) != 0) { shade = 0; }
            else { shade = (shade << 1) & 255; if ((shade & 128) != 0) { shade = 127; } }
            _e.Shade = (byte)shade;
            Sprites?.DrawShip(0x9213, r.X, r.Y);
        }
        else
        {
            // Above that line the head takes Mode 0x140A once and sets Shade back to 0, then draws
            // itself and each segment not yet dropped.
            if (r.Mode == 0) { r.Mode = 0x140A; _e.Shade = 0; }

            Sprites?.DrawShip(0x921B + (_e.Clock & 4), r.X, r.Y);
            for (int k = r.C; k > 0; k--)
            {
                (ushort sx, ushort sy) = SegmentPlace87(r, k);
                Sprites?.DrawLargeAll(0x9223, sx, sy);
            }
        }

        // On odd clock steps a further sprite is drawn behind the head, offset by four times Vx
        // and 0x800 down.
        if ((_e.Clock & 1) != 0) { Sprites?.DrawShip(0x8C25 + ((_e.Clock << 1) & 12), (ushort)(r.X - (r.Vx << 2)), (ushort)(r.Y + 0x800)); }
        return After.Keep;
    }

    (ushort x, ushort y) SegmentPlace87(ObjectRecord head, int k)
    {
        // The chain87 word at 1 + k*2 gives byte offsets, added in whole pixels with wrap: the low
        // byte to X, the high byte to Y; the Y fraction is dropped.
        int offset = Word87(1 + k * 2);
        ushort x = (ushort)(((head.X >> 8) + (offset & 255) & 255) << 8 | head.X & 255);
        ushort y = (ushort)((head.Y >> 8) + (offset >> 8) & 255);
        return (x, (ushort)(y << 8));
    }

    int MakeSegment87(ObjectRecord head)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0) { return -1; }
        var r = _e.PoolB.Slots[slot];
        (ushort x, ushort y) = SegmentPlace87(head, head.C);
        r.X = x;
        r.Y = (ushort)(y | r.Y & 255);
        r.Kind = head.Kind;
        // Mode comes from the chain87 word at offset 1.
        r.Mode = (ushort)Word87(1);
        r.A = 0xFFFF;
        // B is the segment number, C before the decrement, so 2 then 1.
        r.B = head.C;
        head.C--;
        return slot;
    }

    After Segment87(int slot, ObjectRecord r)
    {
        // Pool B records are 24 bytes apart from FirstAddress.
        var head = _e.PoolB.Slots[(r.D - _e.PoolB.FirstAddress) / 24];
        // A head with Mode 0 turns every segment that points at it into a small explosion.
        if (head.Mode == 0)
        {
            r.Kind = EnemySystem.SmallExplosion;
            r.Mode = 0;
            r.Vx = 28;
            return After.Keep;
        }

        // Parsed as ((head.B + x) << 1) & 0xFFFF; even-numbered segments add 64, so with head.B
        // 10, segment 1 uses 20 and segment 2 uses 148.
        int speed = head.B + ((r.B & 1) == 0 ? 64 : 0) << 1 & 0xFFFF;
        (ushort vx, ushort vy) = _e.Tables.VelocityE329(speed);
        int spread = r.E & 127;
        ushort dy = EnemySystem.Multiply((ushort)(vy << 2), spread);
        int y = dy + head.Y;
        // When the carry out of the add and the sign of dy disagree, the sum has wrapped past
        // either end, and Y is parked at 0xE000.
        r.Y = ((y >> 16) + (dy >> 15) & 1) != 0 ? (ushort)0xE000 : (ushort)y;
        ushort dx = EnemySystem.Multiply((ushort)(vx << 3), spread);
        // Each segment adds its own X offset, the chain87 word at B*2.
        r.X = (ushort)(dx + head.X + Word87(r.B * 2));

        // Sweep half a turn, bouncing.
        int lo = r.E & 255, hi = r.E >> 8;
        bool bounce;
        // The low byte of E rises to 127 and then falls until it would drop below 112, flipping
        // bit 7 of the high byte at each end, so spread sweeps 111 to 127 after its first climb
        // from 0.
        if ((hi & 128) == 0) { lo = (lo + 1) & 255; bounce = (lo & 128) != 0; if (bounce) { lo = (lo - 1) & 255; } }
        else { lo = (lo - 1) & 255; bounce = lo < 128 - 16; }
        if (bounce) { hi ^= 128; }
        r.E = (ushort)(hi << 8 | lo);

        // C packs a stage in the high byte and a countdown in the low byte; from stage 0 the first
        // count depends on Vx bits, after which each stage lasts 16 steps.
        bool step = true;
        bool count;
        if ((r.C & 0xFF00) == 0) { count = (r.Vx & 0x2C) == 0; if (!count) { step = false; } }
        else
        {
            int k = (r.C - 1) & 255;
            r.C = (ushort)(r.C & 0xFF00 | k);
            count = k == 0;
        }
        if (count)
        {
            int segment = ((r.C >> 8) + 1) & 255;
            r.C = (ushort)(segment << 8 | 16);
            // At stage 4 a code 16 bomb drops straight down at 0x280 and C returns to 0, so one
            // full cycle is 48 steps after the first count.
            if (segment >= 4)
            {
                int slot2 = _e.PoolA.Allocate();
                if (slot2 >= 0)
                {
                    var shot = _e.PoolA.Slots[slot2];
                    shot.Kind = 16;
                    shot.X = r.X;
                    shot.Y = r.Y;
                    shot.Mode++;
                    shot.Vx = 0;
                    shot.Vy = 0x280;
                    // Moved 0x400 down only when that would not wrap past the bottom.
                    if ((ushort)(shot.Y + 0x400) >= shot.Y) { shot.Y += 0x400; }   // just in front
                    shot.E = 0x9237;
                    shot.B = 0;
                    _e.Sounds.Add(30);
                }
                r.C = 0;
                step = false;
            }
        }
        // On even clock steps a flash frame picked by the stage is drawn just below the segment.
        if (step && (_e.Clock & 1) == 0) { Sprites?.DrawLargeAll(0x922B + ((r.C >> 8 & 3) << 2), r.X, (ushort)(r.Y + 0x400)); }
        Sprites?.DrawLargeAll(0x9223 + (_e.Clock & 4), r.X, r.Y);
        return After.Keep;
    }

    // -- Code 132, the fast ship that strafes the ground.

    void Init84(ScriptRecord record)
    {
        int slot = _e.CreateOfKind(10, record);
        if (slot < 0) { return; }
        var r = _e.PoolB.Slots[slot];
        // Vx 0xFFA0 starts the ship moving left; D holds its heading in the low byte and a flee
        // flag in bit 15.
        r.Vx = 0xFFA0;
        r.Vy = 0;
        r.A = 0;
        r.C = 1;
        r.D = 128;
    }

    After Step84(int slot, ObjectRecord r)
    {
        // While idle, a random roll with all low 8 bits clear starts a sweep of
        // _sweep84[Difficulty] steps, aimed from the current heading.
        if (r.A == 0)
        {
            if ((_e.Rng.Next() & 255) == 0)
            {
                r.A = (ushort)_sweep84[_e.Difficulty];
                r.E = r.D;
            }
        }
        else if ((r.A-- & 1) == 0)
        {
            r.E += 2;
            if ((((r.E & 255) << 8 | r.D >> 8) - 0x4000 & 0x8000) == 0)
            {
                FireGroundBullet(r, r.E & 255);
            }
        }

        if (EnemySystem.TakeDamage(r)) { return _e.Die(slot, r); }
        int frame = 0;

        // The next position includes the scroll shift and velocity; the ground is probed 0x800
        // below it and the new position is kept when GroundAt there is 2.
        ushort x0 = (ushort)(r.X + _e.Offsets.ShiftX);
        ushort y0 = (ushort)(r.Y + _e.Offsets.ShiftY);
        ushort y1 = (ushort)(y0 + r.Vy);
        r.X = (ushort)(x0 + r.Vx);
        r.Y = (ushort)(y1 + 0x800);                                // peek a line ahead
        int ground = _e.GroundAt(r);
        r.Y = y1;
        // Otherwise the move is undone, the frame shifts by 16, and the heading turns one step the
        // short way toward the player: heading 10 with bearing 20 turns +1, with bearing 200 turns
        // -1.
        if (ground != 2)
        {
            frame = 16;
            r.X = x0; r.Y = y0;
            int bearing = _e.Angle(r.X >> 8, r.Y >> 8, _e.Ship.X >> 8, _e.Ship.Y >> 8);
            // With bit 15 of D set, the bearing is flipped half a turn, so the ship turns away
            // instead.
            if ((r.D & 0x8000) != 0) { bearing ^= 128; }

            int heading = r.D & 255;
            heading = (heading + ((bearing - heading & 128) != 0 ? -1 : 1)) & 0xFF;
            r.D = (ushort)((r.D & 0xFF00) | heading);
            (r.Vx, r.Vy) = _e.Tables.VelocityBBAE(heading);
            // Every 64 turning steps, D ^= 0x8080 toggles the flee flag and flips the heading half
            // a turn.
            if ((++r.B) >= 64) { r.B = 0; r.D ^= 0x8080; }
        }

        if (r.Y >= 0xF000) { return After.Free; }
        Sprites?.DrawShip(0x92DB + (_e.Clock & 12) + frame, r.X, r.Y);
        return After.Keep;
    }

    // -- Code 162, the single drifting ship.

    void InitA2(ScriptRecord record) => _e.CreateOfKind(10, record);

    /// <summary>
    /// A fatal hit becomes a shockwave of 64 rather than going through Die.
    /// </summary>
    After StepA2(int slot, ObjectRecord r)
    {
        if (r.Hit != 0)
        {
            if (EnemySystem.TakeDamage(r)) { return _e.BecomeShockwave(slot, r, 64); }
            _e.Sounds.Add(3);
        }
        _e.MoveWithScenery(r);
        if (r.Y >= 0xF000) { return After.Free; }
        Sprites?.DrawLargeAll(0x9373 + (_e.Clock & 4), r.X, r.Y);
        return After.Keep;
    }

    // -- Code 96, the egg that bursts into a ring of bullets.

    void Init60(ScriptRecord record)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0) { return; }
        var r = _e.PoolB.Slots[slot];
        r.Kind = (ushort)record.Type;
        r.Mode = 0xC06;
        r.Size = (byte)_e.ScaleHitPoints(16);
        r.Hit = 0;
        r.Y = 0x0000;
        // Same argument-to-position conversion as Init64.
        int px = (2 * (record.Argument & 255) - _e.ScrollPixels & 0xFFFF) >> 1;
        r.X = (ushort)(((px & 255) << 8) | (px >> 8));
        r.Vx = 0;
        r.Vy = 0;
        r.A = 0;
    }

    After Step60(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        if (r.Y >= 0xF000) { return After.Free; }

        if (r.Hit != 0)
        {
            if (EnemySystem.TakeDamage(r)) { return Burst60(slot, r); }
            _e.Sounds.Add(3);
        }

        // A is the fuse: once set to 32 it counts down to the burst, drawing an extra flickering
        // frame over the base one.
        if (r.A != 0)
        {
            if (--r.A == 0) { return Burst60(slot, r); }
            Sprites?.DrawLarge(0x928B + (_e.Rng.Next() & 12), r.X, r.Y);
        }
        else if (r.Size < 8 || Near(r.X, _e.Ship.X, 0x2800) && Near(r.Y, _e.Ship.Y, 0x2000)) { r.A = 32; }

        Sprites?.DrawLarge(0x928B, r.X, r.Y);
        return After.Keep;

        bool Near(ushort a, ushort b, int limit)
        {
            // The wrapped difference is made absolute, so distances across zero still measure
            // true.
            int d = (ushort)(a - b);
            if ((d & 0x8000) != 0) { d = (ushort)-d; }
            return d < limit;
        }
    }

    After Burst60(int slot, ObjectRecord r)
    {
        // Headings start at 96 and step by the low byte of _ring60[Difficulty] until they come
        // back to 96: a gap of 32 gives 8 bullets, a gap of 48 gives 16.
        int gap = _ring60[_e.Difficulty] & 255;
        int h = 96;
        do
        {
            int bullet = _e.PoolA.Allocate();
            // A failed allocation still advances the heading, leaving a gap in the ring.
            if (bullet >= 0)
            {
                var b = _e.PoolA.Slots[bullet];
                // Ring bullets use code 2, the aimed bullet, with vertical speed halved.
                b.Kind = 2;
                b.Mode = 1;
                b.X = r.X;
                b.Y = r.Y;
                (ushort vx, ushort vy) = _e.Tables.VelocityE129(h);
                b.Vx = vx;
                b.Vy = (ushort)((short)vy >> 1);
            }
            h = (h + gap) & 255;
        } while (h != 96);
        return _e.Die(slot, r);
    }

    // -- Code 141, the ship that drops shots.

    void Init8D(ScriptRecord record)
    {
        int slot = _e.CreateOfKind(17, record);
        if (slot < 0) { return; }
        var r = _e.PoolB.Slots[slot];
        r.Size = (byte)_e.ScaleHitPoints(32);
        r.Hit = 0;
        r.A = 0;
        // D holds the argument's high byte; its bit 7 later picks the direction the ship leaves
        // in.
        r.D = (ushort)(record.Argument >> 8 & 255);
        r.B = 128;
        r.C = 0;
    }

    After Step8D(int slot, ObjectRecord r)
    {
        // Phase 0 rides the scenery until Y reaches 0x9000, then rises away sideways with B at 16.
        if (r.A == 0)
        {
            if (r.Y >= 0x9000)
            {
                r.A++;
                r.B = 16;
                r.Vx = (r.D & 128) != 0 ? (ushort)0xFF70 : (ushort)0x0090;
                r.Vy = 0xFFC0;
            }
            _e.MoveWithScenery(r);
            return Hit8D(slot, r);
        }

        // Above Y 0x4000 it only speeds upward by 4 a step; lower down B counts down the firing
        // cycle.
        if (r.Y < 0x4000) { r.Vy = (ushort)(r.Vy - 4); }
        else
        {
            if (--r.B == 0)
            {
                // The first expiry picks C as 1 or 2 from clock parity and shows that frame for 8
                // steps; the next fires if X is below 0x8000, reloads B from _timer8D[Difficulty]
                // and clears C.
                if (r.C == 0) { r.C = (ushort)((_e.Clock & 1) + 1); r.B = 8; }
                else
                {
                    if (r.X < 0x8000) { Shoot8D(r); }
                    r.B = (ushort)(_timer8D[_e.Difficulty] & 255);
                    r.C = 0;
                }
            }
        }

        int stretch = 1;
        // On even B steps Vx loses about a sixty-fourth of itself, keeping its sign, and Vy drops
        // by 2 with the borrow as stretch until Vy + shift + 32 is negative.
        if ((r.B & 1) == 0)
        {
            int accu = (r.Vx << 2) & 0xFFFF;
            int hi = (r.Vx & 0x4000) != 0 ? 0xFF00 : 0;
            r.Vx = (ushort)(r.Vx - (hi | accu >> 8));
            accu = (r.Vy + _e.Offsets.ShiftY & 0xFFFF) + 32;
            if ((accu & 0x8000) != 0) { stretch = accu >> 16; }
            else { accu = r.Vy + 0xFFFE; stretch = accu >> 16; r.Vy = (ushort)accu; }
        }
        _e.MoveWithVelocity(r, stretch);
        if (r.Y >= 0xF000) { return After.Free; }
        return Hit8D(slot, r);
    }

    void Shoot8D(ObjectRecord r)
    {
        int slot = _e.SpawnBullet(38, r);
        if (slot < 0) { return; }
        var shot = _e.PoolA.Slots[slot];
        // The shot's sine phase starts from the ship's Y high byte, half a turn on when C is odd.
        shot.A = (ushort)((r.Y & 0xFF00) | ((r.C & 1) != 0 ? 128 : 0));
        // The offset word comes from _shot8D by C, which is 1 or 2 here.
        EnemySystem.PlaceAt(shot, r, _shot8D[r.C]);
        shot.Vx = 0;
        shot.Vy = 128;                                             // straight down
        shot.Size = 0x30;
        shot.Hit = 0;
    }

    After Hit8D(int slot, ObjectRecord r)
    {
        if (r.Hit != 0)
        {
            if (EnemySystem.TakeDamage(r)) { return _e.BecomeShockwave(slot, r, 64); }
            _e.Sounds.Add(3);
        }
        // Parsed as (0x923F + C*4) & 0xFFFF, so the shooting frame shows while C is set.
        Sprites?.DrawShip(0x923F + (r.C << 2) & 0xFFFF, r.X, r.Y);
        if ((_e.Clock & 1) != 0) { Sprites?.DrawShip(0x924B + (_e.Clock << 1 & 4), r.X, r.Y); }
        return After.Keep;
    }

    // -- Code 119, the little ship that fires once it stops rising.

    void Init77(ScriptRecord record)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0) { return; }
        var r = _e.PoolB.Slots[slot];
        r.Kind = (ushort)record.Type;
        r.Mode = 0xC06;
        r.Size = (byte)_e.ScaleHitPoints(2);
        r.Hit = 0;
        int px = record.Argument & 255;
        // X is px * 128 and Vx is 128 - px, so px 64 starts at X 0x2000 moving right by 64 and px
        // 192 moves left.
        r.X = (ushort)(px << 7);
        r.Y = 0;
        r.Vx = (ushort)(128 - px);
        r.Vy = 0x200;
        r.A = 0;
    }

    After Step77(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000 || r.X >= 0x9000) { return After.Free; }
        if (r.Hit != 0 && EnemySystem.TakeDamage(r)) { return _e.Die(slot, r); }

        if (r.A == 0)
        {
            // Vy falls by 8 a step; from 0x200 it turns negative on the 65th step, when the ship
            // fires once and A stops the test.
            int v = (r.Vy - 8) & 0xFFFF;
            r.Vy = (ushort)v;
            if ((v & 0x8000) != 0)
            {
                r.A++;
                _e.Fire(r, 0, null);
            }
        }
        else { r.Vy += 2; }

        // B cycles 0 to 19, and frame & 12 gives offsets 0, 4, 8, 12, then 0 again for 16 to 19.
        int frame = (r.B + 1) & 0xFFFF;
        if (frame >= 20) { frame = 0; }
        r.B = (ushort)frame;
        Sprites?.DrawShip(0x91CF + (frame & 12), r.X, r.Y);
        return After.Keep;
    }

    // -- Code 79, the ship that bounces off the ground.

    void Init4F(ScriptRecord record)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0) { return; }
        var r = _e.PoolB.Slots[slot];
        r.Kind = (ushort)record.Type;
        r.Mode = 0xC06;
        r.Size = (byte)_e.ScaleHitPoints(2);
        r.Hit = 0;
        int px = (2 * (record.Argument & 255) - _e.ScrollPixels & 0xFFFF) >> 1;
        r.X = (ushort)(((px & 255) << 8) | (px >> 8));
        // Vx is used first as a sine index in Step4F, 0x90 or 0x70 by side, not as a speed.
        r.Vx = r.X < 0x4000 ? (ushort)0x90 : (ushort)0x70;
        r.Y = 0;
        r.Vy = 0;
        r.A = 0;
        r.B = 0;
        r.C = 19;
        r.D = 0;
        r.E = 0;
    }

    After Step4F(int slot, ObjectRecord r)
    {
        // Phase 2 is plain motion, reversing Vx where GroundAhead reports ground.
        if (r.A == 2)
        {
            _e.MoveWithVelocity(r, 0);
            if (_e.GroundAhead(r, 0)) { r.Vx = (ushort)-r.Vx; }
            if (r.Y >= 0xF000 || r.X >= 0x9000) { return After.Free; }
            if (EnemySystem.TakeDamage(r)) { return _e.Die(slot, r); }
            r.B++;
            return Draw4F(r);
        }

        if (r.A == 0)
        {
            // Work out the height and the sideways push once.
            int accu = _e.Tables.SineE129[(r.Vx ^ 128) + 64 & 255];
            // Vy takes half the quarter-and-half-turn sine of the Vx index, and E takes the sine
            // of it as the sideways push.
            r.Vy = (ushort)((short)accu >> 1);
            r.E = (ushort)_e.Tables.SineE129[r.Vx & 255];
            r.A++;
        }
        // B rises every step, so the drop factor changes every 16 steps through eight drop4F
        // entries.
        int drop = _drop4F[(r.B & 0x70) >> 4];
        r.Y = (ushort)(r.Y + (r.Vy & 255) * drop);
        r.X = (ushort)(r.X + r.E + _e.Offsets.ShiftX);
        if (_e.GroundAhead(r, 0)) { r.E = (ushort)-r.E; }
        if (r.Y >= 0xF000) { return After.Free; }
        if (EnemySystem.TakeDamage(r)) { return _e.Die(slot, r); }

        r.B++;
        // A zero drop factor ends the arc: the push in E becomes Vx and phase 2 starts.
        if (drop == 0) { r.A++; r.B = 0; r.Vx = r.E; }             // the horizontal speed takes over
        return Draw4F(r);
    }

    After Draw4F(ObjectRecord r)
    {
        // C cycles 19 down to 1, and C & 28 picks the frame.
        Sprites?.DrawLarge(0x9313 + (r.C & 28), r.X, r.Y);
        if (--r.C == 0) { r.C = 19; }
        return After.Keep;
    }

    // -- Code 140, the two-part gun drawn into the tilemap.

    void Init8C(ScriptRecord record)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0) { return; }
        var r = _e.PoolB.Slots[slot];
        r.Kind = (ushort)record.Type;
        r.Mode = 0x1018;
        r.Size = (byte)_e.ScaleHitPoints(32);
        r.Hit = 0;
        r.Y = 0x0400;
        int px = record.Argument & 255;
        r.B = (ushort)px;
        r.A = 0;
        r.D = 0;
        // Any nonzero high byte of the argument makes this the right half, with starting picture
        // 7; otherwise picture 1.
        r.Vx = (ushort)(record.Argument & 0xFF00);                 // picks which half
        r.C = (ushort)(r.Vx != 0 ? 7 : 1);
        // The right half sits 24 pixels right of px and the left half 16 pixels left, then
        // converted as in Init64.
        int basePx = ((2 * (r.Vx != 0 ? px + 24 : px - 16) & 0xFFFF) - _e.ScrollPixels & 0xFFFF) >> 1;
        r.X = (ushort)(((basePx & 255) << 8) | (basePx >> 8));
        // The shared PhaseCounter runs 1 to 8; each new gun takes the next value so that guns
        // redraw on different clock steps.
        if (++_e.PhaseCounter == 9) { _e.PhaseCounter = 1; }
        r.Vy = (ushort)_e.PhaseCounter;
        int col = _e.ScrollPosition - 7 & 0x1F8;
        // E is the tilemap address for the picture, built from the scroll position rounded down to
        // a multiple of 8 and from px.
        r.E = (ushort)((col >> 8 << 11 | (col & 255) << 2) + ((px & 128) << 3) + ((px & 127) >> 2));
    }

    After Step8C(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        if (r.Y >= 0xA800) { return After.Free; }
        if (r.Hit != 0)
        {
            if (EnemySystem.TakeDamage(r)) { return Destroy8C(r); }
            _e.Sounds.Add(3);
        }

        // With A at 0 the gun re-aims: bearings outside its half are clamped to the nearer edge,
        // then banded into pictures 0 to 3 on the left or 5 to 8 on the right; right bearing 160
        // gives picture 6.
        if (r.A == 0)
        {
            r.A++;
            int bearing = _e.AngleToShip(r);
            int pic;
            if (r.Vx != 0)                                         // right half
            {
                if ((bearing & 128) == 0) { bearing = bearing < 64 ? 255 : 129; }
                pic = 5 + (bearing < 144 ? 0 : bearing < 176 ? 1 : bearing < 204 ? 2 : 3);
            }
            else
            {
                if ((bearing & 128) != 0) { bearing = bearing >= 192 ? 0 : 127; }
                pic = bearing < 60 ? 0 : bearing < 80 ? 1 : bearing < 112 ? 2 : 3;
            }
            r.D = (ushort)pic;
            return After.Keep;
        }

        // While bit 15 of X is set, the gun neither fires nor redraws.
        if ((r.X & 0x8000) != 0) { return After.Keep; }

        // Only on clock steps matching its phase in Vy does the gun redraw; on the others it may
        // fire when the random value under _fire8C[Difficulty] is zero.
        if (((r.Vy ^ _e.Clock) & 7) != 0)
        {
            if ((_e.Rng.Next() & _fire8C[_e.Difficulty]) == 0) { Fire8C(r); }
            return After.Keep;
        }

        DrawPicture8C(r, r.D);
        r.A = 0;
        // After the redraw, C holds the picture shown and A is cleared, so the next step aims
        // again.
        r.C = r.D;
        return After.Keep;
    }

    void DrawPicture8C(ObjectRecord r, int picture)
    {
        int frame = _tiles8CFrames[picture];
        // The frame value is made relative to 0x92EE to index into the tiles8C table.
        _e.DrawTilePicture(r.E, _tiles8C, frame - 0x92EE);
    }

    void Fire8C(ObjectRecord r)
    {
        int slot = _e.PoolA.Allocate();
        if (slot < 0) { return; }
        var shot = _e.PoolA.Slots[slot];
        shot.Kind = 43;
        shot.Mode = 1;
        int angle = r.C;
        // Shot offsets come in pairs per picture in _shot8C, and the heading from _angles8C.
        shot.X = (ushort)(r.X + _shot8C[angle * 2]);
        shot.Y = (ushort)(r.Y + _shot8C[angle * 2 + 1]);
        shot.E = r.Vx;
        // Pictures 5 to 8 map to 4 to 7, so D runs 0 to 7 with no gap.
        shot.D = (ushort)(angle >= 5 ? angle - 1 : angle);
        // The fuse always comes from the first timer2B entry.
        shot.B = (ushort)_timer2B[0];
        shot.C = (ushort)_angles8C[angle];
        (shot.Vx, shot.Vy) = _e.Tables.VelocityBBAE(shot.C);
        shot.A = 0;
    }

    After Destroy8C(ObjectRecord r)
    {
        // The wreck is drawn only on the clock step one before the gun's phase; until then Size is
        // 0 and Hit 255, so the next step takes the damage branch again.
        if (((r.Vy - 1) & 0xFFFF) != (_e.Clock & 7))
        {
            r.Size = 0;
            r.Hit = 255;
            return After.Keep;
        }

        // Pictures 9 and 4 are the wrecked right and left halves.
        DrawPicture8C(r, r.Vx != 0 ? 10 - 1 : 5 - 1);
        _e.AddScore(32);

        int debris = _e.PoolB.Allocate();
        if (debris >= 0)
        {
            var d = _e.PoolB.Slots[debris];
            d.Kind = 142;
            d.Mode = 0;
            d.B = 7;
            d.C = 6;
            // Debris rows in _debris8E are four entries per picture: X offset, Y offset, Vx and
            // Vy.
            int k = r.D;
            d.A = (ushort)k;
            d.D = r.X;
            d.E = r.Y;
            d.X = (ushort)(_debris8E[k * 4] + r.X);
            d.Y = (ushort)(_debris8E[k * 4 + 1] + r.Y);
            d.Vx = (ushort)_debris8E[k * 4 + 2];
            d.Vy = (ushort)_debris8E[k * 4 + 3];
        }

        int kill = _e.PoolB.Allocate();
        if (kill >= 0)
        {
            var s = _e.PoolB.Slots[kill];
            s.Kind = EnemySystem.LargeExplosion;
            s.Mode = 0;
            s.Vx = 24;
            s.Y = (ushort)(r.Y + 0x1000);
            // Left pictures 0 to 3 put the explosion 0x400 right and right pictures 5 to 8 put it
            // 0x400 left.
            s.X = (ushort)(r.X + ((r.D & 12) == 0 ? 0x0400 : 0xFC00));
        }
        _e.Sounds.Add(69);
        return After.Free;
    }

    After Step8E(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        // B counts 7 drawn steps; each time it runs out, C drops and the debris jumps by its
        // velocity, so C starting at 6 gives five jumps before it is freed.
        if (--r.B != 0) { Sprites?.DrawLarge(0x8C25 + (r.B << 2 & 0xFFFF), r.X, r.Y); return After.Keep; }

        if (--r.C == 0) { return After.Free; }
        r.B = 7;
        r.X = (ushort)(r.X + r.Vx);
        r.Y = (ushort)(r.Y + r.Vy);
        return After.Keep;
    }

    After Step2B(int slot, ObjectRecord r)
    {
        // An already zero B is not decremented; once B is zero, every step calls
        // OverGroundAlternately and frees the shot when it returns true.
        if (r.B == 0 || --r.B == 0)
        {
            if (_e.OverGroundAlternately(slot, r)) { return After.Free; }
        }
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xD000 || r.X >= 0x9000) { return After.Free; }
        r.A++;
        // Timed shots show one frame on even steps only; after the fuse a two-frame ship sprite is
        // used.
        if (r.B == 0) { Sprites?.DrawShip(0x9367 + (r.A & 4), r.X, r.Y); }
        else if ((r.A & 1) == 0) { Sprites?.DrawLarge(0x936F, r.X, r.Y); }
        return After.Keep;
    }
}
