/*
 * Runs the per-frame update of two fixed object pools: pool A holds bullets and pool B holds
 * enemies and their explosions. StepBullets and StepEnemies walk the slots in order and look up
 * each record's Kind in a handler table. A record is freed when its handler returns After.Free,
 * and kinds with no usable handler go to the StandIn callback. Script records enter through
 * Create, which dispatches to the registered inits. Shared helpers cover spawning and placement,
 * difficulty-scaled hit points, damage, death explosions, aimed fire, table-driven angles, ground
 * lookups and movement with scenery offsets. The byte-stream decoders do not draw directly; they
 * append to lists and buffers that the caller reads, and UseSideView swaps the explosion handlers
 * before stepping.
 */
using System;
using System.Collections.Generic;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies;

public sealed class EnemySystem
{
    /// <summary>
    /// First value and slot count passed to the two ObjectPool constructors; pool A gets 32 slots
    /// and pool B gets 28.
    /// </summary>
    public const int PoolAFirst = 4792;
    public const int PoolACount = 32;
    public const int PoolBFirst = 5560;
    public const int PoolBCount = 28;

    public const int SoundQueueReset = -1;
    /// <summary>
    /// Top-view explosion kinds, registered in the constructor. UseSideView replaces them with the
    /// kinds one lower, so code should go through Explosion() rather than using these values
    /// directly.
    /// </summary>
    public const ushort SmallExplosion = 18;
    public const ushort BurstExplosion = 20;
    public const ushort LargeExplosion = 22;
    /// <summary>
    /// Each base is subtracted from a stream address to give an index into the matching data table,
    /// so an address equal to PictureBase reads byte 0 of "finalBossPicture".
    /// </summary>
    const int PictureBase = 0x0000F318;
    const int HullPiecesBase = 0x0000F199;
    const int TileStreamBase = 0x0000F9F5;
    const int Mode7PictureBase = 0x0000F750;
    /// <summary>
    /// Kind values given to aimed bullets in pool A by Fire and Spread; the side-view value is used
    /// whenever SideView is set.
    /// </summary>
    public const ushort AimedBullet = 2;
    public const ushort AimedBulletSide = 1;

    readonly EnemyData _data;
    readonly MotionTables _tables;
    readonly Rng _rng;
    readonly SceneryOffsets _offsets;

    /// <summary>
    /// Registers the handlers this class implements itself: the three top-view explosions, the
    /// shockwave (166) and fire (102). Every other kind arrives through RegisterEnemy,
    /// RegisterBullet and RegisterInit.
    /// </summary>
    public EnemySystem(EnemyData data, MotionTables tables, Rng rng, SceneryOffsets offsets, Score score, Player.Ship ship)
    {
        _data = data;
        _tables = tables;
        _rng = rng;
        _offsets = offsets;
        Score = score;
        Ship = ship;
        _enemyHandlers[SmallExplosion] = StepSmallExplosion;
        _enemyHandlers[BurstExplosion] = StepBurstExplosion;
        _enemyHandlers[LargeExplosion] = StepLargeExplosion;
        _enemyHandlers[166] = StepShockwave;
        _enemyHandlers[102] = StepFire;
    }

    /// <summary>Switches the three explosion kinds to their sideways versions (17, 19 and 21).</summary>
    public bool SideView { get; private set; }

    /// <summary>
    /// Nothing in the class sets SideView back to false, so the switch is one-way. The shockwave
    /// and fire handlers stay registered and test SideView themselves.
    /// </summary>
    public void UseSideView()
    {
        SideView = true;
        _enemyHandlers.Remove(SmallExplosion);
        _enemyHandlers.Remove(BurstExplosion);
        _enemyHandlers.Remove(LargeExplosion);
        _enemyHandlers[17] = StepSmallExplosionSide;
        _enemyHandlers[19] = StepBurstExplosionSide;
        _enemyHandlers[21] = StepLargeExplosionSide;
    }

    /// <summary>The sideways explosion kinds are numbered one below the top-view ones.</summary>
    public ushort Explosion(ushort topViewType) =>
        SideView ? (ushort)(topViewType - 1) : topViewType;

    /// <summary>
    /// Pool A holds bullets and pool B holds enemies, explosions, fire and shockwaves. Handlers
    /// often allocate into pool B while StepEnemies is walking it.
    /// </summary>
    public ObjectPool PoolA { get; } = new(PoolAFirst, PoolACount);
    public ObjectPool PoolB { get; } = new(PoolBFirst, PoolBCount);

    /// <summary>
    /// Read by ScaleHitPoints, Fire and Spread; any value of 3 or more, and any negative value in
    /// the switches, takes the hardest branch.
    /// </summary>
    public int Difficulty { get; set; } = 1;

    /// <summary>
    /// The pool is compared by reference: pool A uses the bullet table and any other pool uses the
    /// enemy table.
    /// </summary>
    public bool IsPorted(ObjectPool pool, int type) =>
        (pool == PoolA ? _bulletHandlers : _enemyHandlers).ContainsKey(type);

    /// <summary>
    /// Optional per-type predicates over an enemy's state, which is the high byte of A, registered
    /// with RegisterParts.
    /// </summary>
    readonly Dictionary<int, Func<int, bool>> _portedStates = new();

    public bool IsPorted(ObjectPool pool, int type, int state)
    {
        // Bullets only need a handler. An enemy type also needs its predicate, if it has one, to
        // accept the state; without a predicate every state counts as handled.
        return IsPorted(pool, type)
            && (pool == PoolA || !_portedStates.TryGetValue(type, out var ported) || ported(state));
    }

    public bool IsInitPorted(int type) => _inits.ContainsKey(type);
    /// <summary>
    /// These output lists only grow inside this class; entries are appended for whoever reads them
    /// afterwards.
    /// </summary>
    public List<(int, int, int)> PaletteCopies { get; } = new();
    public List<(int Source, int Destination, ushort Word)> TileWrites { get; } = new();
    public List<(int List, int Weight)> PaletteBlends { get; } = new();
    public PaletteBuffer Palette { get; } = new();
    public List<(int Source, int Destination)> TilemapPieces { get; } = new();

    public List<(int Address, ushort Value)> PictureWrites { get; } = new();
    public void ResetPointers()
    {
        PoolA.ResetPointer();
        PoolB.ResetPointer();
    }

    public void StepBullets() => StepPool(PoolA, _bulletHandlers, 0);

    public int MainScreen { get; set; } = 23;

    public ushort[] BandTable { get; } = new ushort[33];

    public List<(int Address, ushort Value)> BandTileWrites { get; } = new();
    public List<(int List, int Clock)> PaletteGlows { get; } = new();
    public List<int> Sounds { get; } = new();
    public void StepEnemies() => StepPool(PoolB, _enemyHandlers, 16);

    /// <summary>
    /// firstType lets StepEnemies skip pool-B records whose kind is below 16 without even reaching
    /// StandIn. Slots are visited by index, so a record that a handler allocates at a higher index
    /// in the same pool is stepped in the same pass.
    /// </summary>
    void StepPool(ObjectPool pool, Dictionary<int, ObjectHandler> handlers, int firstType)
    {
        for (int slot = 0; slot < pool.Count; slot++)
        {
            var record = pool.Slots[slot];
            if (record.IsFree || record.Kind < firstType) continue;
            Sprites?.SetOwner(pool == PoolA ? SpritePool.Bullets : SpritePool.Enemies, slot, record.Kind);
            // A handler is run only when it exists and IsPorted also accepts the state in A's high
            // byte. Otherwise the slot goes to StandIn, so a registered enemy in an unaccepted
            // state is not run here.
            if (handlers.TryGetValue(record.Kind, out var handle) && IsPorted(pool, record.Kind, record.A >> 8))
            {
                if (handle(slot, record) == After.Free)
                {
                    record.Free();
                }
            }
            else
            {
                StandIn?.Invoke(pool, slot);
            }
        }
    }

