namespace Synolor.Core.Objects;

using Synolor.Core.Enemies;

/// <summary>
/// The spark particle list: 25 records of timer, position and velocity.
/// A live record counts its timer down, moves by its velocity and is drawn
/// as a spark; it ends early when its x crosses either edge.
/// </summary>
public sealed class EffectList(MotionTables tables, Rng rng)
{
    public const int Count = 25;

    /// <summary>The sparks' sprite word.</summary>
    public const ushort SparkWord = 0x300E;

    public Particle[] Slots { get; } = [.. Enumerable
        .Range(0, Count)
        .Select(_ => new Particle())];

    /// <summary>
    /// Counts every live timer down, moves the record by its velocity and
    /// draws it as the spark. A record whose x wraps past either edge ends
    /// without moving.
    /// </summary>
    public void Step(SpriteList? sprites)
    {
        for (int i = 0; i < Count; i++)
        {
            var p = Slots[i];
            // A zero timer marks a free record, the same test Free uses.
            if (p.Timer == 0)
            {
                continue;
            }

            // A record at timer 1 moves and draws once more, then is free.
            p.Timer--;
            ushort x = (ushort)(p.X + p.Vx);
            // This tests whether bit 15 differs between the new and old x. $FFF0 + $0020 gives
            // $0010, which ends the record, while $7FF0 + $0020 gives $8010, which moves on.
            if ((x ^ p.X) is var carry && carry >= 0x8000)
            {
                // The head crossed the sign boundary: at either end of the
                // range the record ends.
                if (x < 0x0100 || x >= 0xFF00)
                {
                    // The ended record neither moves nor draws this frame.
                    p.Timer = 0;
                    continue;
                }
            }

            p.X = x;
            p.Y = (ushort)(p.Y + p.Vy);
            sprites?.SetOwner(SpritePool.Particles, i, 0);
            sprites?.DrawSpark(p.X >> 8, p.Y >> 8, SparkWord);
        }
    }

    /// <summary>
    /// The list's first free record — a timer clear, counting from
    /// <paramref name="from"/>.
    /// </summary>
    private Particle? Free(int from, out int index)
    {
        // A from at or past Count returns null, with index equal to from.
        index = from;
        while (index < Count)
        {
            if (Slots[index].Timer == 0)
            {
                return Slots[index];
            }

            index++;
        }

        return null;
    }

    /// <summary>
    /// Three sparks off the struck object: from its position backed off by
    /// its velocity, each with a random velocity around the object's, for 8
    /// frames. Nothing starts when the backed-off x is negative; the spray
    /// stops when no record is free.
    /// </summary>
    /// <param name="perspective">
    /// Scales the y through the perspective table.
    /// </param>
    public void Spray(ObjectRecord r, bool perspective = true)
    {
        // The table replaces the high byte of Y and keeps the low byte.
        ushort scaled = perspective ? (ushort)((tables.Perspective[r.Y >> 8] << 8) | (r.Y & 0xFF)) : r.Y;
        int from = 0;
        for (int i = 0; i < 3; i++)
        {
            // The search resumes at the record just found. Its timer is set below, so the next
            // round moves past it.
            var p = Free(from, out from);
            if (p is null)                               // no free entry: nothing started
            {
                return;
            }

            ushort x = (ushort)(r.X - r.Vx);
            // The x test is the same each round, so a negative x starts none of the three.
            if ((x & 0x8000) != 0)
            {
                continue;
            }

            p.X = (ushort)(x << 1);
            p.Y = (ushort)(scaled - r.Vy);
            // The random part is a multiple of 4 from −512 to 508, added to the object's vx. A
            // random 0 with vx 0 gives −512, which shifts to −128 and is stored as 128.
            int vx = (rng.Next() & 1020) - 512 + r.Vx;
            p.Vx = (ushort)(-((short)vx >> 2));
            // Here the range is −1024 to 1020 around vy, shifted down by 3 and negated.
            int vy = (rng.Next() & 2044) - 1024 + r.Vy;
            p.Vy = (ushort)(-((short)vy >> 3));
            p.Timer = 8;
        }
    }

