using Synolor.Core.Stage;

namespace Synolor.Core.Objects;

/// <summary>
/// The player's weapon objects: shots, bombs, blasts, shards, orbs and
/// needles. The pool is stepped once per tick, half of it at a time, and
/// each object's handler is picked by its type. The side-view stages have
/// their own set of handlers.
/// </summary>
public sealed class PlayerObjects
{
    public const int Count = 28;

    public const int FirstAddress = 0x1018;
    public const int RecordSize = 24;

    /// The object type codes.
    public const ushort Shot = 4, SideShot = 5, Shot6 = 6, LaserShot = 7, SpreadShot = 8,
        Spark = 9, WindBeam = 10, ExplosionBomb = 11, Bomb = 12, ClusterBomb = 14,
        Fragment = 17, Blast = 18, Fireball = 16, Orb = 19, Needle = 20;

    /// The surface ripples' water line, the rows they show on and their frames.
    const int WaterLineForRipples = 310, RippleFrom = 312, RippleTo = 328, RippleFrames = 0x9A1B;

    readonly Rng _rng;
    readonly SceneryOffsets _offsets;
    ushort _clock;

    public PlayerObjects(MotionTables tables, Rng rng, SceneryOffsets offsets)
    {
        Tables = tables;
        _rng = rng;
        _offsets = offsets;
    }

    public MotionTables Tables { get; }
    public ObjectRecord[] Slots { get; } = Enumerable.Range(0, Count).Select(_ => new ObjectRecord()).ToArray();
    public EffectList? Effects { get; set; }
    public SpriteList? Sprites { get; set; }
    public IGroundTiles? Ground { get; set; }
    public HullGround? Hull { get; set; }
    public bool GroundOff { get; set; }
    public IReadOnlyList<byte>? GroundTable { get; set; }

    /// The ground erasures the last Step made this tick, (column, row).
    public List<(int Column, int Row)> ErasedTiles { get; } = new();

    /// The sounds the last steps asked for.
    public List<int> Sounds { get; } = new();

    /// The palette offsets of the twelve weapons' tiles.
    public ushort[] WeaponTileOffsets { get; } = new ushort[12];

    ushort PaletteOffset033C => WeaponTileOffsets[2];
    ushort PaletteOffset033E => WeaponTileOffsets[3];
    ushort PaletteOffset0346 => WeaponTileOffsets[7];

    /// <summary>
    /// Address 0x1048 gives slot 2: 0x30 / 24.
    /// </summary>
    public static int SlotOf(int address) => (address - FirstAddress) / RecordSize;

    public static int AddressOf(int slot) => FirstAddress + slot * RecordSize;

    /// <summary>
    /// There is no bound check on the range; -1 when nothing is free or count is 0.
    /// </summary>
    public int Allocate(int firstSlot, int count)
    {
        for (int s = firstSlot; s < firstSlot + count; s++)
            if (Slots[s].IsFree) return s;
        return -1;
    }

    /// <summary>Puts a spark near the ship in the first free slot.</summary>
    public bool SpawnSpark(ushort shipX, ushort shipY, out ObjectRecord spark)
    {
        int slot = Allocate(0, Count);
        // With no free slot, spark is null and false is returned; read it only on true.
        spark = slot < 0 ? null! : Slots[slot];
        if (slot < 0) return false;
        spark.Kind = Spark;
        spark.Mode = 0x0804;
        spark.Size = 2;
        spark.Hit = 0;
        if (SideView)
        {
            // Offsets run -0x800 to 0x7FF; the top view keeps X within -0x400 to 0x3FF.
            spark.X = (ushort)(shipX + ((_rng.Next() & 0x0FFF) - 0x0800));
            spark.Y = (ushort)(shipY + ((_rng.Next() & 0x0FFF) - 0x0800));
            spark.Vx = 0xFE00;
            spark.Vy = 0;
        }
        else
        {
            spark.X = (ushort)(shipX + ((_rng.Next() & 0x07FF) - 0x0400));
            spark.Y = (ushort)(shipY + ((_rng.Next() & 0x0FFF) - 0x0800));
            spark.Vx = 0;
            spark.Vy = 0x0200;
        }
        spark.A = 0;
        spark.B = 0;
        return true;
    }

    /// <summary>Steps every other slot, the odd or even half by the clock.</summary>
    public void Step(ushort clock)
    {
        // Cleared at each Step's start, so read it before the next one.
        ErasedTiles.Clear();
        _clock = clock;
        if (SideView) { StepSideView(clock); return; }
        // An even clock runs the odd slots and an odd clock the even ones, so each object moves
        // every second tick.
        for (int s = (clock & 1) == 0 ? 1 : 0; s < Count; s += 2)
        {
            var r = Slots[s];
            if (r.IsFree) continue;
            // Mode 0 objects, such as trails, blasts and dying shots, skip the ground.
            if (!GroundOff && Ground != null && GroundTable != null && r.Mode != 0) CheckGround(r);
            Sprites?.SetOwner(SpritePool.PlayerObjects, s, r.Kind);
            Run(s, r);
        }
    }

    /// <summary>
    /// The ground under the object: erasable ground is recorded and erased,
    /// and ground of flag 1 or 2 hurts the object.
    /// </summary>
    void CheckGround(ObjectRecord r)
    {
        int column = r.X >> 8;
        // X from 0x8000 up gets no ground check.
        if (column >= 128) return;
        // Addition binds before the mask. Y 0x5000 with GroundY 0xC0 gives 0x110 & 0xFF = 0x10,
        // row 4; rows run 0 to 63.
        int row = ((r.Y >> 8) + _offsets.GroundY & 0xFF) >> 2;
        int columnSum = (column + _offsets.GroundX & 0xFC) >> 2;
        // Only the entry's low ten bits index the flag table, which needs an entry for every such
        // value the ground holds.
        int flag = GroundTable![Ground!.EntryAt(columnSum, row) & 0x3FF];
        if (flag == 0) return;
        if (flag == 2) { ErasedTiles.Add((columnSum, row)); Ground.Erase(columnSum, row); }
        // Flags above 2 leave the object unhurt in the top view.
        if (flag is 1 or 2) r.Hit = 0xFF;
    }