    public Score Score { get; }

    public Player.Ship Ship { get; }

    public SpriteList? Sprites { get; set; }

    readonly Dictionary<int, ObjectInit> _inits = new();

    public void RegisterInit(int type, ObjectInit init) => _inits[type] = init;

    /// <summary>
    /// An unknown record type is passed to StandInInit, and nothing happens if that is null.
    /// </summary>
    public void Create(ScriptRecord record)
    {
        if (_inits.TryGetValue(record.Type, out var init))
        {
            init(record);
        }
        else
        {
            StandInInit?.Invoke(record);
        }
    }

    public EnemyData Data => _data;
    public MotionTables Tables => _tables;
    public Rng Rng => _rng;
    public SceneryOffsets Offsets => _offsets;

    public ushort Clock { get; set; }

    public IGroundTiles? Ground { get; set; }
    public IReadOnlyList<byte>? GroundTable { get; set; }
    public int StageIndex { get; set; }

    public int PadDirections { get; set; }

    public int PadWord { get; set; }
    public int FireButton { get; set; }

    public int SecondFireButton { get; set; }

    /// <summary>
    /// The list records the weight masked to 7 bits, but Palette.Blend gets the full weight. Table
    /// names use the list in four hex digits, so list 0x1A reads "blend001A" and
    /// "blend001AColours". Scratch9A and Scratch94 receive the blend result and the palette's
    /// SourceEnd.
    /// </summary>
    public void Blend(int list, int weight)
    {
        PaletteBlends.Add((list, weight & 127));
        Scratch9A = Palette.Blend(_data.Table($"blend{list:X4}"), _data.Table($"blend{list:X4}Colours"), weight);
        Scratch94 = (ushort)Palette.SourceEnd;
    }

    /// <summary>
    /// The full clock is logged in PaletteGlows, while the palette sees only its low 8 bits.
    /// </summary>
    public void Glow(int list, int clock)
    {
        PaletteGlows.Add((list, clock));
        Palette.Glow(_data.Table($"glow{list:X4}"), _data.Table($"glow{list:X4}Colours"), clock & 255);
    }

    /// <summary>Draws a picture record list: a count byte, 255 to skip a row, 0 to end; a
    /// leading word below 256 is an offset into the row.</summary>
    public void DrawPicture(int source, int destination)
    {
        // The source and destination are logged before decoding. Rows are 32 words apart, and the
        // count byte includes the two offset bytes when an offset is present. Example: bytes 6, 4,
        // 0, 0x11, 0x22, 0x33, 0x44, 0 at destination D give offset 4, so count drops to 4. That
        // writes 0x2211 at D+4 and 0x4433 at D+5, after which the next row at D+32 reads 0 and
        // ends.
        TilemapPieces.Add((source, destination));
        var bytes = _data.Table("finalBossPicture");
        int Byte(int address) => bytes[address - PictureBase];
        int at = source;
        int row = destination;
        while (true)
        {
            int count = Byte(at++);
            if (count == 0) return;
            if (count != 255)
            {
                int target = row;
                // This word is read before the count test. When it is 256 or more it is not an
                // offset, and it is drawn as the first tile word with count unchanged.
                int offset = Byte(at) | Byte(at + 1) << 8;
                // Scratch94 is left holding the start address of the last row that drew anything.
                Scratch94 = (ushort)row;
                if (offset < 256)
                {
                    target += offset;
                    count -= 2;
                    at += 2;
                }
                for (int i = 0; i < count / 2; i++)
                {
                    // The + binds before &, so target + i wraps at 16 bits.
                    PictureWrites.Add((target + i & 0xFFFF, (ushort)(Byte(at + 2 * i) | Byte(at + 2 * i + 1) << 8)));
                }
                at += count;
            }
            row += 32;
        }
    }

    /// <summary>
    /// Uses the same record format as DrawPicture. Words go to HullPictureWrites[layer], wrapped at
    /// 12 bits, so layer must be 0 or 1. Scratch94 carries the layer in bits 12 and up.
    /// </summary>
    public void DrawHullPiece(int layer, int source, int destination)
    {
        var bytes = _data.Table("hullPieces");
        int Byte(int address) => bytes[address - HullPiecesBase];
        int at = source;
        int row = destination;
        while (true)
        {
            int count = Byte(at++);
            if (count == 0) return;
            if (count != 255)
            {
                int target = row;
                int offset = Byte(at) | Byte(at + 1) << 8;
                Scratch94 = (ushort)(row + (layer << 12));
                if (offset < 256)
                {
                    target += offset;
                    count -= 2;
                    at += 2;
                }
                for (int i = 0; i < count / 2; i++)
                {
                    HullPictureWrites[layer].Add((target + i & 0xFFF, (ushort)(Byte(at + 2 * i) | Byte(at + 2 * i + 1) << 8)));
                }
                at += count;
            }
            row += 32;
        }
    }

    /// <summary>
    /// Returns the little-endian word at a hull-piece stream address.
    /// </summary>
    public int HullPieceWord(int address)
    {
        var bytes = _data.Table("hullPieces");
        return bytes[address - HullPiecesBase] | bytes[address - HullPiecesBase + 1] << 8;
    }

    /// <summary>
    /// Reads the little-endian word at 0xF1F9 plus half of bits, so bits 6 reads the word three
    /// bytes past 0xF1F9.
    /// </summary>
    public int HullPiece(int bits)
    {
        var bytes = _data.Table("hullPieces");
        int at = (bits >> 1) + 0xF1F9 - HullPiecesBase;
        return bytes[at] | bytes[at + 1] << 8;
    }

    public int TileStreamWord(int address)
    {
        var bytes = _data.Table("tiles1D");
        return bytes[address - TileStreamBase] | bytes[address - TileStreamBase + 1] << 8;
    }

    /// <summary>
    /// The stream holds little-endian words. 255 ends it; 254 is followed by a single offset byte
    /// that starts a new row relative to the previous row start; any other word is written at the
    /// next address. Example: with rowStart 0x0400, the sequence 254, 0, 0x20 moves both rowStart
    /// and current to 0x0420.
    /// </summary>
    public void DrawTileStream(int pointer, int address)
    {
        var bytes = _data.Table("tiles1D");
        int Byte(int at) => bytes[at - TileStreamBase];
        int read = pointer;
        int rowStart = address;
        int current = address;
        while (true)
        {
            int word = Byte(read) | Byte(read + 1) << 8;
            read += 2;
            if (word == 255) return;
            if (word == 254)
            {
                int target = Byte(read++) + rowStart & 0xFFFF;
                // A target with bit 11 set keeps only its low 8 bits.
                if ((target & 2048) != 0) target &= 255;
                rowStart = current = target;
            }
            else
            {
                PictureWrites.Add((current & 0xFFFF, (ushort)word));
                current++;
            }
        }
    }