    /// <summary>
    /// A ring of eight sparks off the struck object, one per angle, 16
    /// frames each, at half the vertical speed. Returns the low bit of the
    /// last spark's vertical speed, or 1 when the last had no free record.
    /// </summary>
    public int Ring(ObjectRecord r, bool topView = true)
    {
        ushort scaled = topView ? (ushort)((tables.Perspective[r.Y >> 8] << 8) | (r.Y & 0xFF)) : r.Y;
        int result = 1;
        foreach (int angle in new[] { 0xA0, 0x60, 0xC0, 0x40, 0xE0, 0x20, 0x80, 0 })
        {
            // Each search starts at 0; records filled earlier in this call already hold timer 16,
            // so they are passed over.
            var p = Free(0, out _);
            if (p is null)
            {
                // A missed angle resets the result to 1, so only the last angle decides it.
                result = 1;
                continue;
            }

            var (vx, vy) = tables.VelocityBBAE(angle);
            result = vy & 1;
            p.X = (ushort)(r.X << 1);
            p.Y = scaled;
            p.Vx = vx;
            p.Vy = (ushort)((short)vy >> 1);
            p.Timer = 16;
        }
        return result;
    }

    /// <summary>
    /// An aimed throw: offset from the given point along the angle and
    /// moving back against it, timer 32.
    /// </summary>
    public void Throw(ushort x, ushort y, int angle)
    {
        var p = Free(0, out _);
        if (p is null) { return; }

        var (vx, vy) = tables.VelocityBBAE(angle);
        p.X = (ushort)((x << 1) + (vx << 6) + 0x0400);
        p.Y = (ushort)((vy << 6) + y);
        p.Vx = (ushort)((-vx << 1) - 128);
        p.Vy = (ushort)(-vy << 1);
        p.Timer = 32;
    }

    /// <summary>
    /// A free particle from the given point, moving at twice the angle's
    /// speed, timer 32.
    /// </summary>
    public void Drift(ushort x, ushort y, int angle)
    {
        var p = Free(0, out _);
        if (p is null) { return; }

        var (vx, vy) = tables.VelocityBBAE(angle);
        p.X = (ushort)(x << 1);
        p.Y = y;
        p.Vx = (ushort)(vx << 1);
        p.Vy = (ushort)(vy << 1);
        p.Timer = 32;
    }

    /// <summary>
    /// A free particle offset along the angle from the given point, with
    /// the y through the perspective table, moving back against the angle,
    /// timer 12.
    /// </summary>
    public void Laser(ushort x, ushort y, int angle)
    {
        var p = Free(0, out _);
        if (p is null) { return; }

        var (vx, vy) = tables.VelocityBBAE(angle);
        p.X = (ushort)((vx << 4) + x << 1);
        p.Y = (ushort)((tables.Perspective[y >> 8] << 8 | p.Y & 0xFF) + (vy << 4));
        p.Vx = (ushort)(-vx << 1);
        p.Vy = (ushort)-vy;
        p.Timer = 12;
    }

    /// <summary>
    /// The 25 records, five little-endian words each in the order timer,
    /// x, y, vx, vy.
    /// </summary>
    public byte[] ToBytes()
    {
        // Each record takes ten bytes, 250 in all.
        byte[] b = new byte[Count * 10];
        for (int i = 0; i < Count; i++)
        {
            var p = Slots[i];
            ushort[] w = [p.Timer, p.X, p.Y, p.Vx, p.Vy];
            for (int k = 0; k < 5; k++)
            {
                b[i * 10 + 2 * k] = (byte)w[k];
                b[i * 10 + 2 * k + 1] = (byte)(w[k] >> 8);
            }
        }

        return b;
    }

    /// <summary>
    /// The array must hold at least 250 bytes. Timers are restored too, so free and live records
    /// come back as saved.
    /// </summary>
    public void FromBytes(byte[] b)
    {
        for (int i = 0; i < Count; i++)
        {
            ushort W(int k) => (ushort)(b[i * 10 + 2 * k] | (b[i * 10 + 2 * k + 1] << 8));
            var p = Slots[i];
            p.Timer = W(0);
            p.X = W(1);
            p.Y = W(2);
            p.Vx = W(3);
            p.Vy = W(4);
        }
    }

    /// <summary>One record of the particle list.</summary>
    public sealed class Particle
    {
        public ushort Timer, X, Y, Vx, Vy;
    }
}