    /// <summary>Whether there is ground the given number of pixels ahead.</summary>
    bool ProbeGround(ObjectRecord r, int ahead)
    {
        if (GroundOff || Ground == null || GroundTable == null) return false;
        // The look-ahead is added and halved before the scroll, unlike CheckGround: ahead 8 and Y
        // 0x6000 give 0x68, halved to 0x34.
        int row = ((((ahead + (r.Y >> 8) & 0xFF) >> 1) + _offsets.GroundY) & 0xFF) >> 2;
        int columnSum = ((r.X >> 8) + _offsets.GroundX & 0xFC) >> 2;
        return GroundTable[Ground.EntryAt(columnSum, row) & 0x3FF] != 0;
    }

    void Run(int s, ObjectRecord r)
    {
        switch (r.Kind)
        {
            case Shot: case Shot6: StepStraightShot(s, r, 0xDF15); break;
            case SideShot: StepSideShot(s, r); break;
            case LaserShot: StepLaserShot(s, r); break;
            case SpreadShot: StepSpreadShot(s, r); break;
            case Spark: StepSpark(s, r); break;
            case Bomb:
                if (r.Mode != 0) StepBomb(s, r);
                else StepBombTrail(s, r);
                break;
            case Fragment: StepFragment(s, r); break;
            case Blast: StepBlast(s, r); break;
            case WindBeam: StepWindBeam(r); break;
            case ExplosionBomb: StepExplosionBomb(s, r); break;
            case ClusterBomb: StepClusterBomb(r); break;
            case Fireball: StepFireball(r); break;
            case Orb: StepOrb(r); break;
            case Needle: StepNeedle(r); break;
            // Types 13, 15 and those below 4 have no handler and throw.
            default: throw new NotSupportedException($"player object type ${r.Kind:X2} in slot {s} is not ported");
        }
    }

    /// Moves by the object's own velocity plus the scenery's X, carrying between the words.
    int MoveWithScenery(ObjectRecord r, int carry = 0)
    {
        // A chained add with carry: bit 16 of the Y sum goes into X, and bit 16 of the X sum is
        // returned. With Y 0x2000 and Vy 0xF800 the sum is 0x11800, so Y becomes 0x1800 and X
        // gains 1. The scenery moves X only.
        int y = r.Y + r.Vy + carry;
        r.Y = (ushort)y;
        int x = r.X + _offsets.X + (y >> 16);
        int carryOut = (ushort)x + r.Vx + (x >> 16);
        r.X = (ushort)carryOut;
        return carryOut >> 16;
    }

    /// Moves by the scenery alone.
    void MoveScenery(ObjectRecord r)
    {
        r.Y = (ushort)(r.Y + _offsets.Y);
        r.X = (ushort)(r.X + _offsets.X);
    }

    void Draw(ObjectRecord r, int definition, DrawRoutine routine, ushort palette = 0, int carry = 0)
    {
        if (Sprites == null) return;
        switch (routine)
        {
            case DrawRoutine.B5AE: Sprites.DrawSmall(definition, r.X, r.Y, false); break;
            case DrawRoutine.B5C7: Sprites.DrawSmall(definition, r.X, r.Y, true); break;
            case DrawRoutine.B3E0: Sprites.DrawLarge(definition, r.X, r.Y); break;
            case DrawRoutine.B034: Sprites.DrawFlat(definition, r.X, r.Y, palette); break;
            case DrawRoutine.B37C: Sprites.DrawCentred(definition, r.X, r.Y, palette, carry); break;
        }
    }

    /// <summary>
    /// Unsigned compares, so a Y wrapped below zero counts as off the screen too.
    /// </summary>
    static bool OffScreen(ObjectRecord r) => r.Y >= 0xF000 || r.X >= 0x9000;

    void StepStraightShot(int s, ObjectRecord r, int definition)
    {
        MoveWithScenery(r);
        if (r.Y >= 0xF000 || r.Hit != 0) { r.Free(); return; }
        Draw(r, definition, DrawRoutine.B5AE, 0, 0);
    }

    /// <summary>The laser's frame tapers with its height, drawn at the
    /// perspective row.</summary>
    void StepLaserShot(int s, ObjectRecord r)
    {
        MoveWithScenery(r);
        if (r.Y >= 0xF000 || r.Hit != 0) { r.Free(); return; }
        int index = r.Y >> 8;
        // Each 18 rows of Y's high byte step the frame by 4: row 0 gives 0x88B5, rows 162 to 179
        // give 0x8891.
        int frame = (ushort)(0x8891 + 4 * (9 - index / 18));
        // Y is below 0xF000 here, so Perspective needs 240 entries.
        Sprites?.DrawFlat(frame, r.X, (ushort)(Tables.Perspective[index] << 8), PaletteOffset033C);
    }

    void StepSpreadShot(int s, ObjectRecord r)
    {
        int y = r.Y + r.Vy;
        r.Y = (ushort)y;
        r.X = (ushort)(r.X + r.Vx + (y >> 16));
        if (OffScreen(r)) { r.Free(); return; }
        if (r.Hit != 0)
        {
            Effects?.Spray(r, true);
            r.Free();
            return;
        }
        // Adding 8 and masking 0xF0 rounds A's low byte to the nearest 16, one four-byte frame
        // each: A 0x17 gives frame 0x87D9.
        Draw(r, 0x87D5 + ((r.A + 8 & 0xF0) >> 2), DrawRoutine.B37C, PaletteOffset033E);
    }

    /// <summary>Three states: flying until ground is found ahead or its count
    /// runs out, then turned down; once hit it blinks through its frames and
    /// goes.</summary>
    void StepSideShot(int s, ObjectRecord r)
    {
        MoveWithScenery(r);
        if (OffScreen(r)) { r.Free(); return; }
        // B starts at 1 on the hit and rises by 2, so the blink draws at B 1, 3, … 0x11 and frees
        // at 0x13: nine frames.
        if (r.B != 0)
        {
            Draw(r, 0xDEFD + (r.B & 0xFC), DrawRoutine.B5AE, 0, 0);
            r.B += 2;
            if (r.B == 0x13) r.Free();
            return;
        }
        if (r.Hit != 0)
        {
            r.B++;
            // Mode 0 makes Step skip the ground check, so the dying shot erases nothing more.
            r.Mode = 0;
            r.Vx = 0;
            r.Vy = 0;
            return;
        }
        if ((r.A & 1) == 0)
        {
            bool below = ProbeGround(r, 8);
            if (!below)
            {
                // A's high byte counts down and wraps from 0 to 0xFF, so a count of 0 runs 256
                // steps; A's low bit marks the shot as turned.
                int count = (r.A >> 8) - 1 & 0xFF;
                r.A = (ushort)(count << 8 | r.A & 0xFF);
                below = count == 0;
            }
            if (!below)
            {
                Draw(r, 0xDF19, DrawRoutine.B5AE, 0, 0);
                return;
            }
            r.A = (ushort)(r.A & 0xFF00 | 1);
            r.Vy = 0xF800;
            r.Vx = 0;
        }
        r.E = (ushort)(r.E & 0xFF00 | (r.E + 1 & 0xFF));
        Draw(r, 0xDF19 + ((r.E & 1) << 2), DrawRoutine.B5AE, 0, 0);
    }

