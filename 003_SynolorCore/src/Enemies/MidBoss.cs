/*
 * Runs a mid-stage boss as a state machine kept in its record's A field, together with the debris,
 * steering missiles and falling shots it spawns, each stepped by a handler the constructor
 * registers with the EnemySystem. Init saves the BG 1 and BG 2 scroll positions and the offset
 * position before the boss takes the scroll. On most steps Follow then drives BG 1 from the boss's
 * height and BG 2 by Bg2Drift. After the boss is killed or times out, Sink steers BG 2 back toward
 * its saved position, and GiveBackScroll restores the rest. Fade is shared between the fades, the
 * palette blend and the debris spread.
 */
using System;
using System.Collections.Generic;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies;

/// <summary>The mid-stage battleship: it rises into view, takes the background
/// scroll over while it fights, strafes with missiles and falling shots, and
/// gives the scroll back once it has been destroyed.
/// </summary>
public sealed class MidBoss
{
    public const int Type = 0x2B;
    public const int Kind = 0x0A;
    public const ushort Debris = 0x47;
    public const ushort Missile = 0x4D;
    public const ushort FallingShot = 0x05;

    /// <summary>
    /// Values of the record's A field, dispatched by Step; any value not listed before the default
    /// case is handled as Waiting.
    /// </summary>
    private const int Rising = 0;
    private const int FadingIn = 1;
    private const int Fighting = 2;
    private const int FadingOut = 3;
    private const int Away = 4;
    private const int Destroyed = 5;
    private const int Waiting = 6;

    /// <summary>
    /// List ids passed to Blend. BlendFade alternates the two fade lists on bit 1 of 255 - Fade.
    /// </summary>
    public const int FadeListEven = 61641;
    public const int FadeListOdd = 61651;
    public const int FlashList = 61661;

    private readonly EnemySystem _e;
    /// <summary>
    /// Only indices 3, 2 and 1 are read, as the three drop points of the falling shots and their
    /// markers.
    /// </summary>
    private readonly IReadOnlyList<int> _offsets;

    public MidBoss(EnemySystem enemies)
    {
        _e = enemies;
        _offsets = enemies.Data.Table("midBossOffsets");
        _e.RegisterInit(Type, Init);
        _e.RegisterEnemy(Type, Step);
        _e.RegisterEnemy(Debris, StepDebris);
        _e.RegisterEnemy(Missile, StepMissile);
        _e.RegisterBullet(FallingShot, StepFallingShot);
    }

    /// <summary>Steps left of the hit flash.</summary>
    public int Flash { get; private set; }

    /// <summary>Blending amount, raised while the boss fades in and lowered
    /// while it fades out.</summary>
    public int Fade { get; private set; }

    // The scroll state saved when the boss takes the screen over.
    public ushort SavedBg1 { get; private set; }
    public ushort SavedBg2 { get; private set; }
    public ushort SavedLastPosition { get; private set; }

    // Added to BG 2's position every step.
    public ushort Bg2Drift { get; private set; }

    public ushort DestroyedSteps { get; private set; }

    // Steps left before the boss starts rising.
    public ushort Wait { get; private set; }

    public ushort Steps { get; private set; }

    public ushort FallingShotTimer { get; private set; }

    private StageScroll Scroll => _e.Scroll ?? throw new InvalidOperationException("the mid-boss needs the stage scroll");

    private void Init(ScriptRecord record)
    {
        int slot = _e.CreateOfKind(Kind, record);
        // With no free slot, nothing is set up and no scroll state is saved.
        if (slot < 0)
        {
            return;
        }

        var r = _e.PoolB.Slots[slot];
        // Stays set while the boss holds the scroll; GiveBackScroll writes 0.
        _e.SectionMode = Type;

        r.A = Waiting;
        // With 384, the first 383 steps go through Common and the 384th rises.
        Wait = 384;
        Steps = 0;
        Fade = 0;
        r.C = 0;
        r.Mode = 0;
        r.Size = 128;
        r.Hit = 0;
        r.X = 16384;
        r.Y = 61440;
        SavedBg1 = Scroll.Bg1.Position;
        SavedBg2 = Scroll.Bg2.Position;
        SavedLastPosition = _e.Offsets.LastPosition;
        // 0xFFFF adds -1 to BG 2's position each step. Move widens it down to 0xFFF7 (-9).
        Bg2Drift = 0xFFFF;
        FallingShotTimer = 0;

        // With Fade 0 this blends FadeListOdd at weight 126 before the boss shows.
        BlendFade();
    }