    /// <summary>
    /// Copies raw bytes, with no offset word, into map. Rows are 128 bytes apart and the address
    /// wraps at 16384, so map must hold at least 16384 bytes. A count of 255 only moves down a row.
    /// </summary>
    public void DrawMode7Piece(byte[] map, int source, int destination)
    {
        var bytes = _data.Table("stage2BossPicture");
        int Byte(int address) => bytes[address - Mode7PictureBase];
        int at = source;
        int row = destination;
        while (true)
        {
            int count = Byte(at++);
            if (count == 0) return;
            if (count != 255)
            {
                Scratch94 = (ushort)row;
                for (int i = 0; i < count; i++)
                {
                    map[row + i & 16383] = (byte)Byte(at + i);
                }
                at += count;
            }
            row += 128;
        }
    }

    public ushort Scratch9A { get; set; }
    public ushort Scratch94 { get; set; }

    /// <summary>
    /// Encodes a list as a negative number below -65535: list 3 gives -65539, so it cannot collide
    /// with an ordinary sound number.
    /// </summary>
    public static int SoundLoadDeferred(int list) => -65536 - list;

    /// <summary>
    /// Zero stays zero. Difficulty 0 removes a quarter, rounding the quarter down, 2 adds a quarter
    /// and 3 or more adds a half. The result is raised to at least 1 and capped at 255 to fit the
    /// byte Size field. Examples: 3 at difficulty 0 gives 3 - 0 = 3, and 200 at difficulty 3 gives
    /// 300, capped to 255.
    /// </summary>
    public int ScaleHitPoints(int hitPoints)
    {
        if (hitPoints == 0) return 0;
        int scaled = Difficulty switch
        {
            0 => hitPoints - (hitPoints >> 2),
            1 => hitPoints,
            2 => hitPoints + (hitPoints >> 2),
            _ => hitPoints + (hitPoints >> 1),
        };
        return scaled == 0 ? 1 : Math.Min(scaled, 255);
    }

    /// <summary>
    /// Returns -1 without side effects when pool B is full. Otherwise it fills the record from the
    /// kind's entry in Data.Kinds and returns the slot, even when placement mode 7 leaves Kind
    /// unset.
    /// </summary>
    public int CreateOfKind(int kind, ScriptRecord record)
    {
        int slot = PoolB.Allocate();
        if (slot < 0) return -1;

        var r = PoolB.Slots[slot];
        var c = _data.Kinds[kind];
        // Mode packs the half width in the low byte and the half height in the high byte.
        r.Mode = (ushort)(c.HalfWidth | c.HalfHeight << 8);
        r.Size = (byte)ScaleHitPoints(c.HitPoints);
        r.Hit = 0;
        Place(r, c.Placement, record);
        return slot;
    }

    void Place(ObjectRecord r, int mode, ScriptRecord record)
    {
        // The position word takes the record type as its low byte and the argument's low byte as
        // its high byte. Type 0x30 with argument 0x1240 gives 0x4030.
        ushort position = (ushort)(record.Type | (record.Argument & 0xFF) << 8);
        int argument = record.Argument & 0xFF;
        switch (mode)
        {
            case 1: // X = the word, Y = 0, heading down.
                r.X = position;
                r.Y = 0;
                Velocity(r, 0, 128);
                break;
            // Only the velocity is set; X and Y keep whatever the slot already held.
            case 2:
                Velocity(r, 0, 256);
                break;
            case 3:
            case 6:
                r.X = 32768;
                r.Y = position;
                break;
            case 4: // Toward the ship.
                r.X = 32768;
                r.Y = position;
                Velocity(r, Tables.VelocityBBAE(Angle(r.X >> 8, r.Y >> 8, Ship.X >> 8, Ship.Y >> 8)));
                break;
            case 5: // From the right edge, heading left.
                r.Vx = 0xFF40;
                r.Vy = 0;
                r.X = 32768;
                r.Y = position;
                break;
            case 7: // Refused; nothing is placed.
                return;
            case 8:
                // Converts the argument to a position relative to the scroll, then swaps the bytes
                // so the pixel lands in X's high byte. Example: argument 0x50 with ScrollPixels
                // 0x20 gives (0xA0 - 0x20) >> 1 = 0x40, so X = 0x4000, which is pixel 64.
                int d = (2 * argument - ScrollPixels & 0xFFFF) >> 1;
                var full = (ushort)(((d & 0xFF) << 8) | (int)((uint)d >> 8));
                r.X = full;
                r.Y = 0;
                Velocity(r, 0, 128);
                break;
            case 9:
                int d2 = (2 * argument - ScrollPixels & 0xFFFF) >> 1;
                var full2 = (ushort)(((d2 & 0xFF) << 8) | (int)((uint)d2 >> 8));
                // Same as mode 8, but X is masked to 0x7F00, which drops the swapped-in low byte
                // and the top pixel bit, so X stays below pixel 128.
                r.X = (ushort)(full2 & 0x7F00);
                r.Y = 0;
                Velocity(r, 0, 128);
                break;
            case 10:
                // Uses the whole 16-bit Argument and ScrollPosition. Y gets the byte-swapped
                // result, and E gets Y's low bit, which is bit 8 of d. For example, d = 0x0180
                // gives Y = 0x8001 and E = 1.
                int d3 = (2 * record.Argument - ScrollPosition & 0xFFFF) >> 1;
                r.X = 32768;
                r.Y = (ushort)(((d3 & 0xFF) << 8) | (int)((uint)d3 >> 8));
                r.E = (ushort)(r.Y & 1);
                break;
            default:
                throw new NotSupportedException($"placement mode {mode}");
        }
        r.Kind = (ushort)record.Type;
    }

    static void Velocity(ObjectRecord r, ushort vx, ushort vy)
    {
        r.Vx = vx;
        r.Vy = vy;
    }

    static void Velocity(ObjectRecord r, (ushort X, ushort Y) v)
    {
        r.Vx = v.X;
        r.Vy = v.Y;
    }

    /// <summary>The record's strength goes down by the stored shot strength, and the object
    /// dies when no strength is left.</summary>
    public static bool TakeDamage(ObjectRecord r)
    {
        // Returns false at once when nothing hit the record this frame. Size is a byte, so an
        // overkill wraps: Size 3 with Hit 5 leaves 254, but the call still reports a death. Hit is
        // cleared in every other case.
        if (r.Hit == 0) return false;
        bool died = r.Hit >= r.Size;
        r.Size = (byte)(r.Size - r.Hit);
        r.Hit = 0;
        return died;
    }

    /// <summary>An extra life brings the life icons back.</summary>
    public void AddScore(int bcd)
    {
        // A positive result from Score.Add is taken as an extra life, which also plays sound 75.
        if (Score.Add(bcd) > 0)
        {
            Ship.Lives++;
            Ship.DrawLives();
            Sounds.Add(75);
        }
    }

    /// <summary>
    /// The death entry supplies the score, an optional sound that indexes DeathSounds, and an
    /// explosion byte. Bit 7 of that byte fires a last aimed shot, but only when bit 7 of Rank is
    /// also set; the low 7 bits choose the Explode kind.
    /// </summary>
    public After Die(int slot, ObjectRecord r)
    {
        var death = _data.DeathOf(r.Kind);
        AddScore(death.Score);
        if (death.Sound != 0) Sounds.Add(_data.DeathSounds[death.Sound]);
        if ((death.Explosion & 0x80) != 0 && (Rank & 0x80) != 0) Fire(r);
        return this.Explode(r, death.Explosion & 0x7F);
    }

