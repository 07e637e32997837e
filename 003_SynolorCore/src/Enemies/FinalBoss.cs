using System;
using System.Collections.Generic;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies;

/// <summary>The first stage's end boss: a body drawn into the BG1 tilemap that
/// descends into view and carries the background along while it moves, with an
/// arm that fires fans of shots, four legs, three contact boxes that pass their
/// hits on to it, and children it lets out of its mouth. Its destruction starts
/// the stage's end.
/// </summary>
public sealed class FinalBoss
{
    public const int Type = 0x3A;
    public const int Child = 0x89;
    public const ushort Debris = 0x15;

    // Every part is a record of the boss's own type in a fixed PoolB slot; A's low byte is the
    // slot and its high byte the state.
    private const int Body = 0, Arm = 1, FirstBox = 2, FirstLeg = 5, Parts = 9;

    private const int Descending = 0;
    private const int Fighting = 1;
    private const int Damaged = 2;
    private const int Destroyed = 3;

    private const int BoxState = 8;
    private const int LegState = 9;
    private const int FallingState = 10;

    /// <summary>Hit points the boss starts with.</summary>
    public const int HitPoints = 255;

    /// <summary>At or below these hit points the second half of the fight begins.</summary>
    public const int DamagedAt = 60;

    /// <summary>The hit box of the body and of its contact boxes (half width 6, half height 12),
    /// the one the stage 3 and stage 5 bosses' bodies use.</summary>
    public const ushort HitBox = 0x0C06;

    // Where the body starts, above the screen, where it comes to rest to fight, and the middle
    // its headings turn it back toward.
    private const ushort StartY = 0xE000;
    private const ushort FightY = 0x3000;
    private const ushort CentreX = 0x4000;

    public const int FlashList = 0xF095;
    public const int FlashListSet = 0xF09F;
    public const int FlashListSetLow = 0xF0A9;
    public const int DestroyedList = 0xF079;
    public const int DestroyedListLow = 0xF083;
    public const int GlowList = 0xF08D;

    /// <summary>The picture list of the wreck, named by the code rather than a table.</summary>
    public const int WreckPiece = 0xF5C6;

    // Sprite definitions the tables do not give: the arm's links and the children, drawn with
    // the mid-boss's debris and missile pictures of the same stage.
    private const int LinkPicture = 0x8C41;
    private const int ChildPicture = 0x93A7;
    private const int DebrisPicture = 35905;

    // Addresses the tables start at, so the notes' addresses can be read as they stand.
    private const int BossBase = 0xF031, ArmBase = 0xF04F, PartsBase = 0xF05E;

    private readonly EnemySystem _e;
    private readonly IReadOnlyList<int> _boss, _arm, _parts, _pieces, _opening;

    public FinalBoss(EnemySystem enemies)
    {
        _e = enemies;
        _boss = enemies.Data.Table("finalBoss");
        _arm = enemies.Data.Table("finalBossArm");
        _parts = enemies.Data.Table("finalBossParts");
        _pieces = enemies.Data.Table("finalBossPieces");
        _opening = enemies.Data.Table("finalBossOpening");
        _e.RegisterInit(Type, Init);
        _e.RegisterEnemy(Type, Step);
        _e.RegisterEnemy(Child, StepChild);
        _e.RegisterEnemy(Debris, StepDebris);
    }

    /// <summary>Steps left of the hit flash.</summary>
    public int Flash { get; private set; }

    /// <summary>The body's animation phase; its bit 7 picks the body's picture.</summary>
    public int Phase { get; private set; }

    /// <summary>How far the mouth is open, 0 to 3.</summary>
    public int Mouth { get; private set; }

    /// <summary>Children let out since the mouth last opened.</summary>
    public int Children { get; private set; }

    /// <summary>Steps left of the destruction.</summary>
    public int Timer { get; private set; }

    private ObjectRecord Slot(int s) => _e.PoolB.Slots[s];
    private SpriteList? Sprites => _e.Sprites;

    private static int State(ObjectRecord r) => r.A >> 8;

    private static void SetState(ObjectRecord r, int state) =>
        r.A = (ushort)((r.A & 0xFF) | ((state & 0xFF) << 8));