    /// <summary>The spark's animations: 0 the flashes, 1–2 the blinking
    /// frames, 3–6 the falling ones.</summary>
    void StepSpark(int s, ObjectRecord r)
    {
        MoveWithScenery(r);
        if (OffScreen(r)) { r.Free(); return; }
        switch (r.A)
        {
            case 0:
                // B counts to 0x13 with a draw each and frees at 0x14; animations 3 to 6 go only
                // off the screen.
                if (++r.B == 0x14) { r.Free(); break; }
                Draw(r, 0xDEFD + (r.B & 0x1C), DrawRoutine.B5C7, 0, 0);
                break;
            case 1: case 2:
                if (++r.B == 0x14) { r.Free(); break; }
                Draw(r, (r.B & 4) + r.C, DrawRoutine.B5C7, 0, 0);
                break;
            case 3: case 4:
                r.Vy += 32;
                Draw(r, r.C, DrawRoutine.B3E0, 0, 0);
                break;
            case 5:
                r.Vy += 24;
                Draw(r, r.C, DrawRoutine.B5AE, 0, 0);
                break;
            case 6:
                r.Vy -= 25;
                Draw(r, r.C, DrawRoutine.B5C7, 0, 0);
                break;
            default: throw new NotSupportedException($"spark animation {r.A} is not ported");
        }
    }

    /// <summary>The weaving bomb's drift is its sine at half amplitude; off
    /// the screen it becomes an unseen blast, hit a visible one.</summary>
    void StepBomb(int s, ObjectRecord r)
    {
        MoveWithScenery(r);
        if (r.Y >= 0xF000) { BecomeBlast(r, false); return; }
        if (r.Hit != 0) { BecomeBlast(r, true); return; }
        // C goes round by 4, 64 steps a cycle, so C & 4 swaps the frame every step.
        r.C = (ushort)(r.C + 4 & 0xFF);
        r.Vx = (ushort)((short)Tables.SineE129[r.C] >> 1);
        r.Vy -= 80;
        Draw(r, 0x8871 + (r.C & 4), DrawRoutine.B37C, PaletteOffset0346);
    }

    static void BecomeBlast(ObjectRecord r, bool visible)
    {
        r.Kind = Blast;
        r.Mode = 0;
        // A is a life of 16 steps; with B 0 the blast neither moves, draws nor sheds shards.
        r.A = 0x10;
        r.B = visible ? (ushort)0x10 : (ushort)0;
    }

    /// <summary>The bomb's trail: it restarts behind its bomb (whose address
    /// it holds in B) and fades while it slides away.</summary>
    void StepBombTrail(int s, ObjectRecord r)
    {
        // A runs 0x0F, 0x0D, … 1, then drops below zero and the trail restarts: eight steps a
        // cycle, the restart drawing nothing. The piece goes from 0x8879 at A 0x0D to 0x8885 at A
        // 3 and 1.
        r.A -= 2;
        if ((short)r.A < 0)
        {
            var bomb = Slots[PlayerObjects.SlotOf(r.B)];
            // If the slot at the bomb's address no longer holds type 12, as after the bomb became
            // a blast, the trail frees itself.
            if (bomb.Kind != Bomb) { r.Free(); return; }
            r.X = bomb.X;
            r.Y = (ushort)(bomb.Y + 0x0400);
            r.Vy = 0x0400;
            r.Vx = 0;
            r.A = 0x0F;
            return;
        }
        int piece = 0x8885 - (r.A & 0x0C);
        // The double draw backs Y off by one Vy for the first piece, the move adds Vy, and Y gains
        // Vy again for the second. With Vy 0x0400 and Y 0x5000 the pieces sit at 0x4C00 and
        // 0x5400, where the record stays. The carry is the subtraction's no-borrow bit.
        int carry = r.Y >= r.Vy ? 1 : 0;
        r.Y -= r.Vy;
        Draw(r, piece, DrawRoutine.B37C, PaletteOffset0346, carry);
        MoveWithScenery(r);
        r.Y += r.Vy;
        Sprites?.DrawPieceAgain(piece, r.X, r.Y, PaletteOffset0346);
    }

    /// <summary>The blast: drawn jittered, and each frame one shard goes out
    /// into the first free of the five slots below it.</summary>
    void StepBlast(int s, ObjectRecord r)
    {
        if (--r.A == 0) { r.Free(); return; }
        if (r.B == 0) return;
        MoveScenery(r);
        // The jitter is for the draw only; the position is put back before the shards copy it.
        int reserveX = r.X, reserveY = r.Y;
        (ushort X, int Carry) jitter = Jitter(r.X);
        r.X = jitter.X;
        jitter = Jitter(r.Y);
        r.Y = jitter.X;
        Draw(r, 0x8885, DrawRoutine.B37C, PaletteOffset0346, jitter.Carry);
        r.X = (ushort)reserveX;
        r.Y = (ushort)reserveY;
        // Only slots s-1 to s-5 are tried, nearest first, and one shard at most goes out per step.
        // A blast below slot 5 can index below zero and throw.
        for (int k = 1; k <= 5; k++)
        {
            var shard = Slots[s - k];
            if (!shard.IsFree) continue;
            shard.Kind = Fragment;
            shard.Mode = 0x0C06;
            shard.Size = 1;
            shard.Hit = 0;
            shard.X = r.X;
            shard.Y = r.Y;
            // The cast keeps a spread of -0x20 to 0x1F as a word, so 0 from the mask gives 0xFFE0.
            int spread = (ushort)((_rng.Next() & 0x3F) - 0x20);
            var (vx, vy) = Tables.VelocityE129(spread);
            shard.Vx = (ushort)(vx << 1);
            shard.Vy = (ushort)(vy << 1);
            // A of 8 gives the shard seven drawn steps.
            shard.A = 8;
            return;
        }
    }