    /// <summary>
    /// Kinds 1-3, 7 and 9 turn this record into the explosion, and Vx holds the frame timer. Kinds
    /// 4-6 leave the record alone and spawn a separate explosion in pool B, or nothing when the
    /// pool is full. Kind 0 changes nothing, and unknown kinds throw.
    /// </summary>
    public After Explode(ObjectRecord r, int kind)
    {
        switch (kind)
        {
            case 0:
                return After.Keep;
            case 1:
                // The small explosion lasts 28 frames.
                Become(r, Explosion(SmallExplosion), 28);
                return After.Keep;
            case 2:
                Become(r, Explosion(BurstExplosion), 20);
                // Each burst piece gets its own random offset from the centre, decoded in
                // StepBurstExplosion.
                r.B = BurstOffset();
                r.C = BurstOffset();
                r.D = BurstOffset();
                return After.Keep;
            case 3:
                Become(r, Explosion(LargeExplosion), 24);
                return After.Keep;
            case 4: // Small explosion where it died, 28 frames.
            {
                int s = PoolB.Allocate();
                if (s >= 0)
                {
                    var b = PoolB.Slots[s];
                    b.Kind = Explosion(SmallExplosion);
                    b.Mode = 0;
                    b.X = r.X;
                    b.Y = r.Y;
                    b.Vx = 28;
                }
                return After.Keep;
            }
            case 5: // Burst where it died, 20 frames.
            {
                int s = PoolB.Allocate();
                if (s >= 0)
                {
                    var b = PoolB.Slots[s];
                    b.Kind = Explosion(BurstExplosion);
                    b.Mode = 0;
                    b.X = r.X;
                    b.Y = r.Y;
                    b.Vx = 20;
                    b.B = BurstOffset();
                    b.C = BurstOffset();
                    b.D = BurstOffset();
                }
                return After.Keep;
            }
            case 8: // Wide burst, plus a burst where it died.
                // The record becomes a wide-spread burst, and falling through to kind 5 adds a
                // second, normally spread burst at the same point.
                Become(r, Explosion(BurstExplosion), 20);
                r.B = WideBurstOffset();
                r.C = WideBurstOffset();
                r.D = WideBurstOffset();
                return Explode(r, 5);
            case 7:
                // These kinds are picked from SideView directly instead of through Explosion().
                Become(r, (ushort)(SideView ? 147 : 148), 5);
                r.B = BurstOffset();
                r.C = BurstOffset();
                r.D = BurstOffset();
                return After.Keep;
            case 9:
                Become(r, (ushort)(SideView ? 187 : 188), 24);
                return After.Keep;
            case 6: // Large explosion where it died, 24 frames.
            {
                int s = PoolB.Allocate();
                if (s >= 0)
                {
                    var b = PoolB.Slots[s];
                    b.Kind = Explosion(LargeExplosion);
                    b.Mode = 0;
                    b.X = r.X;
                    b.Y = r.Y;
                    b.Vx = 24;
                }
                return After.Keep;
            }
            default:
                throw new NotSupportedException($"explosion kind {kind} ($02:BCA9)");
        }
    }

    /// <summary>
    /// Uses kind 22 directly, not Explosion(), so SideView does not change the kind it sets.
    /// </summary>
    public static void Explode(ObjectRecord r)
    {
        Become(r, LargeExplosion, 24);
    }

    public int Rank { get; set; }

    /// <summary>
    /// The low byte is always 0xF8-0xFF and the high byte 0xF0-0xFF. Read as signed pixel offsets,
    /// that is -8 to -1 in X and -16 to -1 in Y.
    /// </summary>
    public ushort BurstOffset() => (ushort)((_rng.Next() & 0x0F07) | 0xF0F8);

    /// <summary>
    /// The mask is added, not ORed, so the low byte can carry into the high byte. A masked value of
    /// 0x0008 gives 0xE900: X offset 0 and a high byte of 0xE9.
    /// </summary>
    ushort WideBurstOffset() => (ushort)((_rng.Next() & 0x1F0F) + 0xE8F8);

    /// <summary>
    /// Mode 0 and the timer in Vx are what the explosion step methods expect.
    /// </summary>
    static void Become(ObjectRecord r, ushort type, ushort timer)
    {
        r.Kind = type;
        r.Mode = 0;
        r.Vx = timer;
    }

    readonly Dictionary<int, ObjectHandler> _bulletHandlers = new();
    readonly Dictionary<int, ObjectHandler> _enemyHandlers = new();

    public void RegisterEnemy(int type, ObjectHandler handler) => _enemyHandlers[type] = handler;
    public void RegisterBullet(int type, ObjectHandler handler) => _bulletHandlers[type] = handler;

    public Stage6Camera? Camera6 { get; set; }

    public Action<ObjectPool, int>? StandIn { get; set; }

    public Action<ScriptRecord>? StandInInit { get; set; }

    public ushort ScrollPixels { get; set; }

    public ushort ScrollPosition { get; set; }
    public ushort ScrollHalf { get; set; }
    public Stage.StageScroll? Scroll { get; set; }
    public Stage.HorizontalScroll? HScroll { get; set; }

    public Stage.ScriptReader? Script { get; set; }

    public bool Bg1Flat { get; set; }

    public List<(int Address, ushort Value)>[] HullPictureWrites { get; } = [[], []];

    public EffectList? Effects { get; set; }

    public PlayerObjects? Players { get; set; }

    public SideViewPicture? Picture { get; set; }

    public SideViewGround? SideGround { get; set; }

    public HullGround? Hull { get; set; }

    public void RegisterParts(int type, Func<int, bool> ported) => _portedStates[type] = ported;

    public int SectionMode { get; set; } = 0;

    public int Shade { get; set; } = 0;

    /// <summary>
    /// Converts to 4-pixel ground cells after adding the scenery offsets, keeps 10 bits of the tile
    /// entry and looks it up in GroundTable. Example: Y pixel 64 with GroundY 10 gives row 74
    /// &gt;&gt; 2 = 18, and X pixel 0x21 with GroundX 3 gives 0x24 &gt;&gt; 2 = 9. Returns 0 when
    /// no ground is attached.
    /// </summary>
    public int GroundAt(ObjectRecord r)
    {
        if (Ground is null || GroundTable is null) return 0;
        int tileY = ((r.Y >> 8) + _offsets.GroundY & 255) >> 2;
        int tileX = ((r.X >> 8) + _offsets.GroundX & 0xFC) >> 2;
        return GroundTable[Ground.EntryAt(tileX, tileY) & 0x3FF];
    }

    /// <summary>
    /// Multiplies a, read as signed, by the low 7 bits of b and divides by 256. So 0x0200 with b 64
    /// gives 128, and 0xFF00 with b 64 gives 0xFFC0, which is -64.
    /// </summary>
    public static ushort Multiply(ushort a, int b) => (ushort)(((short)a * (b & 127)) >> 8);