    /// <summary>One byte of a table, by the address the notes give.</summary>
    private static int Byte(IReadOnlyList<int> table, int tableBase, int address) => table[address - tableBase] & 0xFF;

    /// <summary>
    /// A little-endian word at any address of a byte table, odd ones too: the notes read words that
    /// overlap.
    /// </summary>
    private static int Word(IReadOnlyList<int> table, int tableBase, int address) =>
        Byte(table, tableBase, address) | Byte(table, tableBase, address + 1) << 8;

    /// <summary>An entry of finalBossPieces: a picture list's address in bank $1B.</summary>
    private int Piece(int address) => _pieces[(address - 0xF2F8) >> 1] & 0xFFFF;

    /// <summary>
    /// Only the low 16 bits count: 0x1234 becomes 0x3412.
    /// </summary>
    private static int SwapBytes(int v) => ((v & 255) << 8) | ((v >> 8) & 255);

    /// <summary>
    /// Returns difference / 128 as a 16-bit signed value, as MidBoss turns the body's X into the
    /// horizontal quarter word.
    /// </summary>
    private static ushort SignedHigh(int difference)
        => (ushort)(((difference << 1) >> 8 & 255) | ((difference & 0x8000) != 0 ? 0xFF00 : 0));

    // ---- the body ----

    /// <summary>
    /// Clears PoolB and fills the boss's slots: the body above the screen, the arm, the contact
    /// boxes and the legs. The section mode holds the scenery still while the body moves BG1.
    /// </summary>
    private void Init(ScriptRecord record)
    {
        foreach (var slot in _e.PoolB.Slots) { slot.Kind = 0; slot.Mode = 0; }
        for (int s = Body; s < Parts; s++)
        {
            var part = Slot(s);
            part.Kind = Type;
            part.Mode = 0;
            part.Size = 0;
            part.Hit = 0;
            part.Vx = part.Vy = part.B = part.C = part.D = part.E = 0;
            part.A = (ushort)s;
        }

        var r = Slot(Body);
        r.X = CentreX;
        r.Y = StartY;
        r.Vy = 0x0080;
        r.Size = HitPoints;
        SetState(r, Descending);
        for (int s = FirstBox; s < FirstLeg; s++)
        {
            var box = Slot(s);
            SetState(box, BoxState);
            // Each box keeps its offset from the body: the word in Vy and, swapped, in Vx.
            int offset = Word(_parts, PartsBase, 0xF073 + 2 * (s - FirstBox));
            box.Vy = (ushort)offset;
            box.Vx = (ushort)SwapBytes(offset);
        }
        for (int s = FirstLeg; s < Parts; s++) SetState(Slot(s), LegState);

        _e.SectionMode = Type;
        Flash = Phase = Mouth = Children = Timer = 0;
    }

    private After Step(int slot, ObjectRecord r)
    {
        switch (slot)
        {
            case Body: return StepBody(r);
            case Arm: return StepArm(r);
        }
        return State(r) switch
        {
            BoxState => StepBox(r),
            LegState => StepLeg(slot, r),
            FallingState => StepFallingLeg(r),
            _ => After.Keep,
        };
    }

    private After StepBody(ObjectRecord r)
    {
        switch (State(r))
        {
            case Descending: return Descend(r);
            case Fighting:
            case Damaged: return Fight(r);
            default: return Destruction(r);
        }
    }

    /// <summary>
    /// The body comes down half a pixel a step while the four opening pieces are drawn, one
    /// every 16 steps; it fights once it is in place.
    /// </summary>
    private After Descend(ObjectRecord r)
    {
        if ((r.B & 15) == 0 && r.B >> 4 < _opening.Count)
        {
            _e.DrawPicture(_opening[r.B >> 4] & 0xFFFF, 0);
        }
        r.B++;
        _e.MoveWithVelocity(r, 0);
        // Y wraps through 0 on the way down, so only 0x3000 to 0x7FFF counts as in place.
        if (r.Y >= FightY && r.Y < 0x8000)
        {
            r.Y = FightY;
            r.Vx = r.Vy = 0;
            r.B = 0;
            r.Mode = HitBox;
            SetState(r, Fighting);
            DrawBody();
        }
        return Follow(r);
    }