    /// A random offset around the value, carrying into the high byte.
    (ushort X, int Carry) Jitter(ushort value, int mask = 0x0700, int half = 0x0400)
    {
        int random = _rng.Next(out int leftover);
        // Random bits minus half, less one more when leftover is 0; a result of zero or above then
        // adds one. Value 0x3000, masked bits 0x0500 and leftover 1 give offset 0x0100 and sum
        // 0x3101. Bit 16 of the sum is returned for the draw.
        int offset = (random & mask) - half - (1 - leftover);
        int carry = offset >= 0 ? 1 : 0;
        int sum = value + (ushort)offset + carry;
        return ((ushort)sum, sum >> 16);
    }

    /// <summary>The blast's shard: eight frames, drawn twice a frame.</summary>
    void StepFragment(int s, ObjectRecord r)
    {
        if (--r.A == 0) { r.Free(); return; }
        // The same double draw in both axes: the first frame is one velocity behind, the second
        // where the record stays, one Vx plus the scenery's X and one Vy on.
        r.X -= r.Vx;
        int carry = r.Y >= r.Vy ? 1 : 0;
        r.Y -= r.Vy;
        Draw(r, 0x8889, DrawRoutine.B37C, PaletteOffset0346, carry);
        MoveWithScenery(r);
        r.X += r.Vx;
        int sum = r.Y + r.Vy;
        r.Y = (ushort)sum;
        Draw(r, 0x888D, DrawRoutine.B37C, PaletteOffset0346, sum >> 16);
    }

    public bool SideView { get; set; }

    /// The water camera of a side-view stage with water, or null.
    public ushort? WaterCamera { get; set; }

    /// The tiles a broken wall is rewritten with.
    public IReadOnlyList<int>? WallTiles { get; set; }

    /// <summary>The ripples of objects near the water line, drawn at the
    /// surface.</summary>
    void DrawSurfaceRipples(ushort camera)
    {
        // Subtraction binds before the shift: camera 200 gives (310 - 200) << 8 = 0x6E00.
        ushort platform = (ushort)(WaterLineForRipples - camera << 8);
        for (int s = 0; s < Count; s++)
        {
            var r = Slots[s];
            if (r.IsFree) continue;
            // Slot 0 counts one row lower. With camera 200, Y high bytes 112 to 127 show a ripple.
            int surface = (r.Y >> 8) + camera + (s == 0 ? 1 : 0);
            if (surface < RippleFrom || surface >= RippleTo) continue;
            Sprites?.SetOwner(SpritePool.Ripples, s, r.Kind);
            int variant = _rng.Next() & 12;
            Sprites?.DrawAtFlat(RippleFrames + variant, (ushort)(r.X - 1025), platform);
        }
    }

    void StepSideView(ushort clock)
    {
        // Ripples cover all 28 slots every tick, before this tick's half moves.
        if (WaterCamera is { } camera) DrawSurfaceRipples(camera);
        for (int s = (clock & 1) == 0 ? 1 : 0; s < Count; s += 2)
        {
            var r = Slots[s];
            if (r.IsFree) continue;
            if (Hull != null)
            {
                // against the stage's hull: a brick under the object hurts it
                if (r.Mode != 0 && r.X < 0x8000)
                {
                    (int flag, int layer) = Hull.FlagAt(r.X >> 8, r.Y >> 8);
                    // A flag on layer 1 sets Hit to 0xFF and one on layer 2 0xFE; the handlers take
                    // any non-zero Hit as struck.
                    if (flag != 0) r.Hit = layer == 1 ? (byte)0xFF : (byte)0xFE;
                }
            }
            else if (!GroundOff && Ground != null && GroundTable != null && r.Mode != 0)
                CheckGroundSide(r);
            Sprites?.SetOwner(SpritePool.PlayerObjects, s, r.Kind);
            RunSide(s, r);
        }
    }

    /// <summary>The side view's ground check: flag 1 hurts, flag 2 is erased
    /// and hurts, higher flags break a wall where there is water.</summary>
    void CheckGroundSide(ObjectRecord r)
    {
        int column = r.X >> 8;
        if (column >= 128) return;
        // The side view halves Y first: Y 0x5000 gives 0x28 before the scroll is added.
        int row = ((r.Y >> 9) + _offsets.GroundY & 0xFF) >> 2;
        int columnSum = (column + _offsets.GroundX & 0xFC) >> 2;
        int flag = GroundTable![Ground!.EntryAt(columnSum, row) & 0x3FF];
        if (flag == 0) return;
        if (flag > 2)
        {
            // Outside a water stage, or with no wall tiles, flags above 2 leave the object unhurt.
            if (!WaterCamera.HasValue || WallTiles == null) return;
            BreakWall(columnSum, row, flag);
            r.Hit = 0xFF;
            return;
        }
        if (flag == 2) { ErasedTiles.Add((columnSum, row)); Ground.Erase(columnSum, row); }
        r.Hit = 0xFF;
    }

    /// <summary>Rewrites two cells of the wall, starting one to the left
    /// when the wall index is odd, and plays the breaking sound.</summary>
    void BreakWall(int column, int row, int flag)
    {
        int wall = flag - 3;
        int cell = row * 64 + column;
        // Wall indices pair up: flag 3 writes tiles 0 and 1 from its cell, flag 4 the same two
        // from one cell left, so either half rewrites the whole piece. Past column 63 the cell
        // runs on to the next row's column 0.
        if ((wall & 1) != 0) { wall--; cell--; }
        for (int c = 0; c < 2; c++)
        {
            Ground!.Write(cell & 0x3F, cell >> 6, (ushort)WallTiles![wall + c]);
            cell++;
        }
        Sounds.Add(11);
    }