    /// <summary>
    /// Produces a 0-255 direction from point 1 to point 2 using 8-bit wrapped differences. Equal
    /// points return 192 because the vertical test comes first.
    /// </summary>
    public int Angle(int x1, int y1, int x2, int y2)
    {
        int b = 0;
        int vertical = y2 - y1 & 255;
        if (vertical == 0)
        {
            return x1 < x2 ? 64 : 192;
        }

        if ((vertical & 128) != 0)
        {
            vertical = -vertical & 255;
            b++; // The upper half of the circle.
        }

        int horizontal = x2 - x1 & 255;
        if (horizontal == 0)
        {
            // This test compares the raw y values, not the wrapped difference.
            return y2 < y1 ? 0 : 128; // Straight down or up.
        }

        if ((horizontal & 128) != 0)
        {
            horizontal = -horizontal & 255;
            b += 2; // The left half of the circle.
        }

        // The octant index is doubled, then gets 1 added when the vertical difference is larger.
        // Step is the smaller difference over the larger one in 1/32 units, capped at 31. Example:
        // horizontal 64 and vertical 16 give (16 << 8) / 64 / 8 = 8.
        int step;
        if (horizontal == vertical)
        {
            b *= 2;
            step = 31;
        }
        else if (horizontal > vertical)
        {
            b *= 2;
            step = (vertical << 8) / horizontal / 8 & 31;
        }
        else
        {
            b = b * 2 + 1;
            step = (horizontal << 8) / vertical / 8 & 31;
        }

        int anglePair = _data.Angles[b];
        int baseAngle = anglePair << 1 & 255;
        // Bit 7 of the table entry makes the step count down from base + 31 instead of up from
        // base.
        return (anglePair & 128) != 0 ? baseAngle - step + 31 & 255 : baseAngle + step & 255;
    }

    /// <summary>
    /// Aims at a point 8 pixels above the ship, so the ship's Y pixel minus 8.
    /// </summary>
    public int AngleToShip(ObjectRecord r) =>
        Angle(r.X >> 8, r.Y >> 8, Ship.X >> 8, (Ship.Y >> 8) - 8 & 255);

    public int MaybeFire(ObjectRecord e)
    {
        // The shot happens only when the masked random value is below Rank >> 4. The mask is 0xFFF
        // when Rank's low two bits are 0, and 0x3FF when they are 3. So Rank 0x43 fires with a
        // chance of 4 in 1024, and Rank 0x40 with a chance of 4 in 4096. Returns 1 when no shot is
        // tried.
        int threshold = Rank >> 4; int mask = (3 - (Rank & 3)) * 4 << 8 | 0x3FF;
        ushort dealt = _rng.Next(); dealt = (ushort)((dealt << 8) | (int)((uint)dealt >> 8));
        if ((dealt & mask) >= threshold) return 1;
        return Fire(e);
    }

    /// <summary>
    /// Returns 0 when the enemy is too close to shoot, 1 when the top-view easy level refuses or
    /// pool A is full, and otherwise the aim flag. Near is true when a - l - 1 + borrowCarry falls
    /// in [-half, half). With no borrow that is a - l in [-half + 1, half]. At difficulty 1 the box
    /// is 16 pixels in X and 32 pixels in Y.
    /// </summary>
    public int Fire(ObjectRecord e, int borrowCarry = 0, int? aim = null)
    {
        bool Near(int a, int l, int half) =>
            (ushort)(a - l - 1 + borrowCarry + half) < 2 * half;
        int x = e.X, y = e.Y;
        switch (Difficulty)
        {
            case 0:
                if (SideView)
                {
                    // On the easiest side-view level, enemies to the left of the ship never shoot,
                    // and the closeness box is tested inline without borrowCarry.
                    if (e.X < Ship.X) return 0;
                    if ((ushort)(x - Ship.X + 0x1800) < 0x3000 && (ushort)(y - Ship.Y - 1 + 0x3000) < 0x6000)
                        return 0;
                }
                else
                {
                    if (e.Y >= Ship.Y) return 1;
                    if (Near(x, Ship.X, 0x1800) && Near(y, Ship.Y, 0x3000)) return 0;
                }
                break;
            case 1:
                if (Near(x, Ship.X, 0x1000) && Near(y, Ship.Y, 0x2000)) return 0;
                break;
            case 2:
                if (Near(x, Ship.X, 0x0C00) && Near(y, Ship.Y, 0x1800)) return 0;
                break;
            default:
                if (Near(x, Ship.X, 0x0800) && Near(y, Ship.Y, 0x1000)) return 0;
                break;
        }

        // A supplied aim is used only when its bit 15 is clear; otherwise the angle is computed
        // from the enemy's position.
        int angle = aim is int given && (given & 0x8000) == 0
            ? given
            : SideView ? AngleToShipSide(e) : AngleToShip(e);
        if (Difficulty == 2) Scratch94 = (ushort)(angle & 0xFC);
        else if (Difficulty >= 3) Scratch94 = (ushort)(angle & 0xFF);

        int slot = PoolA.Allocate();
        if (slot < 0) return 1;

        var bullet = PoolA.Slots[slot];
        bullet.Kind = SideView ? AimedBulletSide : AimedBullet;
        bullet.Mode = 1;
        bullet.X = e.X;
        bullet.Y = e.Y;
        int aimFlag;
        switch (Difficulty)
        {
            case 0: // Both halved, and the vertical speed's low bit is returned.
            {
                // Difficulty 0 snaps the angle to 16 directions, 1 to 32, 2 to 64, and 3 or more
                // uses the exact angle with a different table.
                var (ax, ay) = VelocityE529(angle & 0xF0);
                bullet.Vx = (ushort)((short)ax >> 1);
                bullet.Vy = (ushort)((short)ay >> 1);
                aimFlag = ay & 1;
                break;
            }
            case 1:
            {
                var (vx, vy) = _tables.VelocityBBAE(angle & 0xF8);
                bullet.Vx = vx;
                bullet.Vy = vy;
                aimFlag = _tables.SineE129[angle & 0xF8] & 1;
                break;
            }
            case 2:
            {
                var (bx, by) = VelocityE529(angle & 0xFC);
                bullet.Vx = bx;
                bullet.Vy = by;
                aimFlag = 0;
                break;
            }
            default:
            {
                var (cx, cy) = _tables.VelocityE129(angle);
                bullet.Vx = cx;
                bullet.Vy = cy;
                aimFlag = 0;
                break;
            }
        }
        return aimFlag;
    }

    (ushort Vx, ushort Vy) VelocityE529(int angle) => (
        (ushort)_tables.SineE529[angle & 0xFF],
        (ushort)(_tables.SineE529[((angle ^ 128) + 64) & 0xFF] << 1));

    /// <summary>
    /// Both Y values are halved to pixel/2. The ship's X is shifted by the low byte of the BG1
    /// scroll speed divided by 16, or by 0 when Scroll is null.
    /// </summary>
    public int AngleToShipSide(ObjectRecord r)
    {
        int scroll = Scroll?.Bg1.Speed ?? 0;
        return Angle(r.X >> 8, r.Y >> 9, (scroll & 0xFF) / 16 + (Ship.X >> 8) & 255, Ship.Y >> 9);
    }

    /// <summary>
    /// Returns -1 when pool A is full, and otherwise the new slot.
    /// </summary>
    public int SpawnBullet(int type, ObjectRecord at)
    {
        int slot = PoolA.Allocate();
        if (slot < 0) return -1;

        var b = PoolA.Slots[slot];
        b.Kind = (ushort)type;
        b.X = at.X;
        b.Y = at.Y;
        b.Mode = (ushort)(b.Mode + 1);
        return slot;
    }