    private After Step(int slot, ObjectRecord r)
    {
        switch (r.A)
        {
            case Rising: return Rise(slot, r);
            case FadingIn: return FadeIn(slot, r);
            case Fighting: return Fight(slot, r);
            case FadingOut: return FadeOut(slot, r);
            case Away: return StayAway(r);
            case Destroyed: return Sink(slot, r);
            default:
                // Still waiting before rising.
                if (--Wait != 0)
                {
                    return Common(slot, r);
                }

                r.A = Rising;
                return Rise(slot, r);
        }
    }

    private After Rise(int slot, ObjectRecord r)
    {
        r.Y = 32768;
        // Horizontal speed and swing direction aim at x 16384 at 1/128 of the gap. From x 16896
        // the gap of -512 gives 0xFFFC (-4); from Init's x it gives 0.
        r.Vx = r.D = SignedHigh(16384 - r.X);
        r.A = FadingIn;
        return FadeIn(slot, r);
    }

    private After FadeIn(int slot, ObjectRecord r)
    {
        r.Mode = 0;
        // Fade climbs by 2 and first passes the 0xFF00 test at 256, after 128 steps. It stays at
        // 256 through the fight, and FadeOut counts down from there.
        Fade += 2;
        if ((Fade & 0xFF00) != 0)
        {
            r.A = Fighting;
            // B is the fight's step counter and E the phase of the vertical wave.
            r.B = 512;
            r.E = 64;
            _e.Spread(r);
            r.Mode = 5130;
            _e.Script.PaletteRequest = 19;
        }
        else
        {
            // 0xFFC0 is -64, so the boss moves up while it fades in.
            r.Vy = 0xFFC0;
            BlendFadeAsked();
            DebrisOrSpark(r, 0);
        }

        return Common(slot, r);
    }

    private After Fight(int slot, ObjectRecord r)
    {
        if (FallingShotTimer != 0)
        {
            if (--FallingShotTimer == 0)
            {
                FallingShots(r);
            }
            else if ((_e.Clock & 1) != 0)
            {
                // Markers show where the falling shots will come down.
                int graphic = 0x937B + ((_e.Clock * 2) & 4);
                var shot = new ObjectRecord();
                for (int i = 3; i > 0; i--)
                {
                    EnemySystem.PlaceAt(shot, r, _offsets[i]);
                    _e.Sprites?.DrawShip(graphic, shot.X, shot.Y);
                }
            }
        }

        int strafeCounter = r.B;
        // Below 128, a volley goes out whenever the counter is a multiple of 32: 96, 64 and 32
        // give 7, 5 and 3 missiles. Above 128, the 191 mask passes only 512, 320 and 256.
        if (strafeCounter < 128)
        {
            if ((strafeCounter & 31) == 0)
            {
                Missiles(r, (strafeCounter >> 4) + 1);
            }
        }
        else if ((strafeCounter & 191) == 0)
        {
            Attack(r);
        }

        // Strafe speed swings at a steady rate until it is 256 or more either
        // way, then the direction turns.
        r.Vx = (ushort)(r.Vx + ((r.D & 0x8000) != 0 ? 4 : -4));
        if (((r.Vx & 0x8000) != 0 ? -r.Vx & 0xFFFF : r.Vx) >= 256)
        {
            r.D = r.Vx;
        }

        r.E += 1;
        // E advances by one each step but the index only every second step, so one 256-entry cycle
        // lasts 512 steps. The signed shift quarters the entry.
        int wave = _e.Tables.SineE129[(r.E >> 1) & 255];
        r.Vy = (ushort)((short)wave >> 2);

        if (r.B < 16)
        {
            DebrisOrSpark(r, 0);
        }

        // With bit 15 of X set, the counter drops by two this step. Each decrement is tested, so
        // zero is never stepped over.
        if ((r.X & 0x8000) != 0)
        {
            if (--r.B == 0)
            {
                return FightOver(slot, r);
            }
        }

        if (--r.B == 0)
        {
            return FightOver(slot, r);
        }

        return Common(slot, r);
    }