    void RunSide(int s, ObjectRecord r)
    {
        switch (r.Kind)
        {
            case Shot: case Shot6: StepStraightShotSide(r); break;
            case SideShot: StepSideShotSide(r); break;
            case LaserShot: StepLaserShotSide(r); break;
            case SpreadShot: StepSpreadShotSide(r); break;
            case Spark: StepSparkSide(r); break;
            case Bomb:
                if (r.Mode != 0) StepBombSide(r);
                else StepBombTrailSide(r);
                break;
            case Fragment: StepFragmentSide(r); break;
            case Blast: StepBlastSide(s, r); break;
            case WindBeam: StepWindBeam(r); break;
            case ExplosionBomb: StepExplosionBombSide(s, r); break;
            case ClusterBomb: StepClusterBombSide(r); break;
            case Fireball: StepFireballSide(r); break;
            case Orb: StepOrbSide(r); break;
            case Needle: StepNeedleSide(r); break;
            default: throw new NotSupportedException($"side-view player object type ${r.Kind:X2} in slot {s} is not ported");
        }
    }

    /// <summary>The side view's move: the scenery's Y and the object's own
    /// velocity, carrying between the words.</summary>
    int MoveSide(ObjectRecord r, int carry = 0)
    {
        // The side view chains the other way: Y takes the scenery's Y, the carry in and Vy, and
        // its carry goes into X, which takes Vx but no scenery offset.
        int y = r.Y + _offsets.Y + carry;
        int carryOut = (ushort)y + r.Vy + (y >> 16);
        r.Y = (ushort)carryOut;
        int x = r.X + r.Vx + (carryOut >> 16);
        r.X = (ushort)x;
        return x >> 16;
    }

    /// <summary>
    /// The added 0x0800 wraps, so X from 0x9800 to 0xF7FF is past the edge, while 0xF800 to 0xFFFF
    /// is not.
    /// </summary>
    static bool PastRightEdge(ObjectRecord r) => (ushort)(r.X + 0x0800) >= 0xA000;

    void StepStraightShotSide(ObjectRecord r)
    {
        MoveSide(r);
        if (PastRightEdge(r)) { r.Free(); return; }
        if (r.Hit != 0)
        {
            Effects?.Spray(r, false);
            r.Free();
            return;
        }
        Sprites?.DrawSmallFlat(0xDEED, r.X, r.Y, false);
    }

    void StepLaserShotSide(ObjectRecord r)
    {
        MoveSide(r);
        if (PastRightEdge(r) || r.Hit != 0) { r.Free(); return; }
        // (frame << 1) & 12 holds each of four frames two steps: E 0 and 1 give 0, 2 and 3 give 4,
        // up to 12 at 6 and 7.
        int frame = (r.E + 1) & 0xFF;
        r.E = (ushort)(r.E & 0xFF00 | frame);
        Sprites?.DrawFlat(0x879D + ((frame << 1) & 12), r.X, r.Y, PaletteOffset033C);
    }

    void StepSpreadShotSide(ObjectRecord r)
    {
        int y = r.Y + r.Vy;
        r.Y = (ushort)y;
        r.X = (ushort)(r.X + r.Vx + (y >> 16));
        if (OffScreen(r)) { r.Free(); return; }
        if (r.Hit != 0)
        {
            Effects?.Spray(r, false);
            r.Free();
            return;
        }
        Sprites?.DrawCentredFlat(0x87D5 + ((r.A + 8 & 0xF0) >> 2), r.X, r.Y, PaletteOffset033E);
    }

    /// <summary>The side view's copy of the side shot; turned, it runs
    /// forward instead of down.</summary>
    void StepSideShotSide(ObjectRecord r)
    {
        MoveSide(r);
        if (OffScreen(r)) { r.Free(); return; }
        if (r.B != 0)
        {
            Sprites?.DrawSmallFlat(0xDEFD + (r.B & 0xFC), r.X, r.Y, false);
            r.B += 2;
            if (r.B == 0x13) r.Free();
            return;
        }
        if (r.Hit != 0)
        {
            r.B++;
            r.Mode = 0;
            r.Vx = 0;
            r.Vy = 0;
            return;
        }
        if ((r.A & 1) == 0)
        {
            bool below = ProbeGround(r, 8);
            if (!below)
            {
                int count = (r.A >> 8) - 1 & 0xFF;
                r.A = (ushort)(count << 8 | r.A & 0xFF);
                below = count == 0;
            }
            if (!below)
            {
                Sprites?.DrawSmallFlat(0xDEF1, r.X, r.Y, false);
                return;
            }
            r.A = (ushort)(r.A & 0xFF00 | 1);
            r.Vy = 0;
            r.Vx = 0x0400;
        }
        r.E = (ushort)(r.E & 0xFF00 | ((r.E + 1) & 0xFF));
        Sprites?.DrawSmallFlat(0xDEF1 + ((r.E & 1) << 2), r.X, r.Y, false);
    }

    void StepSparkSide(ObjectRecord r)
    {
        MoveSide(r);
        if (OffScreen(r)) { r.Free(); return; }
        switch (r.A)
        {
            case 0:
                if (++r.B == 0x14) { r.Free(); break; }
                Sprites?.DrawSmallFlat(0xDEFD + (r.B & 0x1C), r.X, r.Y, true);
                break;
            case 1: case 2:
                if (++r.B == 0x14) { r.Free(); break; }
                Sprites?.DrawSmallFlat((r.B & 4) + r.C, r.X, r.Y, true);
                break;
            case 3: case 4:
                r.Vx -= 33;
                Sprites?.DrawFirstFlat(r.C, r.X, r.Y);
                break;
            case 5:
                r.Vx -= 25;
                Sprites?.DrawSmallFlat(r.C, r.X, r.Y, false);
                break;
            case 6:
                r.Vy -= 25;
                Sprites?.DrawSmallFlat(r.C, r.X, r.Y, true);
                break;
            default: throw new NotSupportedException($"spark animation {r.A} is not ported");
        }
    }

    void StepBombSide(ObjectRecord r)
    {
        MoveSide(r);
        if (PastRightEdge(r)) { BecomeBlast(r, false); return; }
        if (r.Hit != 0) { BecomeBlast(r, true); return; }
        r.C = (ushort)(r.C + 4 & 0xFF);
        // Here the sine goes into Vy unhalved, and Vx gains 64 each step.
        r.Vy = (ushort)Tables.SineE129[r.C];
        r.Vx += 64;
        Sprites?.DrawCentredFlat(0x8871 + (r.C & 4), r.X, r.Y, PaletteOffset0346);
    }