    /// <summary>A fan of bullets around the direction of the ship; the count and the step
    /// between them come from the difficulty's table entry.</summary>
    public void Spread(ObjectRecord r)
    {
        // No shot is fired when the X pixel is 128 or more.
        if ((r.X & 0x8000) != 0) return;
        int angle = Angle(r.X >> 8, r.Y >> 8, Ship.X >> 8, Ship.Y >> 8) - 32 & 255;
        // The low 8 bits of the difficulty's entry give the bullet count, and the bits above give
        // the angle step. The fan starts 32 units before the direct angle.
        int spread = _data.Table("midBossSpread")[Difficulty & 3];
        for (int left = spread & 255; left > 0; left--)
        {
            int slot = SpawnBullet(SideView ? AimedBulletSide : AimedBullet, r);
            // If pool A runs out partway through, the bullets already placed stay, but sound 25 is
            // not added.
            if (slot < 0) return;
            Velocity(PoolA.Slots[slot], _tables.VelocityBBAE(angle));
            angle = angle + (spread >> 8) & 255;
        }
        Sounds.Add(25);
    }

    public static void PlaceAt(ObjectRecord r, ObjectRecord from, int offset)
    {
        // The offset's low byte is added to the X pixel and its high byte to the Y pixel, each
        // wrapping within 0-255.
        r.X = (ushort)(((from.X >> 8) + (offset & 255) & 255) << 8 | from.X & 255);
        r.Y = (ushort)(((from.Y >> 8) + (offset >> 8) & 255) << 8 | r.Y & 255);
    }

    /// <summary>
    /// Both coordinates are doubled into 8-pixel tiles; a Y row past 256 adds 2048, and the screen
    /// bit adds 1024. Example: X 0x4000 and Y 0x2000 with zero scroll give row 64, so row address
    /// 256 and column 128, so tile 16 on screen 0: address 272.
    /// </summary>
    public int TilemapAddress(ushort x, ushort y)
    {
        int row = (y >> 8 << 1) + ScrollPosition & 504;
        int rowAddress = row >> 8 << 11 | (row & 255) << 2;
        int swapped = (x << 8 | x >> 8) & 0xFFFF;
        int column = (swapped << 1 & 0xFFFF) + ScrollPixels + (swapped >> 15);
        int tile = (column & 255) >> 3;
        int screen = column >> 8 & 1;
        return rowAddress + (screen << 10 | tile) & 0xFFFF;
    }

    /// <summary>
    /// Adds a small explosion with a 20-frame timer at r's position, or nothing when pool B is
    /// full.
    /// </summary>
    public void SmallBlastAt(ObjectRecord r)
    {
        int slot = PoolB.Allocate();
        if (slot < 0) return;

        var b = PoolB.Slots[slot];
        b.Kind = Explosion(SmallExplosion);
        b.Mode = 0;
        b.Vx = 20;
        b.X = r.X;
        b.Y = r.Y;
    }

    /// <summary>
    /// The random Vx and Vy also serve as position offsets: -0x0F00 to 0x10FF in X and -0x1F00 to
    /// 0x20FF in Y. One roll in eight makes a large explosion with sound 69. Otherwise the new
    /// record becomes fire (kind 102) with A's high byte cleared, which makes StepFire run its
    /// one-time setup on the first step.
    /// </summary>
    public void FireOrBlast(ObjectRecord at)
    {
        int slot = PoolB.Allocate();
        if (slot < 0) return;

        var b = PoolB.Slots[slot];
        b.Vx = (ushort)((_rng.Next() & 0x1FFF) - 0x0F00);
        b.X = (ushort)(b.Vx + at.X);
        b.Vy = (ushort)((_rng.Next() & 0x3FFF) - 0x1F00);
        b.Y = (ushort)(b.Vy + at.Y);
        if ((_rng.Next() & 7) == 0)
        {
            b.Kind = Explosion(LargeExplosion);
            b.Vx = 20;
            Sounds.Add(69);
            return;
        }
        b.Kind = 102;
        b.A &= 0xFF;
        b.B &= 0xFF00;
        Sounds.Add(5);
    }

    public bool OverGround(ObjectRecord r)
    {
        if (Ground is null || GroundTable is null) return false;
        int tileY = ((r.Y >> 8) + _offsets.GroundY & 255) >> 2;
        int tileX = ((r.X >> 8) + _offsets.GroundX & 0xFC) >> 2;
        return GroundTable[Ground.EntryAt(tileX, tileY) & 0x3FF] != 0;
    }

    /// <summary>
    /// Y is halved before the ground offset is applied, and beside shifts the X pixel.
    /// </summary>
    public bool GroundBeside(ObjectRecord r, int beside)
    {
        if (Ground is null || GroundTable is null) return false;
        int tileY = ((r.Y >> 9) + _offsets.GroundY & 255) >> 2;
        int tileX = ((beside + (r.X >> 8) & 255) + _offsets.GroundX & 0xFC) >> 2;
        return GroundTable[Ground.EntryAt(tileX, tileY) & 0x3FF] != 0;
    }

    /// <summary>
    /// Pool A slot addresses are XORed with Alternate, and only the results with bit 3 set check
    /// the ground. Which slots do so therefore changes with Alternate.
    /// </summary>
    public bool OverGroundAlternately(int slot, ObjectRecord r) =>
        ((PoolA.AddressOf(slot) ^ _offsets.Alternate) & 8) != 0 && GroundAt(r) != 0;

    public int PhaseCounter { get; set; }

    /// <summary>
    /// The picture is a list of little-endian words. 0xFF ends it, and 0xFE is followed by one
    /// offset value added to the last row start; a target whose row bits (0x3E0) are all zero gets
    /// 1024 added, and the result wraps at 4096. The address maps to a 64x64 cell grid: bits 0-4
    /// are the column, bit 10 adds 32 columns, bits 5-9 are the row, and bit 11 adds 32 rows.
    /// Example: 0x0425 writes at column 37, row 1. A null Ground still parses the stream but writes
    /// nothing.
    /// </summary>
    public void DrawTilePicture(int address, IReadOnlyList<int> picture, int at)
    {
        int initialAddress = address;
        while (true)
        {
            int record = picture[at] | (picture[at + 1] << 8);
            at += 2;
            if (record == 0xFF) break; // End.
            if (record == 0xFE)
            {
                int target = picture[at++] + initialAddress;
                int adjusted = (target & 992) == 0 ? target + 1024 : target;
                address = adjusted & 4095;
                initialAddress = address;
            }
            else
            {
                int ox0 = (address & 31) + ((address & 1024) != 0 ? 32 : 0);
                int oy0 = ((address >> 5) & 31) + ((address & 2048) != 0 ? 32 : 0);
                Ground?.Write(ox0, oy0, (ushort)record);
                address++;
            }
        }
    }

    /// <summary>
    /// Each run is a length byte that writes that many zero cells, then a separator. 255 ends the
    /// list; any other separator jumps from the previous run start, using the same row-bit
    /// adjustment as DrawTilePicture. The first run is always processed before any separator is
    /// read.
    /// </summary>
    public void ClearTileRows(int address, IReadOnlyList<int> data, int at)
    {
        int previous = address;
        while (true)
        {
            int length = data[at++];
            for (int i = 0; i < length; i++)
            {
                int ox0 = (address & 31) + ((address & 1024) != 0 ? 32 : 0);
                int oy0 = ((address >> 5) & 31) + ((address & 2048) != 0 ? 32 : 0);
                Ground?.Write(ox0, oy0, 0);
                address++;
            }
            int separator = data[at++];
            if (separator == 255) break;
            int target = separator + previous;
            int adjusted = (target & 992) == 0 ? target + 1024 : target;
            address = adjusted & 4095;
            previous = address;
        }
    }

