/*
 * Runs the player ship one frame at a time. Step is the single entry point each frame: it counts
 * down the timers and moves the glow, then hands control to the stage-end run, the entry glide,
 * the explosion, the recoil or normal flight, in that order of precedence. Each path ends by
 * drawing, or by skipping the draw on odd blink counts, and that sets Visible, Definition, Frame
 * and Flame for the caller to read. Sounds, HudIcons and the lives row are filled here for other
 * code to consume. Spawn must run before Step, because it sets Type, State and the entry
 * velocities that Step relies on.
 */
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Player;

/// <summary>
/// The player's ship: its entry, movement in the orbital and side views, the
/// tilt and frame animation, recoil after a hit, the explosion, the blink,
/// and the stage-end run.
/// </summary>
public sealed class Ship
{
    /// <summary>
    /// Step runs the state machine only while Type equals this value; game over sets Type to 0,
    /// which stops all further updates.
    /// </summary>
    public const byte ShipType = 3;

    /// <summary>The ship sprite's bitmap definition in the orbital view.</summary>
    public const int ShipDefinition = 0x8785;

    /// <summary>The ship sprite's bitmap definition in the side view.</summary>
    public const int SideShipDefinition = 34689;

    public const int FlameDefinition = 56989;
    /// <summary>
    /// Caps the filled HUD segments at nine, so index 9 of the ten-entry row can always be cleared
    /// as the end marker.
    /// </summary>
    public const int MaxHudLives = 9;
    /// <summary>
    /// Index into SideTiltTargets that gives target 0x81; it is used for the side view's entry and
    /// its stage-end rise.
    /// </summary>
    private const int RightOnly = 1;

    /// <summary>
    /// Set on every Step and used by the recoil and explosion helpers, so those helpers need Step
    /// to have run at least once.
    /// </summary>
    private PlayerObjects _objects = null!;
    private Rng _rng = null!;

    /// <summary>The colour written for a glow value.</summary>
    public static ushort ColourOfGlow(int glow) =>
    (ushort)(((glow & 0x7ffc) << 8 & 0x7c00) + ((glow & 0x7ffc) << 4) + 0x02);

    public const int GlowColourIndex = 142;

    /// <summary>
    /// Set on the first Step and never cleared in this class.
    /// </summary>
    public bool GlowWritten { get; private set; }
    public byte Type { get; private set; }
    public ShipState State { get; private set; }

    /// <summary>Nonzero means another object has hit the ship this frame.</summary>
    public byte Hit { get; set; }
    public ushort X { get; private set; }
    public ushort Y { get; private set; }

    public void MoveWithCamera(ushort y) => Y = y;

    public void PlaceFromCapture(ushort x, ushort y)
    {
        X = x;
        Y = y;
    }

    public void PlaceAt(ushort x, ushort y)
    {
        X = x;
        Y = y;
    }

    public ushort Vx { get; set; }
    public ushort Vy { get; set; }
    /// <summary>
    /// Index of the weapon slot that the next hit takes; a hit on a slot that is already lost
    /// destroys the ship.
    /// </summary>
    public ushort Slot { get; set; }
    public byte ExplosionStep { get; private set; }
    public byte ExplosionRound { get; private set; }
    public ushort Anim { get; private set; } // 0 to 3, counts frames; half of it picks the frame
    public ushort RecoilTimer { get; private set; }
    /// <summary>
    /// Counts down once per Step, and the draw is skipped while the count is odd, so the ship shows
    /// only on alternate frames until it reaches 0.
    /// </summary>
    public ushort BlinkTimer { get; private set; }
    /// <summary>
    /// Moves two units per draw toward a table target; it starts at 0x80 and stays within
    /// 0x60..0xa0 because every target lies in that range.
    /// </summary>
    public ushort Tilt { get; private set; }
    public ushort Frame { get; private set; }
    public ushort Glow { get; private set; }
    public ushort GlowColour { get; private set; }
    public ushort LostSlot { get; internal set; } // 65535 if none lost so far
    public ushort Lives { get; set; }

    /// <summary>
    /// The lives shown on the HUD: the count at the last spawn, and a row of
    /// ten segments with one filled per life beyond the current one.
    /// </summary>
    public ushort HudLives { get; private set; }
    public IReadOnlyList<bool> HudLivesRow => _hudLivesRow;
    private readonly bool[] _hudLivesRow = new bool[10];

