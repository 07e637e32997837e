using System;
using System.Collections.Generic;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies;

/// <summary>
/// Stage 6's object types on the common enemy system: the swinging beam $22, the lift $23, the
/// machine $24, the claws $2F, the unseen emitter $33 with its craft $34 and the laser, the wall
/// hatches $D6/$D7, the gun $CF with its missile $36, the two hulls of section $95 with their wave
/// types $CA-$D0, and the final boss $BA. What StageRun shows of them: the BG1 patches, the $0604
/// height, the laser, the colour window and, through the boss, the screen registers, BG1's wave
/// and the flash.
/// </summary>
public sealed class Stage6Types
{
    public const int Beam = 0x22, Lift = 0x23, Machine = 0x24, Claws = 0x2F, Emitter = 0x33, Craft = 0x34;
    public const int Missile = 0x36, Gun = 0xCF, HatchD6 = 0xD6, HatchD7 = 0xD7, Hull = 0x95;
    public const int FirstWave = 0xCA, LastWave = 0xD0;

    /// <summary>
    /// The stage's picture index scheme: picture n is the definition at $CBE7 + 4 x n (the claws'
    /// links; the beam's pictures are indexes of the same kind).
    /// </summary>
    private const int Pictures = 0xCBE7;
    private const int Paths33 = 0xEC67;
    private const int HatchPictures = 0xFEC0;
    private const int HullLists = 0xF1FF;
    private const int SecondHullList = 0xF251;
    private const int HatchPieces = 0xF199;

    private readonly EnemySystem _e;
    private readonly IReadOnlyList<int> _beam22, _lifts23, _machine24, _links2F, _paths33;
    private readonly IReadOnlyList<int> _hatchD6, _hatchPictures, _delaysEFA5, _flash24;
    private readonly IReadOnlyList<int> _hull95Lists, _wave95Types, _wave95Misc;
    private readonly Dictionary<int, (int Word, ushort Piece)> _patches = new();
    private readonly HullState[] _hulls = [new(), new()];
    private bool _machineWrecked;
    private int _laserSlot = -1;

    public Stage6Types(EnemySystem enemies)
    {
        _e = enemies;
        _beam22 = enemies.Data.Table("beam22");
        _lifts23 = enemies.Data.Table("lifts23");
        _machine24 = enemies.Data.Table("machine24");
        _links2F = enemies.Data.Table("links2F");
        _paths33 = enemies.Data.Table("paths33");
        _hatchD6 = enemies.Data.Table("hatchD6");
        _hatchPictures = enemies.Data.Table("hatchPictures");
        _delaysEFA5 = enemies.Data.Table("delaysEFA5");
        _flash24 = enemies.Data.Table("flash24");
        _hull95Lists = enemies.Data.Table("hull95Lists");
        _wave95Types = enemies.Data.Table("wave95Types");
        _wave95Misc = enemies.Data.Table("wave95Misc");
        Window.Reset();

        _e.RegisterInit(Beam, Init22); _e.RegisterEnemy(Beam, Step22);
        _e.RegisterInit(Lift, Init23); _e.RegisterEnemy(Lift, Step23);
        _e.RegisterInit(Machine, Init24); _e.RegisterEnemy(Machine, Step24);
        _e.RegisterInit(Claws, Init2F); _e.RegisterEnemy(Claws, Step2F);
        _e.RegisterInit(Emitter, Init33); _e.RegisterEnemy(Emitter, Step33);
        _e.RegisterEnemy(Craft, Step34);
        _e.RegisterInit(HatchD6, InitHatch); _e.RegisterEnemy(HatchD6, StepHatch);
        _e.RegisterInit(HatchD7, InitHatch); _e.RegisterEnemy(HatchD7, StepHatch);
        _e.RegisterInit(Gun, InitCF);
        _e.RegisterBullet(Missile, Step36);
        _e.RegisterInit(Hull, Init95);
        for (int type = FirstWave; type <= LastWave; type++) _e.RegisterEnemy(type, StepPart);
        Boss = new Stage6Boss(enemies, this);
    }

    /// <summary>The final boss $BA.</summary>
    public Stage6Boss Boss { get; }

    /// <summary>BG1's stage position (the scroll's), read by nothing that has no scroll.</summary>
    public Func<ushort>? StagePosition { get; init; }