    /// <summary>
    /// Writes a count followed by that many little-endian words at consecutive addresses, with no
    /// jumps.
    /// </summary>
    public void DrawTileList(int address, IReadOnlyList<int> list, int at)
    {
        int count = list[at++];
        for (int i = 0; i < count; i++)
        {
            int ox0 = (address & 31) + ((address & 1024) != 0 ? 32 : 0);
            int oy0 = ((address >> 5) & 31) + ((address & 2048) != 0 ? 32 : 0);
            Ground?.Write(ox0, oy0, (ushort)(list[at] | (list[at + 1] << 8)));
            at += 2;
            address++;
        }
    }

    /// <summary>
    /// Adds ahead to the Y pixel and halves the result before applying the ground offset, unlike
    /// GroundAt.
    /// </summary>
    public bool GroundAhead(ObjectRecord r, int ahead)
    {
        if (Ground is null || GroundTable is null) return false;
        int tileY = ((((ahead + (r.Y >> 8) & 255) >> 1) + _offsets.GroundY) & 255) >> 2;
        int tileX = ((r.X >> 8) + _offsets.GroundX & 0xFC) >> 2;
        return GroundTable[Ground.EntryAt(tileX, tileY) & 0x3FF] != 0;
    }

    /// <summary>
    /// Chains 16-bit additions with carry: the scenery shift and then Vy go into Y, and the carry
    /// out of Y feeds the X addition. Example: Y 0xFFF0 with ShiftY 0x20 wraps to 0x0010 and adds 1
    /// to X's fraction.
    /// </summary>
    public void MoveWithVelocity(ObjectRecord r, int carry = 0)
    {
        int ylow = r.Y + _offsets.ShiftY + carry; carry = ylow >> 16;
        ylow = (ylow & 0xFFFF) + r.Vy + carry; carry = ylow >> 16;
        r.Y = (ushort)ylow;
        int xlow = r.X + _offsets.ShiftX + carry; carry = xlow >> 16;
        xlow = (xlow & 0xFFFF) + r.Vx + carry;
        r.X = (ushort)xlow;
    }

    /// <summary>
    /// X is added first, and its carry flows into Y. E acts as a ninth Y bit: it takes Vy's sign
    /// (-1 when negative), the carries from both Y additions and ShiftYSign, and keeps only its low
    /// bit, so E:Y forms a 17-bit position.
    /// </summary>
    public void MoveWithVelocityWide(ObjectRecord r, int carryIn = 0)
    {
        int xlow = r.X + _offsets.ShiftX + carryIn;
        int carry = xlow >> 16; xlow = (xlow & 0xFFFF) + r.Vx + carry;
        carry = xlow >> 16;
        r.X = (ushort)xlow;
        int ylow = r.Y + r.Vy + carry; int zcarry = ylow >> 16;
        ylow = (ylow & 0xFFFF) + _offsets.ShiftY + zcarry;
        int ycarry = ylow >> 16;
        r.Y = (ushort)ylow;
        int ehigh = r.E + ((r.Vy & 0x8000) != 0 ? -1 : 0) + ycarry;
        r.E = (ushort)(((ehigh & 0xFFFF) + _offsets.ShiftYSign + zcarry) & 1);
    }

    /// <summary>
    /// Same as the scenery-only move, but the carry out of Y goes into E's single bit.
    /// </summary>
    public void MoveWithSceneryWide(ObjectRecord r)
    {
        r.X = (ushort)(r.X + _offsets.ShiftX);
        int ylow = r.Y + _offsets.ShiftY;
        r.Y = (ushort)ylow;
        r.E = (ushort)((r.E + _offsets.ShiftYSign + (ylow >> 16)) & 1);
    }

    /// <summary>
    /// Hides the record by setting Mode 0 when E is set or the Y pixel is 240 or more, and returns
    /// whether it is visible.
    /// </summary>
    public static bool Show(ObjectRecord r, ushort mode)
    {
        if (r.E != 0 || r.Y >= 0xF000)
        {
            r.Mode = 0;
            return false;
        }
        r.Mode = mode;
        return true;
    }

    /// <summary>
    /// The enemy's 9-bit Y from E:Y and the ship's Y both have ScrollPosition added and are halved
    /// before the angle is taken.
    /// </summary>
    public int AngleToShipWide(ObjectRecord r) =>
        Angle(r.X >> 8, ((r.E << 8 | r.Y >> 8) + ScrollPosition >> 1) & 255,
            Ship.X >> 8, ((Ship.Y >> 8) + ScrollPosition >> 1) & 255);

    public (ushort Vx, ushort Vy) VelocityBullet(int angle) => VelocityE529(angle);

    public void MoveWithScenery(ObjectRecord r)
    {
        r.Y = (ushort)(r.Y + _offsets.ShiftY);
        r.X = (ushort)(r.X + _offsets.ShiftX);
    }

    /// <summary>
    /// Frees the record below Y pixel 240 or when the timer reaches 0. The picture moves every four
    /// frames: a starting timer of 28 decrements to 27 and draws 35901 - 24.
    /// </summary>
    After StepSmallExplosion(int slot, ObjectRecord r)
    {
        MoveWithScenery(r);
        if (r.Y >= 61440 || --r.Vx == 0) return After.Free;

        Sprites?.DrawLarge(35901 - (r.Vx & 252), r.X, r.Y);
        return After.Keep;
    }

    /// <summary>
    /// The cutoff is Y pixel 224, and the Y passed to the sprite goes through the Perspective
    /// table.
    /// </summary>
    After StepLargeExplosion(int slot, ObjectRecord r)
    {
        MoveWithScenery(r);
        if (r.Y >= 57344 || --r.Vx == 0) return After.Free;

        Sprites?.DrawFlatAll(35905, r.X, _tables.Perspective[r.Y >> 8]);
        return After.Keep;
    }

    After StepBurstExplosion(int slot, ObjectRecord r)
    {
        MoveWithScenery(r);
        if (r.Y >= 61440 || --r.Vx == 0) return After.Free;

        // picture = 35893 - (timer & 28). The carry out of this 16-bit sum is 1 whenever the
        // masked timer is nonzero, and only the first piece's X receives it. Example: timer 19
        // gives 35877 with carry 1.
        int sum = (ushort)(~(r.Vx & 28) + 1) + 35893;
        int picture = sum & 0xFFFF;
        int carry = sum >> 16;
        ushort[] timers = [r.B, r.C, r.D];
        for (int i = 0; i < 3; i++)
        {
            // The offset's low byte is a signed X pixel offset, and its high byte is added to Y
            // together with the carry out of X. The three pieces use pictures picture, picture + 4
            // and picture + 8.
            int x = ((timers[i] & 255) << 8) + r.X + carry;
            carry = x >> 16;
            int y = (timers[i] & 0xFF00) + r.Y + carry;
            Sprites?.DrawAt(picture, (ushort)x, (ushort)y);
            picture += 4;
            carry = 0;
        }
        return After.Keep;
    }

    After StepSmallExplosionSide(int slot, ObjectRecord r)
    {
        MoveWithScenery(r);
        if (OffSideScreen(r) || --r.Vx == 0) return After.Free;

        Sprites?.DrawFirstFlat(35901 - (r.Vx & 252), r.X, r.Y);
        return After.Keep;
    }

    After StepLargeExplosionSide(int slot, ObjectRecord r)
    {
        MoveWithScenery(r);
        if (OffSideScreen(r) || --r.Vx == 0) return After.Free;

        Sprites?.DrawFlatAll(35905, r.X, r.Y >> 8);
        return After.Keep;
    }