    /// <summary>
    /// Example: with Lives 3, entries 0 and 1 are set and entry 2 is cleared. Lives 0 gives -1,
    /// which clamps to 0, so only entry 0 is cleared. Entries past the cleared one are left as they
    /// were.
    /// </summary>
    public void DrawLives()
    {
        HudLives = Lives;
        int filled = Math.Clamp(Lives - 1, 0, MaxHudLives);
        for (int i = 0; i < filled; i++) _hudLivesRow[i] = true;
        _hudLivesRow[filled] = false;
    }

    public HudIcons HudIcons { get; } = new HudIcons();

    public List<int> Sounds { get; } = new();

    public Ship(ushort lives = 3)
    {
        Lives = lives;
    }

    public int Spawns { get; private set; }

    /// <summary>Where the explosion's debris goes; none is thrown while null.</summary>
    public ObjectPool? DebrisPool { get; set; }
    /// <summary>
    /// Reset on every Step and set again only by Draw, so it is true only on frames where the ship
    /// was drawn.
    /// </summary>
    public bool Visible { get; private set; }
    public int Definition { get; private set; }
    public bool SideView { get; set; }
    public bool Flame { get; private set; }

    /// <summary>Counts down; the pad does not move the ship while nonzero.</summary>
    public ushort AutoMoveTimer { get; set; }

    /// <summary>Slowed movement while set, by how much set by SpeedSetting.</summary>
    public bool SlowMove { get; set; }

    /// <summary>
    /// In the orbital view, SlowMove shifts the speed right by 1 for 0, by 2 for 1 and by 3 for any
    /// other value; the side view ignores this setting.
    /// </summary>
    public int SpeedSetting { get; set; }
    public bool GameOver { get; private set; }

    public bool Demo { get; set; }

    public bool DemoOver { get; private set; }
    public bool StageCleared { get; private set; }
    /// <summary>
    /// While this is nonzero, Step runs the stage-end countdown instead of the ship's State, and
    /// the run ends when the count reaches 1.
    /// </summary>
    public ushort StageEnd { get; private set; }
    public bool Leaving { get; private set; }

    /// <summary>The current stage; the side view's stage end plays no sounds at index 5.</summary>
    public int StageIndex { get; set; }

    /// <summary>
    /// Gives 0x200 frames, in which the ship flies, then rolls, then rises. Blink is held, so the
    /// ship is drawn on every other frame.
    /// </summary>
    public void StartStageEnd()
    {
        BlinkTimer = 0xffff;
        StageEnd = 0x200;
        Vx = Vy = 0;
        LostSlot = 0xffff;
        Leaving = true;
    }

    /// <summary>
    /// Starts at 0x100, which skips the fly and roll phases and goes straight to the rise. Velocity
    /// and blink are left as they are.
    /// </summary>
    public void StartLastStageEnd()
    {
        StageEnd = 0x100;
        LostSlot = 0xffff;
        Leaving = true;
    }

    public void HoldBlink() => BlinkTimer = 0xffff;

    internal void Blink(ushort steps) => BlinkTimer = steps;

    public void ShowFrame(ushort frame) => Frame = frame;

    public void LeavePlay() => Frame = 0;

    /// <summary>
    /// Counting down from 0x1ff: the pad steers down to 0x140, the ship rolls in place down to
    /// 0x100, and below that it accelerates upward. On the two frames that start a sound, the fly
    /// and roll branch is skipped and the rise runs instead.
    /// </summary>
    private void StepStageEnd(Pad pad)
    {
        if (StageEnd == 1) { StageCleared = true; return; }
        StageEnd--;

        if (StageEnd == 0x1e0) Sounds.Add(97);
        else if (StageEnd == 0x78) Sounds.Add(117);

        if (StageEnd != 0x1e0 && StageEnd != 0x78 && StageEnd >= 0x100)
        {
            if (StageEnd >= 0x140) Fly(pad);
            else
            {
                if ((BlinkTimer & 1) != 0) return;
                // The index runs from 7 at 0x13f down to 0 at 0x100, so the frames play 8, 10, 8,
                // 6, 4, 2, 4, 6, and each frame holds for 8 counts.
                Frame = RollFrames[(StageEnd - 0x100) >> 3];
                X += Vx = Vy = 0;
                DrawShip();
            }
            return;
        }

        Vy -= 4;
        ushort y = (ushort)(Y + Vy);
        // A result at or above 0xe000, such as a wrap past zero, leaves Y unchanged and skips the
        // draw for that frame.
        if (y >= 0xe000) return;
        Y = y;

        if ((BlinkTimer & 1) != 0) return;
        TiltAndDraw(8);
    }