    /// <summary>The word at $0604: BG2's height in the hull section (the second hull's plane) and
    /// the boss's third-form fade.</summary>
    public ushort Height0604 { get; internal set; }

    /// <summary>Moves on every change to <see cref="Bg1Patches"/>.</summary>
    public int Bg1PatchVersion { get; private set; }

    /// <summary>The BG1 tilemap words the stage's pictures have written, by video-memory word
    /// (bits 0-4 the column, 5-9 the row, 10 the second screen).</summary>
    public IEnumerable<(int Word, ushort Piece)> Bg1Patches => _patches.Values;

    public BossScreenRegisters BossScreen => Boss.Screen;

    public IReadOnlyList<ushort>? Bg1Wave => Boss.Bg1Wave;

    public IEnumerable<ushort>? FlashWindow => Boss.FlashWindow;

    public int FlashColour => Boss.FlashColour;

    /// <summary>The emitter's beam.</summary>
    public Stage6Laser Laser { get; } = new();

    /// <summary>The swinging beams' colour windows.</summary>
    public ColourWindow Window { get; } = new();

    private SpriteList? Sprites => _e.Sprites;

    private static int Cell(int word) => (word >> 5 & 31) * 64 + (word >> 10 & 1) * 32 + (word & 31);

    /// <summary>One BG1 tilemap word; a later word on the same cell replaces the earlier.</summary>
    internal void Patch(int word, ushort piece)
    {
        _patches[Cell(word)] = (word, piece);
        Bg1PatchVersion++;
    }

    /// <summary>Forgets the patches on the cells the ground has written over.</summary>
    public void DropBg1Patches(List<(int X, int Y)> changes)
    {
        bool dropped = false;
        foreach (var (x, y) in changes)
            dropped |= _patches.Remove((y & 31) * 64 + (x & 63));
        if (dropped) Bg1PatchVersion++;
    }

    /// <summary>The little-endian word at a byte offset of a byte table.</summary>
    private static int Word(IReadOnlyList<int> bytes, int at) => bytes[at] | bytes[at + 1] << 8;

    internal static int Triangle(int value) => (value & 0x80) == 0 ? value : value ^ 0xFF;