    After StepBurstExplosionSide(int slot, ObjectRecord r)
    {
        MoveWithScenery(r);
        if (OffSideScreen(r) || --r.Vx == 0) return After.Free;

        // Masks with 252 rather than 28, but for timers below 32, which covers the 20-frame start,
        // both masks give the same picture.
        int sum = (ushort)(~(r.Vx & 252) + 1) + 35893;
        int picture = sum & 0xFFFF;
        int carry = sum >> 16;
        ushort[] timers = [r.B, r.C, r.D];
        for (int i = 0; i < 3; i++)
        {
            int x = ((timers[i] & 255) << 8) + r.X + carry;
            carry = x >> 16;
            int y = (timers[i] & 0xFF00) + r.Y + carry;
            Sprites?.DrawAtFlat(picture, (ushort)x, (ushort)y);
            picture += 4;
            carry = 0;
        }
        return After.Keep;
    }

    /// <summary>
    /// Off screen means an X pixel from 152 to 247. Pixels 248-255 wrap below 8 after adding 8 and
    /// count as on screen.
    /// </summary>
    public static bool OffSideScreen(ObjectRecord r) =>
        (ushort)(r.X + 2048) >= 40960;

    /// <summary>
    /// Rows are 8 pixels here, shifted by ScrollPosition's low byte, and X is shifted by half of
    /// ScrollPixels. Entry 0 never counts as ground; other entries need bit 0 set in GroundTable.
    /// </summary>
    public bool SideGroundAt(ObjectRecord r)
    {
        if (Ground is null || GroundTable is null) return false;
        int tileY = ((ScrollPosition & 255) + (r.Y >> 8) & 255) >> 3;
        int tileX = ((ScrollPixels >> 1) + (r.X >> 8) & 0xFC) >> 2;
        int entry = Ground.EntryAt(tileX, tileY) & 0x3FF;
        return entry != 0 && (GroundTable[entry] & 1) != 0;
    }

    public bool SideGroundUnderShot(ObjectRecord r)
    {
        if (Ground is null || GroundTable is null) return false;
        int tileY = ((r.Y >> 9) + _offsets.GroundY & 255) >> 2;
        int tileX = ((r.X >> 8) + _offsets.GroundX & 0xFC) >> 2;
        return GroundTable[Ground.EntryAt(tileX, tileY) & 0x3FF] != 0;
    }

    /// <summary>
    /// C holds the largest reach and B the current reach, and A counts 64 frames. Kind 141 scores 8
    /// and plays sound 37, while other kinds play sound 5. The wave is stepped immediately, so it
    /// acts in the frame it is created.
    /// </summary>
    public After BecomeShockwave(int slot, ObjectRecord r, int limit)
    {
        r.C = (ushort)limit;
        if (r.Kind == 141)
        {
            AddScore(8);
            Sounds.Add(37);
        }
        else
        {
            Sounds.Add(5);
        }
        r.Mode = 0;
        r.A = 64;
        r.B = 0;
        r.Kind = 166;
        return StepShockwave(slot, r);
    }

    After StepFire(int slot, ObjectRecord r)
    {
        // One-time setup, taken while A's high byte is 0. The velocity is cut to 1/16 with its
        // sign kept: 0x0400 becomes 0x0040 and 0xFC00 becomes 0xFFC0. Life is set to 24 in C's
        // high byte. A's high byte is then bumped, through the A/B counter, to a nonzero value so
        // the setup does not repeat.
        if (r.A >> 8 == 0)
        {
            r.Vx = (ushort)((((r.Vx & 0x8000) != 0 ? 0xFF00 : 0) | (((r.Vx << 1) & 0xFFFF) >> 8)) << 3);
            r.Vy = (ushort)((((r.Vy & 0x8000) != 0 ? 0xFF00 : 0) | (((r.Vy << 1) & 0xFFFF) >> 8)) << 3);
            r.C = (ushort)((r.C & 0x00FF) | 0x1800);
            r.D = (ushort)(r.D & 0xFF00);
            int d = (r.A >> 8 | (r.B & 0xFF) << 8) + 1;
            r.A = (ushort)((r.A & 0x00FF) | ((d & 0xFF) << 8));
            r.B = (ushort)((r.B & 0xFF00) | (d >> 8 & 0xFF));
        }
        // Life counts down in C's high byte, and the record is freed at 0. A small blast is
        // spawned when life reaches 16 and 8.
        int life = ((r.C >> 8) - 1) & 0xFF;
        r.C = (ushort)((r.C & 0x00FF) | (life << 8));
        if (life == 0) return After.Free;
        if ((life & 7) == 0) SmallBlastAt(r);

        ushort xy = _rng.Next();
        xy = (ushort)((xy << 8) | (xy >> 8));
        // The random jitter is -1, -0.5, 0 or +0.5 pixel in X and -2 to +1 pixel in Y. Because the
        // Y jitter is added as an unsigned value, its carry is passed into MoveWithVelocity.
        r.X = (ushort)(r.X + (xy & 384) - 256);
        int lowY = r.Y + ((((xy >> 2) & 768) - 512) & 0xFFFF);
        r.Y = (ushort)lowY;
        MoveWithVelocity(r, lowY >> 16);
        return After.Keep;
    }

    After StepShockwave(int slot, ObjectRecord r)
    {
        MoveWithScenery(r);
        // Freed once the Y pixel reaches 240 or the X pixel reaches 144.
        if (r.Y >= 61440 || r.X >= 36864) return After.Free;
        // Damage is checked only on frames where A is odd, and the reach grows by one per check
        // until B reaches C. Any pool-B record with a nonzero Mode gets Hit = 2 when its X
        // distance is below the reach and half its Y distance is below the reach. The wave's own
        // Mode is 0, so it leaves itself out.
        if ((r.A & 1) != 0)
        {
            int first = r.B >= r.C ? 1 : 0;
            if (first == 0) r.B++;
            int reach = r.B & 0xFF;
            int cx = r.X >> 8, cy = r.Y >> 8;
            foreach (var enemy in PoolB.Slots)
            {
                if (enemy.Mode != 0)
                {
                    int dx = ((enemy.X >> 8) - cx - (1 - first)) & 255;
                    if ((dx & 128) != 0) dx = -dx & 255;
                    if (dx < reach)
                    {
                        int dy = ((enemy.Y >> 8) - cy - 1) & 255;
                        if ((dy & 128) != 0) dy = -dy & 255;
                        if (dy >> 1 < reach) enemy.Hit = 2;
                    }
                }
                first = 0;
            }
        }
        if (--r.A == 0) return After.Free;

        // Draws four puffs with pictures 35893, 35889, 35885 and 35881, each jittered from the RNG
        // state. Side view passes the Y pixel to DrawFlatAll, and top view uses DrawShip with the
        // full Y.
        for (int j = 4; j >= 1; j--)
        {
            _rng.Next();
            ushort sx = (ushort)(((_rng.State & 1807) << 1) - 1807 + r.X);
            _rng.Next();
            ushort sy = (ushort)(((_rng.State & 3840) << 1) - 3840 + r.Y);
            if (SideView) Sprites?.DrawFlatAll((ushort)(35877 + 4 * j), sx, (ushort)(sy >> 8));
            else Sprites?.DrawShip((ushort)(35877 + 4 * j), sx, sy);
        }
        return After.Keep;
    }
}