    public void Spawn(WeaponSlots weapons)
    {
        DrawLives();
        Spawns++;
        Type = ShipType;
        State = ShipState.Entering;
        Hit = 0;
        Tilt = 0x80;
        Glow = 0x0001;
        LostSlot = 0xffff;
        if (SideView)
        {
            X = 0;
            Vx = 640;
            Y = 0x7000;
            Vy = 0;
        }
        else
        {
            // Traced entry: Vy 0xfb00 (-1280) rises by 0x20 per frame and reaches 0xff00 after 32
            // frames. The summed movement of -25088 takes Y from 221 to 40669 with 16-bit wrap,
            // which is inside MinY..MaxY.
            X = 16128;
            Vx = 0;
            Y = 221;
            Vy = 64256;
        }
        Slot = 0;
        // The ship blinks for 128 frames after it appears.
        BlinkTimer = 128;
        Frame = 1;
        weapons.RestoreAll();
        HudIcons.Redraw(Slot);
        Visible = false;
    }

    /// <summary>Sets the words the ship reads but never initializes itself.</summary>
    public void LoadLeftovers(ushort anim, byte explosionStep,
        byte explosionRound, ushort recoilTimer)
    {
        Anim = anim;
        ExplosionStep = explosionStep;
        ExplosionRound = explosionRound;
        RecoilTimer = recoilTimer;
    }

    /// <summary>
    /// The order matters: timers count down before the drawing paths test them, and Visible is
    /// cleared so that only a draw this frame can set it.
    /// </summary>
    public void Step(Pad word, WeaponSlots weapons, PlayerObjects objects, Rng rng)
    {
        _objects = objects;
        _rng = rng;
        if (AutoMoveTimer > 0) AutoMoveTimer--;
        StepGlow();
        if (RecoilTimer > 0) RecoilTimer--;
        if (BlinkTimer > 0) BlinkTimer--;
        Visible = false;

        // The stage end takes precedence even over a ship that is destroyed or has no type.
        if (StageEnd != 0)
        {
            if (SideView) StepStageEndSide(word);
            else StepStageEnd(word);
            return;
        }
        if (Type != ShipType) return;

        switch (State)
        {
            case ShipState.Entering:
                if (SideView) StepEnteringSide();
                else StepEntering();
                break;
            case ShipState.Destroyed:
                StepDestroyed(weapons);
                break;
            default:
                if (RecoilTimer != 0) StepRecoil();
                else StepFlying(word, weapons);
                break;
        }
    }

    internal void PullX(ushort pull) => X -= pull;

    /// <summary>
    /// Glow bounces between 0 and 0x30, and bit 15 marks the rising direction. Example: 1 falls to
    /// 0 and becomes 0x8000, climbs to 0x8030, then clears to 0x30 and falls again.
    /// ColourOfGlow(0x30) is 0x3000 + 0x300 + 2 = 0x3302.
    /// </summary>
    private void StepGlow()
    {
        GlowWritten = true;
        if ((Glow & 0x8000) != 0)
        {
            Glow++;
            if (Glow == 0x8030) Glow &= 0x7fff;
        }
        else
        {
            Glow--;
            if (Glow == 0) Glow |= 0x8000;
        }
        GlowColour = ColourOfGlow(Glow);
    }

    private void StepEntering()
    {
        Y += Vy;
        Vy += 0x20;
        if (Vy == 0xff00) State = ShipState.Flying;
        if ((BlinkTimer & 1) != 0) return;
        TiltAndDraw(8);
    }

    private void StepFlying(Pad pad, WeaponSlots weapons)
    {
        if (Hit != 0)
        {
            // Hit value 2, or a hit while the current slot is already lost, destroys the ship. Any
            // other hit costs the slot and starts a 32-frame recoil.
            if (Hit == 2 || weapons.IsLost(Slot))
            {
                State = ShipState.Destroyed;
                ExplosionStep = 6;
                ExplosionRound = 12;
                Sounds.Add(73);
            }
            else
            {
                Sounds.Add(74);
                Hit = 0;
                RecoilTimer = 32;
                BlinkTimer = 128;
                LostSlot = Slot;
                weapons.Lose(Slot);
                HudIcons.Lost(Slot);
            }
        }

        // Movement still runs on the frame the hit lands, including the frame on which the ship is
        // destroyed.
        if (SideView) FlySide(pad);
        else Fly(pad);
    }