    private After FightOver(int slot, ObjectRecord r)
    {
        // Steps counts Follow calls. Past 5760, the boss goes to the destroyed phase without being
        // killed.
        if (Steps >= 5760)
        {
            return Leave(r);
        }

        r.B = 256;
        r.A = FadingOut;
        return Common(slot, r);
    }

    private After FadeOut(int slot, ObjectRecord r)
    {
        r.Mode = 0;
        // From 256, Fade reaches 0 in 128 steps while the boss sinks at Vy 64.
        Fade -= 2;
        if (Fade != 0)
        {
            r.Vy = 64;
            BlendFadeAsked();
            DebrisOrSpark(r, 0);
            return Common(slot, r);
        }

        r.A = Away;
        r.B = 160;
        return Common(slot, r);
    }

    private After StayAway(ObjectRecord r)
    {
        // These 160 steps skip Common, so there is no damage check and no flash while the boss is
        // away.
        if (--r.B != 0)
        {
            return Move(r, carry: 0);
        }

        // Rises again, drifting off to either side.
        r.A = Rising;
        // Rng bit 5 gives (0-16)*3 = -48 or (32-16)*3 = 48. A negative value also sets the carry.
        int s = ((_e.Rng.Next() & 0x20) - 16) * 3;
        r.D = (ushort)s;
        return Move(r, carry: s < 0 ? 1 : 0);
    }