    /// <summary>
    /// The fight: hits and their flash, the glow, a new heading every 64 steps, the mouth and
    /// its children, and the body's pictures. Both halves of the fight run here.
    /// </summary>
    private After Fight(ObjectRecord r)
    {
        if (Hits(r))
        {
            return Destroy(r);
        }

        _e.Glow(GlowList, _e.Clock);

        if ((_e.Clock & 63) == 0)
        {
            // The heading comes from the quarter of the screen the body is in, so it keeps
            // turning back toward the middle. The table speed is taken at a quarter.
            int quarter = (r.X >= CentreX ? 1 : 0) | (r.Y >= FightY ? 2 : 0);
            var (vx, vy) = _e.Tables.VelocityBBAE(Byte(_boss, BossBase, 0xF031 + quarter));
            r.Vx = EnemySystem.Multiply(vx, 64);
            r.Vy = EnemySystem.Multiply(vy, 64);
        }
        _e.MoveWithVelocity(r, 0);

        StepMouth(r);

        int phase = Phase;
        Phase = Phase + 1 & 0xFF;
        if (((phase ^ Phase) & 0x80) != 0) DrawBody();
        if ((_e.Clock & 7) == 0)
        {
            _e.DrawPicture(Piece(0xF310 + 2 * (_e.Clock >> 3 & 3)), 0);
        }
        return Follow(r);
    }

    /// <summary>
    /// Takes the step's hits, passed on by the contact boxes too; no hit counts while the
    /// flash runs. Back as whether the body is destroyed.
    /// </summary>
    private bool Hits(ObjectRecord r)
    {
        if (Flash != 0)
        {
            // Flash bit 1 picks the lists; the weight goes 64, 56 ... 8.
            if ((Flash & 2) == 0)
            {
                _e.Blend(FlashList, Flash << 3);
            }
            else
            {
                _e.Blend(FlashListSet, Flash << 3);
                _e.Blend(FlashListSetLow, Flash << 3);
            }
            Flash--;
            return false;
        }

        bool wasHit = r.Hit != 0;
        if (EnemySystem.TakeDamage(r))
        {
            return true;
        }
        if (wasHit)
        {
            _e.Sounds.Add(9);
            Flash = 8;
            if (State(r) == Fighting && r.Size <= DamagedAt)
            {
                // The second half: one piece of debris and the body's second pictures.
                SetState(r, Damaged);
                _e.Sounds.Add(0x47);
                MakeDebris(r, 0);
                DrawBody();
            }
        }
        return false;
    }

    /// <summary>The body's picture by the phase's bit 7, from the second half's pair once damaged.</summary>
    private void DrawBody()
    {
        int first = State(Slot(Body)) == Damaged ? 0xF2FC : 0xF2F8;
        _e.DrawPicture(Piece(first + ((Phase & 0x80) != 0 ? 2 : 0)), 0);
    }

    /// <summary>
    /// Every 256 steps the mouth opens a step every 8, lets out its children when fully open and
    /// closes again. The first counter is the opening, the second the children let out.
    /// </summary>
    private void StepMouth(ObjectRecord r)
    {
        r.C++;
        if ((r.C & 7) != 0) return;
        // Steps 0 to 3 open the mouth, 4 to 6 close it, and it stays shut for the rest of the 32.
        int step = r.C >> 3 & 31;
        int mouth = step <= 3 ? step : Math.Max(0, 6 - step);
        if (step == 3) MakeChildren(r);
        else if (mouth == Mouth) return;
        Mouth = mouth;
        _e.DrawPicture(Piece(0xF300 + 2 * (Mouth & 3)), 0);
        _e.DrawPicture(Piece(0xF308 + 2 * (Children & 3)), 0);
    }

    /// <summary>
    /// One child for each difficulty level plus one, at the X offsets by the count.
    /// </summary>
    private void MakeChildren(ObjectRecord r)
    {
        int rate = Byte(_parts, PartsBase, 0xF06F + (_e.Difficulty & 3));
        Children = 0;
        for (int count = (_e.Difficulty & 3) + 1; count > 0; count--)
        {
            int slot = _e.PoolB.Allocate();
            if (slot < 0) return;
            var c = Slot(slot);
            c.Kind = Child;
            c.Mode = HitBox;
            c.Size = 1;
            c.Hit = 0;
            c.X = (ushort)(r.X + Word(_boss, BossBase, 0xF039 + 2 * (count - 1)));
            c.Y = r.Y;
            c.Vx = 0;
            c.Vy = 0x0100;
            c.A = 0;
            c.B = (ushort)rate;
            c.C = (ushort)rate;
            Children++;
        }
    }