    private void Fly(Pad pad)
    {
        // The held directions are bits 8 to 11 of the pad word, giving an index from 0 to 15.
        int directions = ((ushort)pad >> 8) & 0xf;

        if (AutoMoveTimer == 0)
        {
            var (dx, dy) = ShipMovement.Speed((Directions)directions);
            if (SlowMove)
            {
                // Example: a straight step of 294 becomes 147, 73 or 36. A left step of -294
                // becomes -147, -74 or -37, because shifting a negative short rounds down.
                int shift = SpeedSetting == 0 ? 1 : SpeedSetting == 1 ? 2 : 3;
                dx >>= shift;
                dy >>= shift;
            }
            (X, Y) = ShipMovement.BoundedMove(X, Y, dx, dy);
        }

        if ((BlinkTimer & 1) != 0) return;
        TiltAndDraw(directions);
    }

    /// <summary>
    /// Hit is cleared on every frame, so hits are ignored during the recoil. The ship always draws
    /// here, whatever the blink count.
    /// </summary>
    private void StepRecoil()
    {
        Hit = 0;

        // The carry is 0 when a spark spawns and 1 when none is free, and it is added to the X
        // step.
        int carry = _objects.SpawnSpark(X, Y, out _) ? 0 : 1;

        // Every eighth frame both velocities halve with their sign kept, and the bit shifted out
        // of Vy replaces the carry.
        if ((RecoilTimer & 7) == 0)
        {
            Vx = (ushort)((short)Vx >> 1);
            int shiftedOut = Vy & 1;
            Vy = (ushort)((short)Vy >> 1);
            carry = shiftedOut;
        }

        ushort xMin, xMax, yMin, yMax;
        if (!SideView)
        {
            xMin = ShipMovement.MinX;
            xMax = ShipMovement.MaxX;
            yMin = ShipMovement.MinY;
            yMax = ShipMovement.MaxY;
        }
        else
        {
            xMin = ShipMovement.SideMinX;
            xMax = ShipMovement.SideMaxX;
            yMin = ShipMovement.SideMinY;
            yMax = ShipMovement.SideMaxY;
        }

        // Each axis is rejected instead of clamped when it would leave the limits. The Y step gets
        // a carry of 1 whenever the X sum is at or above xMin.
        ushort sum = (ushort)(X + Vx + carry);
        if (sum >= xMin && sum < xMax) X = sum;
        carry = sum >= xMin ? 1 : 0;
        sum = (ushort)(Y + Vy + carry);
        if (sum >= yMin && sum < yMax) Y = sum;

        // The recoil frame changes every four timer counts.
        Frame = RecoilFrames[(RecoilTimer >> 2) & 3];
        DrawShip();
    }

    /// <summary>
    /// There are 12 rounds of 6 frames, 72 frames in all. After the last round a life is lost, and
    /// the result is game over, the end of the demo, or a respawn.
    /// </summary>
    private void StepDestroyed(WeaponSlots weapons)
    {
        if (--ExplosionStep == 0)
        {
            ExplosionStep = 6;
            if (--ExplosionRound == 0)
            {
                Lives--;
                if (Lives == 0)
                {
                    Type = 0;
                    GameOver = true;
                    return;
                }
                if (Demo)
                {
                    DemoOver = true;
                    return;
                }
                Spawn(weapons);
                return;
            }
        }

        // The table is read from its last entry back to its first as ExplosionRound falls from 12
        // to 1.
        var (frame, definition) = (SideView ? SideExplosion : Explosion)[ExplosionRound - 1];
        Frame = frame;
        Draw(definition);

        // 0x0c05 is round 12, step 5, which is the first frame after the hit, so sparks are thrown
        // once. After that, debris is thrown every frame until round 1.
        int phase = ExplosionRound << 8 | ExplosionStep;
        if (phase == 0x0c05)
        {
            if (SideView) ThrowSparksSide();
            else ThrowSparks();
        }
        else if (phase >= 0x200) ThrowDebris();
    }

    private void ThrowSparks() => ThrowSparks(Sparks);

    private void ThrowSparksSide() => ThrowSparks(SideSparks);