    private After Common(int slot, ObjectRecord r)
    {
        if (Flash != 0)
        {
            // Weight Flash << 3 runs 64, 56 … 8 over the eight flash steps. TakeDamage is not
            // called during them.
            Blend(FlashList, Flash << 3);
            Flash--;
            return Move(r, carry: 0);
        }

        // Hit is read before TakeDamage, so a hit that does not destroy the boss still starts the
        // sound and the 8-step flash.
        bool wasHit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r))
        {
            // Clearing Size and Hit marks a kill. Sink and GiveBackScroll check these fields to
            // tell a kill from a timeout.
            r.Size = 0;
            r.Hit = 0;
            return Leave(r);
        }

        if (wasHit)
        {
            _e.Sounds.Add(8);
            Flash = 8;
        }

        return Move(r, carry: 1);
    }

    private After Move(ObjectRecord r, int carry)
    {
        _e.MoveWithVelocity(r, carry);

        // This fires on every 64th clock only while the drift is 0xFFF8 or more, so it stops at
        // 0xFFF7.
        if (Bg2Drift >= 0xFFF8 && (_e.Clock & 63) == 0)
        {
            Bg2Drift--;
        }

        return Follow(r);
    }

    private After Follow(ObjectRecord r)
    {
        _e.HScroll.Quarter = SignedHigh(9216 - r.X);

        // BG 1 follows the ship's height.
        int y = 0x6000 - r.Y;
        // This is (0x6000 - Y) >> 8 as a signed 16-bit value. At Y 32768 it gives 0xFFE0 (-32),
        // and the position becomes -32*2 - 128 = 0xFF40.
        int pos = ((y >> 8) & 0xFF) | (y < 0 ? 0xFF00 : 0);
        ScrollLayer bg1 = Scroll.Bg1;
        bg1.SetPosition((ushort)((pos << 1) + 0xFF80));
        bg1.RebuildTable();
        _e.ScrollPosition = bg1.Position;

        ScrollLayer bg2 = Scroll.Bg2;
        bg2.SetPosition((ushort)(bg2.Position + Bg2Drift));
        bg2.RebuildTable();

        Steps++;
        return After.Keep;
    }

    private After Leave(ObjectRecord r)
    {
        // Every missile in pool B is given Size 0 and Hit 0xFF.
        foreach (var s in _e.PoolB.Slots)
        {
            if (s.Kind == Missile)
            {
                s.Size = 0;
                s.Hit = 0xFF;
            }
        }

        Flash = 0;
        DestroyedSteps = 0;
        // With Mode 1, Sink first waits for BG 2 to sit 512 to 527 ahead of its saved position
        // (mod 1024). B 128 is the sinking countdown.
        r.Mode = 1;
        r.A = Destroyed;
        r.B = 128;
        return After.Keep;
    }

    private After Sink(int slot, ObjectRecord r)
    {
        DestroyedSteps++;

        ScrollLayer bg2 = Scroll.Bg2;
        // Masked to 0 to 1023, this is how far BG 2 is ahead of its saved position.
        int diff = (bg2.Position - SavedBg2) & 1023;

        bool coming = true;
        if (r.Mode != 0)
        {
            diff -= 512;
            if (diff < 0 || diff >= 16)
            {
                coming = false;
            }
            else
            {
                // Clearing Mode means the half-way test passes only once; after that, BG 2 is
                // steered on every step.
                r.Mode = 0;
            }
        }

        bool caught = false;
        if (coming)
        {
            // For diff under 1024 this is diff / 64: 300 gives 4, so the drift becomes -4. Below
            // 64 it gives 0, and BG 2 is treated as caught.
            int part = ((diff << 2) >> 8) & 15;
            if (part == 0)
            {
                caught = true;
            }
            else
            {
                Bg2Drift = (ushort)-part;
            }
        }

        if (caught)
        {
            // Bits 2 to 8 of the gap must be clear, so the gap mod 512 must be 0 to 3. Until then,
            // the last drift keeps moving BG 2.
            if (((SavedBg2 - bg2.Position) & 508) == 0)
            {
                return GiveBackScroll(slot, r);
            }
        }
        else
        {
            // On a timeout, Size or Hit is left set, so the boss sinks instead of breaking up.
            if ((r.Size | r.Hit) != 0)
            {
                if (r.Y < 0xF000)
                {
                    r.Y += 128;
                }

                r.B -= 1;
            }
            else
            {
                // The kind cycles 1 to 4, changing every two steps. The explosion sound plays on
                // two steps out of every eight.
                int kind = ((DestroyedSteps >> 1) & 3) + 1;
                if (kind == 1)
                {
                    _e.Sounds.Add(0x45);
                }

                DebrisOrSpark(r, kind);
                r.B -= 1;
            }
        }

        // Over B's last 64 counts, Fade follows B*2 so the boss fades out.
        if (r.B < 64)
        {
            if (r.B < 6)
            {
                EraseRows((ushort)(r.B - 1));
            }

            Fade = r.B << 1;
            BlendFadeAsked();
        }

        _e.MoveWithScenery(r);
        return Follow(r);
    }

    private After GiveBackScroll(int slot, ObjectRecord r)
    {
        _e.SectionMode = 0;
        Scroll.Bg1.SetPosition(SavedBg1);
        _e.ScrollPosition = SavedBg1;
        _e.Offsets.LastPosition = SavedLastPosition;
        _e.Script.PaletteRequest = 8;
        Scroll.Bg1.RampTarget = 256;
        Scroll.Bg1.RampStep = 8;
        Scroll.Bg2.Speed = 152;

        // A timed-out boss is freed. A killed one goes through Die.
        return (r.Size | r.Hit) != 0 ? After.Free : _e.Die(slot, r);
    }

    private void EraseRows(ushort timerLess1)
    {
        // For n under 256, the swap and shift give n*128. With B 5, n is 4, and the writes go to
        // 512, 544, 576 and 608.
        int row = SwapBytes(timerLess1) >> 1;
        for (int i = 0; i < 4; i++)
        {
            _e.TileWrites.Add(((row + (32 * i)) & 0xFFFF, 0x1F, (ushort)0));
        }
    }

    // Skipped while the hit flash is showing.
    private void BlendFadeAsked()
    {
        // The flash blend from Common keeps priority until Flash reaches 0.
        if (Flash != 0)
        {
            return;
        }

        _e.Script.PaletteRequest = 20;
        BlendFade();
    }

    private void BlendFade()
    {
        // Fade is always even, so f is odd and bit 1 alternates. Fade 0, 2 and 4 give the odd list
        // at 126, the even list at 126 and the odd list at 124.
        int f = (255 - Fade) & 0xFFFF;
        Blend((f & 2) != 0 ? FadeListOdd : FadeListEven, ((f >> 2) << 1) & 0xFFFF);
    }

    private void Blend(int list, int weight) => _e.Blend(list, weight);

    // A spark effect on even clocks, a debris object on odd ones.
    private void DebrisOrSpark(ObjectRecord r, int kind)
    {
        if ((_e.Clock & 1) == 0)
        {
            // The random -16..15 is byte-swapped, so 3 adds 768 to X. The sum is kept to 16 bits,
            // and a set bit 15 drops the spark.
            int x = SwapBytes((_e.Rng.Next() & 31) - 16) + r.X & 0xFFFF;
            if ((x & 0x8000) != 0)
            {
                return;
            }

            var perspective = _e.Tables.Perspective;
            int index = r.Y >> 8;
            // The perspective entry is a little-endian word at index Y >> 8. Adding 0..31 and
            // swapping the bytes gives the spark's y.
            int y = SwapBytes((_e.Rng.Next() & 31) + (perspective[index] | (perspective[index + 1] << 8)));
            _e.Effects?.Throw((ushort)x, (ushort)y, 0);
            return;
        }

        int slot = _e.PoolB.Allocate();
        if (slot < 0)
        {
            return;
        }

        var d = _e.PoolB.Slots[slot];
        d.Kind = Debris;
        d.B = (ushort)kind;
        int difference = Fade;
        if ((_e.Rng.Next() & 1) == 0)
        {
            difference = -difference;
        }

        // The X offset is the byte-swapped ±Fade/16. At Fade 256, 16 swaps to 4096, or about -4096
        // on the other side.
        d.X = (ushort)(SwapBytes((difference & 0xFFFF) >> 4) + r.X);
        d.Y = (ushort)(SwapBytes((_e.Rng.Next() & 31) - 16) + r.Y);
        (d.Vx, d.Vy) = _e.Tables.VelocityE129(_e.Rng.Next());
        // Only the table's horizontal speed is kept. Every debris object starts falling at Vy
        // 0x0400.
        d.Vy = 0x0400;
        d.A = 0;
    }

    // Missiles or the falling shots.
    private void Attack(ObjectRecord r)
    {
        if ((_e.Rng.Next() & 1) != 0)
        {
            // Each attack picks missiles or falling shots on one random bit. The missile count is
            // 2*(Difficulty+1).
            Missiles(r, count: 2 * (_e.Difficulty + 1));
            return;
        }

        // 48 steps of markers come before the shots drop.
        FallingShotTimer = 48;
    }

    private void Missiles(ObjectRecord r, int count)
    {
        _e.Sounds.Add(0x36);
        for (int i = count; i > 0; i--)
        {
            int slot = _e.PoolB.Allocate();
            if (slot < 0)
            {
                return;
            }

            var m = _e.PoolB.Slots[slot];
            m.Kind = Missile;
            m.Size = 2;
            m.Hit = 0;
            m.Vy = m.Vx = 0;
            // The loop counts i down, so angles fan out 16 apart. Three missiles get 152, 136 and
            // 120.
            m.A = (ushort)((i << 4) + 104);
            m.B = 4;
            m.C = 4;
            // B delays the first steering update by 4 steps. D allows 32 turns toward the ship,
            // and C counts 4 updates before Mode changes.
            m.D = 32;
            m.X = r.X;
            m.Y = r.Y;
        }
    }

    private void FallingShots(ObjectRecord r)
    {
        _e.Sounds.Add(0x1E);
        for (int i = 3; i > 0; i--)
        {
            int slot = _e.SpawnBullet(FallingShot, r);
            if (slot < 0)
            {
                return;
            }

            var b = _e.PoolA.Slots[slot];
            // Each shot drops straight down from its offset at Vy 640. A failed spawn ends the
            // loop.
            EnemySystem.PlaceAt(b, r, _offsets[i]);
            b.Vx = 0;
            b.Vy = 640;
        }
    }

    private After StepDebris(int slot, ObjectRecord r)
    {
        // Adding 8 per step is the fall. v >> 16 is 1 only when Vy was 0xFFF8 or more and wraps.
        int v = r.Vy + 8;
        r.Vy = (ushort)v;
        _e.MoveWithVelocity(r, v >> 16);
        if (r.Y >= 61440 || r.X >= 36864)
        {
            return After.Free;
        }

        // Kind 0 is drawn for 15 steps, changing frame every 4, then freed. Kind 1 is still, and
        // other kinds animate until they pass the bounds.
        if (r.B == 0)
        {
            if (++r.A >= 16)
            {
                return After.Free;
            }

            _e.Sprites?.DrawShip(0x938B + (r.A & 12), r.X, r.Y);
        }
        else if (r.B == 1)
        {
            _e.Sprites?.DrawShip(0x8C41, r.X, r.Y);
        }
        else
        {
            _e.Sprites?.DrawShip(0x8C25 + (++r.A & 12), r.X, r.Y);
        }

        return After.Keep;
    }

    private After StepMissile(int slot, ObjectRecord r)
    {
        if (EnemySystem.TakeDamage(r))
        {
            return _e.Die(slot, r);
        }

        int carry = 1;
        if (--r.B == 0)
        {
            // With the turns spent, the angle advances by 4 on each update.
            if (r.D == 0)
            {
                r.A = (ushort)(r.A + 4);
            }
            else
            {
                r.D--;
                int target = _e.Angle(r.X >> 8, r.Y >> 8, _e.Ship.X >> 8, _e.Ship.Y >> 8);
                int a = r.A & 255;
                if (a != target)
                {
                    // Turns a step toward the ship.
                    a = (a - target & 128) == 0 ? a - 6 : a + 6;
                    r.A = (ushort)((r.A & 0xFF00) | (a & 255));
                }
            }

            (r.Vx, r.Vy) = _e.Tables.VelocityBBAE(r.A & 255);
            // Bit 15 of Vx goes to MoveWithVelocity as carry before the doubling shifts it out.
            carry = r.Vx >> 15;
            r.Vx = (ushort)(r.Vx << 1);
            if (--r.C == 0)
            {
                r.Mode = 2052;
            }

            r.B = 8;
        }

        _e.MoveWithVelocity(r, carry);
        if (r.Y >= 49152 || r.X >= 36864)
        {
            return After.Free;
        }

        // Bits 4 to 7 of the angle pick the frame in steps of 8, and clock bit 2 alternates
        // between two graphics.
        _e.Sprites?.DrawShip(0x93A7 + ((r.A & 0xF0) >> 1) + (_e.Clock & 4), r.X, r.Y);
        return After.Keep;
    }

    private After StepFallingShot(int slot, ObjectRecord r)
    {
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 53248 || r.X >= 36864)
        {
            return After.Free;
        }

        int graphic = 0x9383 + (_e.Clock & 4);
        // The three parts are stacked 1536 apart above the shot's position.
        for (int i = 0; i < 3; i++) // a long shot drawn in three parts
        {
            _e.Sprites?.DrawLarge(graphic, r.X, (ushort)(r.Y - (1536 * i)));
        }

        return After.Keep;
    }

    /// <summary>
    /// Takes bits 7 to 14 of the difference and fills the high byte from bit 15, which is the
    /// 16-bit signed value divided by 128. 512 gives 4, and -512 gives 0xFFFC.
    /// </summary>
    private static ushort SignedHigh(int difference)
        => (ushort)(((difference << 1) >> 8 & 255) | ((difference & 0x8000) != 0 ? 0xFF00 : 0));

    /// <summary>
    /// Swaps the low two bytes. For 0 to 255 this is v*256, so 4 gives 1024, while -1 gives 0xFFFF.
    /// </summary>
    private static int SwapBytes(int v) => ((v & 255) << 8) | ((v >> 8) & 255);
}