    /// <summary>
    /// BG1 follows the body: the horizontal quarter word by its X and the vertical position by
    /// its Y, as MidBoss moves the background.
    /// </summary>
    private After Follow(ObjectRecord r)
    {
        if (_e.HScroll is { } h) h.Quarter = SignedHigh(CentreX - r.X);
        if (_e.Scroll is { } scroll)
        {
            scroll.Bg1.SetPosition((ushort)-((short)(r.Y - FightY) >> 8));
            scroll.Bg1.RebuildTable();
            _e.ScrollPosition = scroll.Bg1.Position;
        }
        return After.Keep;
    }

    /// <summary>
    /// Destroyed: the wreck's picture, the sound and the bonus; the children and the boxes are
    /// shot down, the arm and the boxes go and the legs fall.
    /// </summary>
    private After Destroy(ObjectRecord r)
    {
        r.Size = 0;
        r.Hit = 0;
        r.Mode = 0;
        r.Vx = r.Vy = 0;
        Flash = 0;
        Timer = 255;
        SetState(r, Destroyed);
        _e.DrawPicture(WreckPiece, 0);
        _e.Sounds.Add(0x60);
        _e.AddScore(0x3000);
        foreach (var s in _e.PoolB.Slots)
        {
            if (s.Kind == Child)
            {
                s.Size = 0;
                s.Hit = 0xFF;
            }
        }
        Slot(Arm).Free();
        for (int s = FirstBox; s < FirstLeg; s++) Slot(s).Free();
        for (int s = FirstLeg; s < Parts; s++)
        {
            var leg = Slot(s);
            SetState(leg, FallingState);
            leg.Mode = 0;
            leg.Vx = (ushort)Word(_arm, ArmBase, 0xF057 + 2 * (s & 3));
            leg.Vy = 0;
        }
        return After.Keep;
    }

    /// <summary>
    /// The colours fade toward the destruction lists as the timer runs down, with blasts about
    /// the body; at the end seven pieces of debris fly, the stage's end starts and the body goes.
    /// </summary>
    private After Destruction(ObjectRecord r)
    {
        // The weight is 255 less the timer, so it rises from 0 as the timer runs down.
        _e.Blend(DestroyedList, 255 - Timer);
        _e.Blend(DestroyedListLow, 255 - Timer);
        if ((Timer & 7) == 0)
        {
            _e.FireOrBlast(r);
            if ((Timer & 15) == 0) _e.Sounds.Add(0x45);
        }
        if (--Timer != 0)
        {
            return After.Keep;
        }
        for (int i = 0; i < 7; i++) MakeDebris(r, i);
        _e.Ship.StartStageEnd();
        return After.Free;
    }