    void StepBombTrailSide(ObjectRecord r)
    {
        r.A -= 2;
        if ((short)r.A < 0)
        {
            var bomb = Slots[PlayerObjects.SlotOf(r.B)];
            if (bomb.Kind != Bomb) { r.Free(); return; }
            r.X = (ushort)(bomb.X - 0x0400);
            r.Y = bomb.Y;
            r.Vx = 0xFC00;
            r.Vy = 0;
            r.A = 0x0F;
            return;
        }
        int piece = 0x8885 - (r.A & 0x0C);
        int carry = r.X >= r.Vx ? 1 : 0;
        r.X -= r.Vx;
        Sprites?.DrawCentredFlat(piece, r.X, r.Y, PaletteOffset0346, carry);
        MoveSide(r);
        r.X += r.Vx;
        Sprites?.DrawPieceAgainFlat(piece, r.X, r.Y, PaletteOffset0346);
    }

    /// <summary>The side view's blast: a wider jitter in Y, and the shards
    /// start back from the blast by their old velocity.</summary>
    void StepBlastSide(int s, ObjectRecord r)
    {
        if (--r.A == 0) { r.Free(); return; }
        if (r.B == 0) return;
        MoveScenery(r);
        int reserveX = r.X, reserveY = r.Y;
        (ushort X, int Carry) jitter = Jitter(r.X);
        r.X = jitter.X;
        // Y jitters by mask 0x0F00 around 0x0800, twice the top view's range.
        jitter = Jitter(r.Y, 0x0F00, 0x0800);
        r.Y = jitter.X;
        Sprites?.DrawCentredFlat(0x8885, r.X, r.Y, PaletteOffset0346, jitter.Carry);
        r.X = (ushort)reserveX;
        r.Y = (ushort)reserveY;
        for (int k = 1; k <= 5; k++)
        {
            var shard = Slots[s - k];
            if (!shard.IsFree) continue;
            shard.Kind = Fragment;
            shard.Mode = 0x0C06;
            shard.Size = 1;
            shard.Hit = 0;
            shard.X = (ushort)(r.X - shard.Vx);
            shard.Y = r.Y;
            // Unlike the top view, the spread runs 0x20 to 0x5F, never below zero.
            int spread = (_rng.Next() & 0x3F) + 0x20;
            var (vx, vy) = Tables.VelocityE129(spread);
            shard.Vx = (ushort)(vx << 1);
            shard.Vy = (ushort)(vy << 1);
            shard.A = 8;
            return;
        }
    }

    void StepFragmentSide(ObjectRecord r)
    {
        if (--r.A == 0) { r.Free(); return; }
        r.X -= r.Vx;
        int carry = r.Y >= r.Vy ? 1 : 0;
        r.Y -= r.Vy;
        Sprites?.DrawCentredFlat(0x8889, r.X, r.Y, PaletteOffset0346, carry);
        MoveSide(r);
        r.X += r.Vx;
        int sum = r.Y + r.Vy;
        r.Y = (ushort)sum;
        Sprites?.DrawCentredFlat(0x888D, r.X, r.Y, PaletteOffset0346, sum >> 16);
    }

    public Synolor.Core.Player.Ship? Ship { get; set; }
    public Enemies.EnemySystem? Enemies { get; set; }

    /// <summary>Whether fire is held; a held orb keeps circling the ship.</summary>
    public bool FireHeld { get; set; }

    ushort Palette(int weapon) => WeaponTileOffsets[weapon];

    /// <summary>The wind beam: after its delay it draws four pieces along its
    /// path table, relative to the ship, and moves one entry on.</summary>
    void StepWindBeam(ObjectRecord r)
    {
        // X from 0x9000 to 0xE7FF frees the beam; the added 0x1800 keeps X up to 0x1800 left of
        // zero.
        if ((ushort)(r.X + 0x1800) >= 0xA800 || r.Y >= 0xF000) { r.Free(); return; }
        if (r.A != 0) { r.A--; return; }
        var beam = Tables.WindLaser ?? throw new NotSupportedException(
            "the wind laser's path table ($13:8000) is not in the pack");
        ushort palette = Palette(5);
        // Ship must be set; X is rounded down to 0x80 and Y to a whole high byte.
        int originX = Ship!.X & 0xFF80, originY = Ship.Y & 0xFF00;
        for (int piece = 0; piece < 4; piece++)
        {
            // B moves on after piece 0, so the pieces read six-byte records at the old B, B+6,
            // B+12 and B+18: X, Y and frame words, low byte first.
            int address = piece == 0 ? r.B : r.B + 6 * (piece - 1);
            int index = address - MotionTables.WindLaserBase;
            if (index < 0 || index + 6 > beam.Count)
                throw new NotSupportedException($"the wind laser's path read ${address:X4} leaves the pack's copy of bank $13");
            int nextX = (beam[index] | beam[index + 1] << 8) + originX;
            int nextY = (beam[index + 2] | beam[index + 3] << 8) + originY + (nextX >> 16);
            int word = beam[index + 4] | beam[index + 5] << 8;
            // The record ends at piece 3's place, which the next step's edge test sees.
            r.X = (ushort)nextX;
            r.Y = (ushort)nextY;
            // Bit 15 of the frame word picks the routine; the small draw gets it set. 0x130000
            // puts the word in bank 0x13, the path table's bank.
            if ((word & 0x8000) != 0)
                Sprites?.DrawPieceAgainFlat(0x130000 | word, r.X, r.Y, palette);
            else
                Sprites?.DrawPieceSmallFlat(0x130000 | word | 0x8000, r.X, r.Y, palette);
            if (piece == 0) r.B += 6;
        }
    }

    /// <summary>The explosion bomb: flying until hit, then on every other
    /// turn of its countdown it puts a fireball near itself.</summary>
    void StepExplosionBomb(int s, ObjectRecord r)
    {
        MoveWithScenery(r);
        if (r.Y >= 0xF000) { r.Free(); return; }
        if (r.Mode != 0)
        {
            // Vx is cleared, so the explosion drifts only by Vy and the scenery.
            if (r.Hit != 0) { Explode(r); r.Vx = 0; return; }
            r.Vy -= 32;
            int phase = StepCycle(r);
            Draw(r, 0x8839 + ((phase & 2) << 1), DrawRoutine.B37C, Palette(6));
            return;
        }
        // After Explode sets A to 8, turns 7, 5, 3 and 1 each try a fireball, four at most, and 0
        // frees the record.
        if (!ExplosionTurn(r)) return;
        ushort y = r.Y, x = RandomAround(r.X, 0x07FF, 0x0400);
        SpawnFireball(s, x, y);
    }