    /// <summary>Script spawns stand at the right edge, at the argument's low byte.</summary>
    private ObjectRecord? Spawn(ScriptRecord record, ushort mode, int hitPoints)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0) return null;
        var r = _e.PoolB.Slots[slot];
        r.Kind = (ushort)record.Type;
        r.Mode = mode;
        r.Size = (byte)_e.ScaleHitPoints(hitPoints);
        r.Hit = 0;
        r.X = 0x8800;
        r.Y = (ushort)((record.Argument & 0xFF) << 8);
        r.Vx = r.Vy = r.A = r.B = r.C = r.D = r.E = 0;
        return r;
    }

    // ---- $22: the swinging beam ---------------------------------------------

    private void Init22(ScriptRecord record)
    {
        if (Spawn(record, 0x0808, 8) is not { } r) return;
        int variant = record.Argument >> 8 & 3;
        r.E = (ushort)variant;
        r.A = (ushort)Word(_beam22, 8 * variant);
        r.B = (ushort)Word(_beam22, 8 * variant + 2);
        r.C = (ushort)Word(_beam22, 8 * variant + 4);
    }

    /// <summary>Swings from the start angle by its step until the end angle, then rests. Each
    /// swinging step redraws its colour window as a wedge from the beam.</summary>
    private After Step22(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        int window = slot & 1;
        if (EnemySystem.OffSideScreen(r))
        {
            Window.Clear(window);
            return After.Free;
        }
        if (EnemySystem.TakeDamage(r))
        {
            Window.Clear(window);
            return _e.Die(slot, r);
        }
        int variant = r.E & 3;
        if (r.D == 0)
        {
            int left = (sbyte)(r.C - r.A);
            int step = (sbyte)r.B;
            // It lands on the end angle, or stops there once a step would carry it past.
            if (left == 0 || step == 0 || Math.Abs(step) > Math.Abs(left) || Math.Sign(step) != Math.Sign(left))
            {
                r.A = r.C;
                r.D = 1;
                Window.Clear(window);
            }
            else
            {
                r.A = (ushort)(r.A + step & 0xFF);
                Window.Wedge(window, r.A, Word(_beam22, 8 * variant + 6), r.X, r.Y, _e.Clock, _e.Tables.SineE129);
            }
        }
        int picture = r.D == 0 ? _beam22[32 + 16 * variant + ((r.A & 0xFF) >> 4)] : _beam22[96 + variant];
        Sprites?.DrawFlatAll(Pictures + 4 * picture, r.X, r.Y >> 8);
        return After.Keep;
    }

    // ---- $23: the lift -------------------------------------------------------

    private void Init23(ScriptRecord record)
    {
        if (Spawn(record, 0x0810, 1) is not { } r) return;
        int at = 4 * ((record.Argument >> 8 & 3) + 4 * (_e.Difficulty & 3));
        r.Y = (ushort)(_lifts23[at] << 8);
        r.Vy = (ushort)Word(_lifts23, at + 1);
        r.A = (ushort)_lifts23[at + 3];
    }

    /// <summary>Rides from its start height at its speed and stops at the end height; shots do not
    /// harm it.</summary>
    private After Step23(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        if (EnemySystem.OffSideScreen(r)) return After.Free;
        r.Hit = 0;
        if (r.Vy != 0)
        {
            r.Y = (ushort)(r.Y + r.Vy);
            bool down = (r.Vy & 0x8000) == 0;
            if (down ? r.Y >> 8 >= r.A : r.Y >> 8 <= r.A)
            {
                r.Y = (ushort)(r.A << 8);
                r.Vy = 0;
            }
        }
        return After.Keep;
    }

    // ---- $24: the machine ------------------------------------------------------

    private void Init24(ScriptRecord record) => Spawn(record, 0x1010, 32);

    /// <summary>Its core pulses (entries 126-127); a hit flashes the machine's colours white; the
    /// first core destroyed leaves the wreck in the ground's tilemap.</summary>
    private After Step24(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        if (EnemySystem.OffSideScreen(r)) return After.Free;
        var palette = _e.Palette;
        int pulse = Triangle(_e.Clock << 2 & 0xFF) << 1 & 0xFF;
        palette.Set(126, PaletteBuffer.Scale(_flash24[62], pulse));
        palette.Set(127, PaletteBuffer.Scale(_flash24[63], pulse));
        if (r.Hit != 0) r.B = 8;
        if (EnemySystem.TakeDamage(r))
        {
            palette.Restore(65, 15);
            palette.Restore(113, 15);
            if (!_machineWrecked)
            {
                _machineWrecked = true;
                // Rows 11-14, columns 32-35 of the RAM tilemap, which the side-view ground holds.
                for (int row = 0; row < 4; row++)
                    for (int column = 0; column < 4; column++)
                        _e.SideGround?.Write(32 + column, 11 + row, (ushort)_machine24[4 * row + column]);
            }
            return _e.Die(slot, r);
        }
        if (r.B != 0)
        {
            r.B--;
            // Weight 0 is white, so the flash fades back over its eight steps.
            int weight = 256 - (r.B << 5);
            if ((_e.Clock & 1) == 0)
                for (int i = 1; i <= 15; i++) palette.Set(64 + i, PaletteBuffer.Whiten(_flash24[i], weight));
            else
                for (int i = 49; i <= 63; i++) palette.Set(64 + i, PaletteBuffer.Whiten(_flash24[i], weight));
            if (r.B == 0)
            {
                palette.Restore(65, 15);
                palette.Restore(113, 15);
            }
        }
        _e.MaybeFire(r);
        return After.Keep;
    }

    // ---- $2F: the claws --------------------------------------------------------

    private void Init2F(ScriptRecord record)
    {
        if (Spawn(record, 0x0808, 6) is not { } r) return;
        // The claw's anchor: D (X) and E (Y).
        r.D = r.X;
        r.E = r.Y;
    }

    /// <summary>Waits, reaches out toward the ship for 48 steps, draws back for 48, and waits
    /// again; its chain of links runs from the anchor to the claw.</summary>
    private After Step2F(int slot, ObjectRecord r)
    {
        r.D = (ushort)(r.D + _e.Offsets.ShiftX);
        r.E = (ushort)(r.E + _e.Offsets.ShiftY);
        _e.MoveWithScenery(r);
        if (EnemySystem.OffSideScreen(r) && (ushort)(r.D + 2048) >= 40960) return After.Free;
        if (EnemySystem.TakeDamage(r)) return _e.Die(slot, r);
        r.B++;
        switch (r.A)
        {
            case 0:
                if (r.B >= 64)
                {
                    r.A = 1;
                    r.B = 0;
                    r.C = (ushort)_e.AngleToShipSide(r);
                }
                break;
            case 1:
            case 2:
                var (vx, vy) = _e.Tables.VelocityBBAE(r.A == 1 ? r.C : r.C ^ 0x80);
                r.X = (ushort)(r.X + vx);
                r.Y = (ushort)(r.Y + vy);
                if (r.B >= 48)
                {
                    r.B = 0;
                    if (r.A == 1) r.A = 2;
                    else { r.A = 0; r.X = r.D; r.Y = r.E; }
                }
                break;
        }
        if (r.A == 0) return After.Keep;
        // Three links between the anchor and the claw, by the chain's angle.
        int picture = Pictures + 4 * _links2F[(r.C & 0xFF) >> 4];
        for (int k = 1; k <= 3; k++)
        {
            ushort x = (ushort)(r.D + ((short)(r.X - r.D) * k >> 2));
            ushort y = (ushort)(r.E + ((short)(r.Y - r.E) * k >> 2));
            Sprites?.DrawFlatAll(picture, x, y >> 8);
        }
        return After.Keep;
    }

    // ---- $33: the unseen emitter and its laser; $34: its craft --------------------

    private void Init33(ScriptRecord record)
    {
        if (Spawn(record, 0, 1) is not { } r) return;
        r.A = (ushort)((record.Argument & 0xFF) % 3);
        r.Y = (ushort)((record.Argument >> 8 & 0xFF) << 8);
    }

    /// <summary>Never hit; while it lives its beam runs from the screen's left edge to it, and
    /// every 32 steps it lets out a craft on its path.</summary>
    private After Step33(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        r.Hit = 0;
        if (EnemySystem.OffSideScreen(r))
        {
            if (_laserSlot == slot) { Laser.Off(); _laserSlot = -1; }
            return After.Free;
        }
        _laserSlot = slot;
        Laser.On = true;
        // The lanes are screen pixels (X >> 7), from the left edge to the emitter.
        Laser.Lanes = Math.Min(255, r.X >> 7) << 8;
        Laser.MiddleLine = r.Y >> 8;
        Laser.NegatedHalfWidth = -2;
        Laser.LineCount = 4;
        if ((r.B++ & 31) == 0) LetOut(r);
        return After.Keep;
    }

    private void LetOut(ObjectRecord emitter)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0) return;
        var c = _e.PoolB.Slots[slot];
        c.Kind = Craft;
        c.Mode = 0x0606;
        c.Size = (byte)_e.ScaleHitPoints(1);
        c.Hit = 0;
        c.X = emitter.X;
        c.Y = emitter.Y;
        int path = Word(_paths33, 2 * emitter.A) - Paths33;
        c.A = (ushort)_paths33[path];
        c.B = (ushort)(path + 1);
        c.C = c.D = 0;
    }

    /// <summary>Follows its path: a heading, then turn and count pairs; a count of 0 ends the path
    /// and it keeps its heading.</summary>
    private After Step34(int slot, ObjectRecord r)
    {
        if (r.D == 0 && r.B != 0)
        {
            int turn = _paths33[r.B], count = _paths33[r.B + 1];
            if (count == 0) r.B = 0;
            else { r.C = (ushort)turn; r.D = (ushort)count; r.B += 2; }
        }
        if (r.D != 0)
        {
            r.A = (ushort)(r.A + (sbyte)r.C & 0xFF);
            r.D--;
        }
        var (vx, vy) = _e.Tables.VelocityBBAE(r.A);
        r.Vx = vx;
        r.Vy = vy;
        _e.MoveWithVelocity(r, 0);
        if (EnemySystem.OffSideScreen(r) || r.Y >= 0xF000) return After.Free;
        if (EnemySystem.TakeDamage(r)) return _e.Die(slot, r);
        _e.MaybeFire(r);
        return After.Keep;
    }

    // ---- $D6/$D7: the wall hatches -------------------------------------------------

    private void InitHatch(ScriptRecord record)
    {
        if (Spawn(record, 0, 8) is not { } r) return;
        r.A = (ushort)(record.Argument >> 8 & 1);
        r.B = 0;
        r.C = (ushort)_e.TilemapAddress(r.X, r.Y);
        r.D = (ushort)Math.Max(1, _hatchD6[8]);
        r.E = 0xFFFF;
        HatchPicture(r, _hatchD6[0]);
    }

    /// <summary>Goes through its eight phases, each a picture and a wait; it can be hit while the
    /// picture is open, and leaves its death picture.</summary>
    private After StepHatch(int slot, ObjectRecord r)
    {
        _e.MoveWithScenery(r);
        if (EnemySystem.OffSideScreen(r)) return After.Free;
        if (EnemySystem.TakeDamage(r))
        {
            int death = r.Kind == HatchD7 ? (r.A == 0 ? 0xFF03 : 0xFF47) : (r.A == 0 ? 0xFF89 : 0xFFD3);
            DrawHatch(death, r.C);
            return _e.Die(slot, r);
        }
        if (--r.D == 0)
        {
            r.B = (ushort)(r.B + 1 & 7);
            r.D = (ushort)Math.Max(1, _hatchD6[8 + r.B]);
            HatchPicture(r, _hatchD6[r.B]);
        }
        if (r.Mode != 0) _e.MaybeFire(r);
        return After.Keep;
    }

    private void HatchPicture(ObjectRecord r, int picture)
    {
        r.Mode = (ushort)(picture == 0 ? 0 : 0x0808);
        if (picture == r.E) return;
        r.E = (ushort)picture;
        int pointers = r.Kind == HatchD7 ? 0xFEC0 : 0xFF58;
        DrawHatch(Word(_hatchPictures, pointers - HatchPictures + 2 * (4 * r.A + picture)), r.C);
    }

    /// <summary>A picture list: tilemap words, $00FE and a byte for the next row (added to the
    /// row's start), $00FF the end.</summary>
    private void DrawHatch(int address, int destination)
    {
        int at = address - HatchPictures;
        int row = destination, word = destination;
        while (true)
        {
            int entry = Word(_hatchPictures, at);
            at += 2;
            if (entry == 0xFF) return;
            if (entry == 0xFE)
            {
                row = row + _hatchPictures[at++] & 0xFFFF;
                word = row;
            }
            else Patch(word++ & 0xFFFF, (ushort)entry);
        }
    }

    // ---- $CF: the gun and its missiles $36 ---------------------------------------

    private void InitCF(ScriptRecord record)
    {
        if (Spawn(record, 0, 1) is not { } r) return;
        StartPart(r, 0);
    }

    /// <summary>The gun's countdown ran out: a missile toward the ship, and the countdown again.</summary>
    private void StepGun(ObjectRecord r)
    {
        if (--r.C != 0) return;
        r.C = (ushort)Math.Max(1, _delaysEFA5[_e.Difficulty & 3]);
        int slot = _e.SpawnBullet(Missile, r);
        if (slot < 0) return;
        _e.PoolA.Slots[slot].A = (ushort)_e.AngleToShipSide(r);
    }

    /// <summary>Turns toward the ship by its difficulty's rate each step.</summary>
    private After Step36(int slot, ObjectRecord r)
    {
        int rate = _delaysEFA5[4 + (_e.Difficulty & 3)];
        int off = (sbyte)(_e.AngleToShipSide(r) - r.A);
        r.A = (ushort)(r.A + Math.Clamp(off, -rate, rate) & 0xFF);
        var (vx, vy) = _e.Tables.VelocityBBAE(r.A);
        r.Vx = vx;
        r.Vy = vy;
        _e.MoveWithVelocity(r, 0);
        return EnemySystem.OffSideScreen(r) || r.Y >= 0xF000 ? After.Free : After.Keep;
    }

    // ---- $95: the two hulls and their wave types $CA-$D0 ----------------------------

    private sealed class HullState
    {
        public bool On;
        public ushort X;
        public int At;
    }

    /// <summary>Starts a hull: the one at $0618 with the first list, or with the argument's bit 6
    /// the one at $0630 with the second.</summary>
    private void Init95(ScriptRecord record)
    {
        int h = (record.Argument & 0x40) != 0 ? 1 : 0;
        _hulls[h].On = true;
        _hulls[h].X = 0x8000;
        _hulls[h].At = (h == 0 ? HullLists : SecondHullList) - HullLists;
    }

    /// <summary>Section $95: BG2's height follows the camera, and each hull moves with its plane
    /// and lets out the entries of its list whose distance it has reached.</summary>
    public void StepHulls()
    {
        if (_e.Camera6 is { } camera) Height0604 = camera.Bg2V;
        for (int h = 0; h < 2; h++)
        {
            var hull = _hulls[h];
            if (!hull.On) continue;
            hull.X = (ushort)(hull.X + (h == 0 ? _e.Offsets.ShiftX : _e.Offsets.Bg2Shift));
            int distance = 0x80 - (hull.X >> 8) & 0xFF;
            while (true)
            {
                if (Word(_hull95Lists, hull.At) == 0) { hull.On = false; break; }
                if (_hull95Lists[hull.At] > distance) break;
                SpawnPart(h, _hull95Lists[hull.At + 1], _hull95Lists[hull.At + 2], _hull95Lists[hull.At + 3]);
                hull.At += 4;
            }
        }
    }

    private void SpawnPart(int hull, int vy, int type, int bits)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0) return;
        var r = _e.PoolB.Slots[slot];
        r.Kind = (ushort)type;
        r.X = 0x8800;
        r.Y = 0x7000;
        r.Vx = 0;
        r.Vy = (ushort)(sbyte)vy;
        r.A = (ushort)bits;
        r.C = r.D = r.E = 0;
        StartPart(r, hull);
    }

    /// <summary>The wave type's entry: D, the hitbox and the hit points; B is the hull.</summary>
    private void StartPart(ObjectRecord r, int hull)
    {
        int at = 6 * (r.Kind - FirstWave);
        r.D = (ushort)Word(_wave95Types, at);
        r.Mode = (ushort)Word(_wave95Types, at + 2);
        r.Size = (byte)_e.ScaleHitPoints(_wave95Types[at + 4]);
        r.Hit = 0;
        r.B = (ushort)hull;
        r.C = r.Kind switch
        {
            Gun => (ushort)Math.Max(1, _delaysEFA5[_e.Difficulty & 3]),
            0xCD => (ushort)Math.Max(1, _wave95Misc[24 + (_e.Difficulty & 3)]),
            _ => 0,
        };
        if (r.Kind == 0xCE) r.E = (ushort)_e.TilemapAddress(r.X, r.Y);
    }

    /// <summary>A hull's part rides its hull's plane; destroyed, it bursts into its hull piece.
    /// $CC aims and fires, $CD launches itself at the ship after its delay, $CE opens through the
    /// hatch pieces, $CF fires missiles.</summary>
    private After StepPart(int slot, ObjectRecord r)
    {
        bool launched = (r.A & 0x100) != 0;
        if (launched) _e.MoveWithVelocity(r, 0);
        else
        {
            r.X = (ushort)(r.X + (r.B == 0 ? _e.Offsets.ShiftX : _e.Offsets.Bg2Shift));
            r.Y = (ushort)(r.Y + r.Vy);
        }
        if (EnemySystem.OffSideScreen(r) || r.Y >= 0xF000) return After.Free;
        if (EnemySystem.TakeDamage(r))
        {
            _e.DrawHullPiece(r.B & 1, _e.HullPiece(r.A & 0x3C), _e.TilemapAddress(r.X, r.Y) & 0xFFF);
            return _e.Die(slot, r);
        }
        switch (r.Kind)
        {
            case 0xCC:
            {
                int mask = _wave95Misc[_e.Difficulty & 3];
                if ((_e.Rng.Next() & mask) == 0) _e.Fire(r);
                int angle = _e.AngleToShipSide(r);
                int picture = Word(_wave95Misc, 20 + 2 * (r.A & 1)) + _wave95Misc[4 + ((angle & 0xFF) >> 4)];
                Sprites?.DrawFlatAll(picture, r.X, r.Y >> 8);
                break;
            }
            case 0xCD:
                if (!launched && --r.C == 0)
                {
                    var (vx, vy) = _e.Tables.VelocityBBAE(_e.AngleToShipSide(r));
                    r.Vx = vx;
                    r.Vy = vy;
                    r.A |= 0x100;
                }
                break;
            case 0xCE:
                // A piece every 16 steps through the five hatch pieces, then it stays open.
                if ((r.C & 15) == 0 && r.C >> 4 < 5)
                    _e.DrawHullPiece(r.B & 1, _e.HullPieceWord(HatchPieces + 2 * (r.C >> 4)), r.E & 0xFFF);
                if (r.C >> 4 < 5) r.C++;
                break;
            case Gun:
                StepGun(r);
                break;
            default:
                _e.MaybeFire(r);
                break;
        }
        return After.Keep;
    }
}