    /// <summary>
    /// Debris i at the body plus the i-th offset: words at $F040 + 2i (X) and $F041 + 2i (Y).
    /// </summary>
    private void MakeDebris(ObjectRecord r, int i)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0) return;
        var d = Slot(slot);
        d.Kind = Debris;
        d.Mode = 0;
        d.X = (ushort)(r.X + Word(_boss, BossBase, 0xF040 + 2 * i));
        d.Y = (ushort)(r.Y + Word(_boss, BossBase, 0xF041 + 2 * i));
        // Vx counts the frames down, as for the explosions.
        d.Vx = 24;
    }

    // ---- the parts ----

    /// <summary>
    /// The arm: a chain of four links from the body, turned toward the ship a step every other
    /// frame, each link at its own angle offset; every 128 steps its tip fires a fan of shots.
    /// </summary>
    private After StepArm(ObjectRecord r)
    {
        var body = Slot(Body);
        r.X = body.X;
        r.Y = body.Y;
        if (State(body) == Descending) return After.Keep;

        int target = _e.AngleToShip(body);
        int angle = r.C & 0xFF;
        if ((_e.Clock & 1) == 0 && angle != target)
        {
            angle = (angle - target & 0x80) == 0 ? angle - 1 & 0xFF : angle + 1 & 0xFF;
            r.C = (ushort)angle;
        }

        // The links are 8 table steps apart; the Y = 4 link is the nearest.
        ushort x = body.X, y = body.Y;
        for (int k = 4; k >= 1; k--)
        {
            var (vx, vy) = _e.Tables.VelocityBBAE(angle + Byte(_arm, ArmBase, 0xF04E + k));
            x = (ushort)(x + 8 * (short)vx);
            y = (ushort)(y + 8 * (short)vy);
            Sprites?.DrawShip(LinkPicture, x, y);
        }

        if ((++r.B & 127) == 0)
        {
            var tip = new ObjectRecord { X = x, Y = y };
            int aim = _e.AngleToShip(tip);
            for (int n = (_e.Difficulty & 3) + 1; n >= 1; n--)
            {
                int slot = _e.SpawnBullet(EnemySystem.AimedBullet, tip);
                if (slot < 0) break;
                var shot = _e.PoolA.Slots[slot];
                (shot.Vx, shot.Vy) = _e.Tables.VelocityBBAE(aim + Byte(_arm, ArmBase, 0xF052 + n));
            }
            _e.Sounds.Add(25);
        }
        return After.Keep;
    }

    /// <summary>A contact box: kept at its offset from the body, it passes its hits on.</summary>
    private After StepBox(ObjectRecord r)
    {
        var body = Slot(Body);
        r.X = (ushort)(body.X + r.Vx);
        r.Y = (ushort)(body.Y + r.Vy);
        r.Mode = body.Mode;
        r.Size = body.Size;
        if (r.Hit != 0)
        {
            if (body.Hit < r.Hit) body.Hit = r.Hit;
            r.Hit = 0;
        }
        return After.Keep;
    }

    /// <summary>
    /// A leg, placed by slot &amp; 3: X offset by the word's high byte, Y offset added to the
    /// byte-swapped Y before it is swapped back, and its lower piece drawn. While the body
    /// descends the first two are bent, at their own offsets from the body.
    /// </summary>
    private After StepLeg(int slot, ObjectRecord r)
    {
        var body = Slot(Body);
        int n = slot & 3;
        if (State(body) == Descending && n < 2)
        {
            r.Y = body.Y;
            EnemySystem.PlaceAt(r, body, Word(_boss, BossBase, 0xF035 + 2 * n));
        }
        else
        {
            r.X = (ushort)(body.X + (Word(_parts, PartsBase, 0xF05E + 2 * n) & 0xFF00));
            r.Y = (ushort)SwapBytes(SwapBytes(body.Y) + Word(_parts, PartsBase, 0xF060 + 2 * n));
        }
        Sprites?.DrawShip(Word(_parts, PartsBase, 0xF067 + 2 * n), r.X, r.Y);
        return After.Keep;
    }

    /// <summary>A leg let go: it drifts by its vx, falls faster each step and goes off the screen.</summary>
    private After StepFallingLeg(ObjectRecord r)
    {
        r.Vy = (ushort)(r.Vy + 0x20);
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
        Sprites?.DrawShip(Word(_parts, PartsBase, 0xF067 + 2 * (r.A & 3)), r.X, r.Y);
        return After.Keep;
    }

    /// <summary>
    /// A child: it drops from the mouth and fires at the ship at its difficulty's rate until it
    /// is shot or leaves the screen.
    /// </summary>
    private After StepChild(int slot, ObjectRecord r)
    {
        if (EnemySystem.TakeDamage(r))
        {
            return _e.Die(slot, r);
        }
        _e.MoveWithVelocity(r, 0);
        if (r.Y >= 0xD000 || r.X >= 0x9000) return After.Free;
        if (r.C != 0 && --r.B == 0)
        {
            r.B = r.C;
            _e.Fire(r);
        }
        Sprites?.DrawShip(ChildPicture + (r.A++ & 4), r.X, r.Y);
        return After.Keep;
    }

    /// <summary>Debris: a large explosion's picture for its 24 frames.</summary>
    private After StepDebris(int slot, ObjectRecord r)
    {
        if (r.Y >= 0xE000 || --r.Vx == 0) return After.Free;
        Sprites?.DrawFlatAll(DebrisPicture, r.X, _e.Tables.Perspective[r.Y >> 8]);
        return After.Keep;
    }
}