    static void Explode(ObjectRecord r)
    {
        r.A = 8;
        r.Mode = 0;
        r.Size = 2;
        r.Hit = 0;
    }

    /// <summary>Steps the low byte of E through 0–3.</summary>
    static int StepCycle(ObjectRecord r)
    {
        int phase = (r.E & 0xFF) + 1 & 3;
        r.E = (ushort)(r.E & 0xFF00 | phase);
        return phase;
    }

    /// <summary>Counts the explosion down; true on its odd turns.</summary>
    static bool ExplosionTurn(ObjectRecord r)
    {
        r.A--;
        if (r.A == 0) { r.Free(); return false; }
        return (r.A & 1) != 0;
    }

    /// A random offset around the value.
    ushort RandomAround(ushort value, int mask, int half)
    {
        // With mask 0x07FF and half 0x0400 the offset is -0x400 to 0x3FF and a non-negative one
        // gains 1, so the value moves by -0x400 to -1 or 1 to 0x400, never by zero.
        int offset = (_rng.Next() & mask) - half;
        int carry = offset >= 0 ? 1 : 0;
        return (ushort)(value + (ushort)offset + carry);
    }

    void SpawnFireball(int s, ushort x, ushort y)
    {
        // Slots s to s+5, cut at the pool's end, are tried, s being the bomb itself; with none
        // free no fireball appears.
        int slot = Allocate(s, Math.Min(s + 6, Count) - s);
        if (slot < 0) return;
        var r = Slots[slot];
        r.Kind = Fireball;
        r.Mode = 0x0C06;
        r.Size = 2;
        r.Hit = 0;
        r.X = x;
        r.Y = y;
        r.Vx = 0;
        r.Vy = 0;
        r.A = 0;
    }

    void StepFireball(ObjectRecord r)
    {
        MoveScenery(r);
        // A climbs by 2 to 0x30: 23 drawn steps, the frame moving on every second one.
        r.A += 2;
        if (r.A >= 0x30) { r.Free(); return; }
        Draw(r, 0x8841 + (r.A & 0xFC), DrawRoutine.B37C, Palette(6));
    }

    void StepClusterBomb(ObjectRecord r)
    {
        MoveWithScenery(r);
        if (r.Y >= 0xF000) { r.Free(); return; }
        // B is 0 while falling, 1 just after the burst, 2 on the last step.
        if (r.B != 0)
        {
            if (r.B == 1)
            {
                r.B = 2;
                Sprites?.DrawAllPiecesAgain(0x88D1, r.X, r.Y, Palette(9));
            }
            else
            {
                if ((_clock & 1) == 0) Sprites?.DrawAllPiecesAgain(0x88D5, r.X, r.Y, Palette(9));
                r.Free();
            }
            return;
        }
        if (r.Hit != 0) { Burst(r); Sprites?.DrawAllPiecesAgain(0x88CD, r.X, r.Y, Palette(9)); return; }
        r.Vy += 32;
        Draw(r, ClusterFrame(r), DrawRoutine.B37C, Palette(9));
    }

    /// <summary>The cluster bomb's burst.</summary>
    static void Burst(ObjectRecord r)
    {
        r.Y -= 0x0400;
        r.Mode = 0x140A;
        r.B++;
    }

    /// <summary>The cluster bomb's frame by its fall speed: small, medium,
    /// then a six-step animation.</summary>
    static int ClusterFrame(ObjectRecord r)
    {
        if (r.Vy < 0x180) return 0x88B9;
        if (r.Vy < 0x300) return 0x88BD;
        // A's low byte runs 0 to 5; (phase << 1) & 12 shows three frames, two steps each.
        int phase = (r.A & 0xFF) + 1;
        if (phase >= 6) phase = 0;
        r.A = (ushort)(r.A & 0xFF00 | phase);
        return 0x88C1 + ((phase << 1) & 12);
    }

    /// <summary>The orb circles the ship while fire is held, and once
    /// released flies off on its own.</summary>
    void StepOrb(ObjectRecord r)
    {
        if (r.A == 0)
        {
            if (!FireHeld) Release(r);
            else
            {
                Circle(r, true);
                if (OrbGone(r)) return;
                OrbHeldFrame(r, false);
                return;
            }
        }
        if (OrbGone(r)) return;
        r.B++;
        int piece = 0xE005 + (r.B & 0xC);
        Sprites?.DrawPieceSmall(piece, r.X, r.Y, Palette(10));
        MoveWithScenery(r);
        Sprites?.DrawPieceSmall(piece, r.X, r.Y, Palette(10));
        if (OrbGone(r)) return;
        OrbHeldFrame(r, false);
    }

    /// <summary>
    /// Vx, the angle, picks the flying velocity, and A 1 ends the circling.
    /// </summary>
    void Release(ObjectRecord r)
    {
        (r.Vx, r.Vy) = Tables.VelocityE329(r.Vx);
        r.A = 1;
    }

    /// <summary>The held turn: the angle in Vx and the radius in Vy grow,
    /// and the orb is placed around the ship from the sine table.</summary>
    void Circle(ObjectRecord r, bool halveY)
    {
        // Vx is the angle, 8 a step, 32 steps a turn; Vy's low byte is the radius and wraps after
        // 255.
        r.Vy++;
        r.Vx += 8;
        // The vertical index is 0xC0 ahead, a quarter turn from the horizontal one on a 256-entry
        // circle.
        int vertical = Tables.SineE529[r.Vx + 0xC0 & 0xFF];
        int horizontal = Tables.SineE529[r.Vx & 0xFF] >> 1;
        if (halveY) vertical >>= 1;
        int radius = r.Vy & 0xFF;
        r.X = Around(Ship!.X, horizontal, radius);
        r.Y = Around(Ship.Y, vertical, radius);
    }