    /// <summary>
    /// Throwing stops at the first spark that fails to spawn. A mode of 0 keeps the mode that the
    /// spawned spark already has.
    /// </summary>
    private void ThrowSparks((ushort Mode, ushort A, ushort C, ushort Vx, ushort Vy, bool AtShipX)[] sparks)
    {
        foreach (var (mode, a, c, vx, vy, atShipX) in sparks)
        {
            if (!_objects.SpawnSpark(X, Y, out var spark)) return;
            if (mode != 0) spark.Mode = mode;
            if (atShipX) spark.X = X;
            spark.A = a;
            spark.C = c;
            spark.Vx = vx;
            spark.Vy = vy;
        }
    }

    /// <summary>
    /// Debris is scattered by up to ±1024 in X in the orbital view, ±2048 in the side view, and
    /// ±2048 in Y. If the pool is full, the method returns before the spark is spawned.
    /// </summary>
    private void ThrowDebris()
    {
        var pool = DebrisPool;
        if (pool is not null)
        {
            int index = pool.Allocate();
            if (index < 0) return;
            var debris = pool.Slots[index];
            debris.Kind = 58;
            debris.Mode = 0;
            debris.Size = 0;
            debris.Hit = 0;
            debris.X = (ushort)((_rng.Next() & (SideView ? 0xfff : 0x7ff)) - (SideView ? 0x800 : 0x400) + X);
            debris.Y = (ushort)((_rng.Next() & 0xfff) - 0x800 + Y);
            debris.Vx = SideView ? (ushort)0xfec0 : (ushort)0;
            debris.Vy = SideView ? (ushort)0 : (ushort)0x100;
            debris.A = 0;
            debris.B = 0;
        }

        if (!_objects.SpawnSpark(X, Y, out var spark)) return;
        spark.A = 2;
        spark.C = 0xdf4d;
        var (vx, vy) = _objects.Tables.VelocityE129(_rng.Next());
        spark.Vx = (ushort)(vx << 1);
        // Both components are doubled in the side view; in the orbital view only Vx is doubled.
        spark.Vy = SideView ? (ushort)(vy << 1) : vy;
    }

    private void TiltAndDraw(int directions) => TiltTowards(TiltTargets[directions]);

    private void TiltAndDrawSide(int directions) => TiltTowards(SideTiltTargets[directions]);

    /// <summary>
    /// The high nibble of the target sets the tilt goal, and its low two bits pick a column of
    /// FrameBases. Example: Tilt 0x80 gives row (0x38 &amp; 0xf0) &gt;&gt; 2 = 12, and target 0x82
    /// reads FrameBases[14] = 14, so the frame alternates 14, 14, 15, 15 as Anim cycles.
    /// </summary>
    private void TiltTowards(byte target)
    {
        int wanted = target & 0xf0;
        if (wanted > Tilt) Tilt += 2;
        else if (wanted < Tilt) Tilt -= 2;

        int row = (Tilt - 0x48 & 0xf0) >> 2;
        Anim = (ushort)(Anim + 1 & 3);
        Frame = (ushort)(FrameBases[row + (target & 3)] + (Anim >> 1) & 0xf);
        DrawShip();
    }

    /// <summary>
    /// In the side view Flame is raised after Draw has cleared it; explosion frames leave it off.
    /// </summary>
    private void DrawShip()
    {
        Draw(SideView ? SideShipDefinition : ShipDefinition);
        Flame = SideView;
    }

    private void Draw(int definition)
    {
        Visible = true;
        Definition = definition;
        Flame = false;
    }

    /// <summary>
    /// Traced entry: Vx 640 falls by 0x10 per frame to 0x80 over 32 frames, which carries X from 0
    /// to 12544.
    /// </summary>
    private void StepEnteringSide()
    {
        X += Vx;
        Vx -= 0x10;
        if (Vx == 0x80) State = ShipState.Flying;
        if ((BlinkTimer & 1) != 0) return;
        TiltAndDrawSide(RightOnly);
    }

    /// <summary>
    /// Slow movement here always quarters the speed, whatever SpeedSetting holds.
    /// </summary>
    private void FlySide(Pad pad)
    {
        int directions = ((ushort)pad >> 8) & 0xf;

        if (AutoMoveTimer == 0)
        {
            var (dx, dy) = ShipMovement.SideSpeed((Directions)directions);
            if (SlowMove)
            {
                dx >>= 2;
                dy >>= 2;
            }
            (X, Y) = ShipMovement.SideBoundedMove(X, Y, dx, dy);
        }

        if ((BlinkTimer & 1) != 0) return;
        TiltAndDrawSide(directions);
    }