    /// <summary>The centre plus or minus the radius times the sine's low
    /// byte, by the sine's sign bit.</summary>
    static ushort Around(ushort centre, int sine, int radius)
    {
        bool negative = ((ushort)sine & 0x8000) != 0;
        // Only the sine's low byte is used, negated when bit 15 is set: sine 0xFFF0 with radius 3
        // gives centre minus 0x30. The product wraps to 16 bits.
        int magnitude = negative ? -(sine & 0xFF) & 0xFF : sine & 0xFF;
        int offset = radius * magnitude;
        return (ushort)(negative ? centre - offset : centre + offset);
    }

    /// Off the screen or struck, the record frees itself.
    static bool OrbGone(ObjectRecord r)
    {
        if (OffScreen(r) || r.Hit != 0) { r.Free(); return true; }
        return false;
    }

    /// The orb's frame: the index wraps from 52 back to 36.
    void OrbHeldFrame(ObjectRecord r, bool flat)
    {
        int phase = r.B + 1;
        // B runs 36 to 51 and wraps, giving frames 0xDFE1 + 0x24 up to + 0x30, four steps each.
        if (phase >= 52) phase = 36;
        r.B = (ushort)phase;
        int piece = 0xDFE1 + (phase & 0x3C);
        if (flat) Sprites?.DrawPieceSmallFlat(piece, r.X, r.Y, Palette(10));
        else Sprites?.DrawPieceSmall(piece, r.X, r.Y, Palette(10));
    }

    /// The needle: when its countdown runs out it aims again.
    void StepNeedle(ObjectRecord r)
    {
        MoveWithScenery(r);
        if (OffScreen(r) || r.Hit != 0) { r.Free(); return; }
        r.A--;
        if (r.A == 0 && !AimNeedle(r, true, (0x9000, 0x40, 0))) return;
        Sprites?.DrawAllPiecesAgain(r.C, r.X, r.Y, Palette(11));
    }

    /// The needle's aim at its target enemy (whose address it holds in B),
    /// or at the given (live, x, y) point when it has none; a dead target
    /// frees it.
    bool AimNeedle(ObjectRecord r, bool halve, (int, int, int) fallback)
    {
        int live, targetX, targetY;
        if (r.B == 0) (live, targetX, targetY) = fallback;
        else
        {
            // B is the enemy's address in pool B, whose records start at 0x15B8 and are this size.
            var target = Enemies!.PoolB.Slots[(r.B - 0x15B8) / RecordSize];
            // A Mode of 0 counts as dead; with B 0 the point's first value is tested instead.
            live = target.Mode;
            targetX = target.X >> 8;
            targetY = target.Y >> 8;
        }
        if (live == 0) { r.Free(); return false; }
        int recordX = r.X >> 8, recordY = r.Y >> 8;
        if (halve) { recordX >>= 1; recordY >>= 1; targetX >>= 1; targetY >>= 1; }
        int angle = Enemies!.Angle(recordX, recordY, targetX, targetY);
        var (vx, vy) = Tables.VelocityBBAE(angle);
        r.Vx = (ushort)(vx << 3);
        r.Vy = (ushort)(vy << 3);
        // The angle plus 8 plus bit 13 of the second component, masked to 0xF0: angle 0x27 gives
        // frame 0x8D21, and 0xF9 wraps to 0x8D19.
        r.C = NeedleFrame(angle, (vy >> 13) & 1);
        return true;
    }

    /// The needle's frame: the angle rounded to one of sixteen four-byte frames.
    public static ushort NeedleFrame(int angle, int carry) =>
        (ushort)(0x8D19 + ((angle + 8 + carry & 0xF0) >> 2));

    void StepExplosionBombSide(int s, ObjectRecord r)
    {
        MoveSide(r);
        if (OffScreen(r)) { r.Free(); return; }
        if (r.Mode != 0)
        {
            if (r.Hit != 0) { Explode(r); r.Vy = 0; return; }
            r.Vx += 32;
            int phase = StepCycle(r);
            Sprites?.DrawCentredFlat(0x8839 + ((phase & 2) << 1), r.X, r.Y, Palette(6));
            return;
        }
        if (!ExplosionTurn(r)) return;
        ushort x = r.X, y = RandomAround(r.Y, 0x0FFF, 0x0800);
        SpawnFireball(s, x, y);
    }

    void StepFireballSide(ObjectRecord r)
    {
        MoveScenery(r);
        if (OffScreen(r)) { r.Free(); return; }
        r.A += 2;
        if (r.A >= 0x30) { r.Free(); return; }
        Sprites?.DrawCentredFlat(0x8841 + (r.A & 0xFC), r.X, r.Y, Palette(6));
    }

    void StepNeedleSide(ObjectRecord r)
    {
        MoveSide(r);
        if (OffScreen(r) || r.Hit != 0) { r.Free(); return; }
        r.A--;
        if (r.A == 0 && !AimNeedle(r, false, (0xFFFF, 144, 112))) return;
        Sprites?.DrawFlat(r.C, r.X, r.Y, Palette(11));
    }

    void StepClusterBombSide(ObjectRecord r)
    {
        MoveSide(r);
        if (r.Y >= 0xF000) { r.Free(); return; }
        if (r.B != 0)
        {
            if (r.B == 1) { r.B = 2; Sprites?.DrawFlat(0x88D1, r.X, r.Y, Palette(9)); }
            else { Sprites?.DrawFlat(0x88D5, r.X, r.Y, Palette(9)); r.Free(); }
            return;
        }
        if (r.Hit != 0) { Burst(r); Sprites?.DrawFlat(0x88CD, r.X, r.Y, Palette(9)); return; }
        r.Vy += 64;
        Sprites?.DrawCentredFlat(ClusterFrame(r), r.X, r.Y, Palette(9));
    }

    void StepOrbSide(ObjectRecord r)
    {
        if (r.A == 0)
        {
            if (!FireHeld) Release(r);
            else
            {
                Circle(r, false);
                if (OrbGone(r)) return;
                OrbHeldFrame(r, true);
                return;
            }
        }
        if (OrbGone(r)) return;
        r.B++;
        int piece = 0xE005 + (r.B & 0xC);
        Sprites?.DrawPieceSmallFlat(piece, r.X, r.Y, Palette(10));
        MoveSide(r);
        Sprites?.DrawPieceSmallFlat(piece, r.X, r.Y, Palette(10));
    }
}