    /// <summary>
    /// This follows the orbital countdown, but the sounds start at 0x1f0 and 0x88 and are skipped
    /// on stage index 5, the roll leaves X alone, and the rise accelerates to the right until X
    /// would reach 0xc000.
    /// </summary>
    private void StepStageEndSide(Pad pad)
    {
        if (StageEnd == 1) { StageCleared = true; return; }
        StageEnd--;

        if (StageIndex != 5 && StageEnd == 0x1f0) Sounds.Add(97);
        else if (StageIndex != 5 && StageEnd == 0x88) Sounds.Add(117);

        if (StageEnd != 0x1f0 && StageEnd != 0x88 && StageEnd >= 0x100)
        {
            if (StageEnd >= 0x140) FlySide(pad);
            else
            {
                if ((BlinkTimer & 1) != 0) return;
                Frame = RollFrames[(StageEnd - 0x100) >> 3];
                Vx = Vy = 0;
                DrawShip();
            }
            return;
        }

        Vx += 2;
        ushort x = (ushort)(X + Vx);
        if (x >= 0xc000) return;
        X = x;

        if ((BlinkTimer & 1) != 0) return;
        TiltAndDrawSide(RightOnly);
    }

    /// <summary>
    /// The entries are indexed by the 4-bit direction value. Indices 3, 7, 11 and 12 to 15 give
    /// 0x80, which is level and uses column 0.
    /// </summary>
    private static readonly byte[] TiltTargets =
    {
        0x80, 0xa0, 0x60, 0x80, 0x82, 0x92, 0x72, 0x80,
        0x81, 0x91, 0x71, 0x80, 0x80, 0x80, 0x80, 0x80
    };

    private static readonly byte[] SideTiltTargets =
    {
        0x80, 0x81, 0x82, 0x80, 0xa0, 0x91, 0x92, 0x80,
        0x60, 0x71, 0x72, 0x80, 0x80, 0x80, 0x80, 0x80
    };

    /// <summary>
    /// Seven rows of four. Rows are reached at multiples of 4 from 4 to 20, and the entry in column
    /// 3 is never indexed by the shown targets.
    /// </summary>
    private static readonly byte[] FrameBases =
    {
        2, 2, 2, 0, 2, 2, 2, 0, 4, 4, 4, 0, 6, 12, 14, 0,
        8, 8, 8, 0, 10, 10, 10, 0, 10, 10, 10, 0
    };

    private static readonly byte[] RecoilFrames = { 6, 10, 6, 2 };

    private static readonly byte[] RollFrames = { 6, 4, 2, 4, 6, 8, 10, 8 };

    private static readonly (ushort Frame, int Definition)[] Explosion =
    {
        (21, 35181), (21, 35177), (21, 35173), (21, 35169),
        (20, 35165), (20, 35161), (19, 35157), (19, 35153),
        (18, 35149), (18, 35145), (17, ShipDefinition), (16, ShipDefinition)
    };

    private static readonly (ushort Frame, int Definition)[] SideExplosion =
    {
        (21, 35181), (21, 35177), (21, 35173), (21, 35169),
        (20, 35165), (20, 35161), (19, 35157), (19, 35153),
        (18, 35149), (18, 35145), (17, SideShipDefinition), (16, SideShipDefinition)
    };

    /// <summary>
    /// Four sparks, thrown once at the start of the explosion. The last one takes the ship's X and
    /// keeps its spawned mode.
    /// </summary>
    private static readonly (ushort Mode, ushort A, ushort C, ushort Vx, ushort Vy, bool AtShipX)[] Sparks =
    {
        (1, 3, 0x8971, 0xffe0, 0xff80, false),
        (1, 5, 0xdf39, 0x0000, 0xffe0, false),
        (1, 4, 0x8975, 0x0020, 0x0000, false),
        (0, 6, 0xdf49, 0x0000, 0xffe0, true)
    };

    /// <summary>
    /// These match the orbital sparks except for the first three velocities.
    /// </summary>
    private static readonly (ushort Mode, ushort A, ushort C, ushort Vx, ushort Vy, bool AtShipX)[] SideSparks =
    {
        (1, 3, 0x8971, 0x0080, 0xff00, false),
        (1, 5, 0xdf39, 0x00c0, 0xffe0, false),
        (1, 4, 0x8975, 0x0000, 0x0100, false),
        (0, 6, 0xdf49, 0x0000, 0xffe0, true)
    };
}
