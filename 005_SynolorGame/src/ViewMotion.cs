using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Synolor.Core.Enemies;
using Synolor.Core.Flow;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Game;

/// <summary>
/// Everything the game layer redraws as it moves between two fixed frames,
/// derived from two of them.
/// </summary>
/// <remarks>
/// Renders run between two fixed steps. Every answer is the difference of the
/// two frames' pictures, scaled by how much of the step is still to go.
///
/// Whatever cannot be drawn from them comes back empty, and stands at its
/// newest picture.
/// </remarks>
public sealed class ViewMotion
{
    // Nothing moves, and nothing is here either.
    public static readonly ViewMotion None = new();

    /// <summary>
    /// What is added to each sprite's shown position, or nothing when no sprite moves.
    /// </summary>
    /// <remarks>
    /// A sprite is identified by what owns it, not by where it is in the list:
    /// the newest positions need not pair up with the ones drawn before.
    /// </remarks>
    private static Vector2[]? SpriteOffsets(StageFrameView? older, StageFrameView previous,
        StageFrameView newest, float keep)
    {
        var sprites = newest.Sprites;
        var owners = newest.SpriteOwners;
        if (sprites is null || sprites.Count == 0 || owners is null || owners.Count != sprites.Count)
            return null;

        var before = Index(previous);
        var beforeTheBefore = older is { } olderFrame ? Index(olderFrame) : null;
        // Moves are gathered per pool, slot and kind, so every piece sharing those three moves by
        // one offset or by none.
        var found = new Dictionary<(SpritePool, int, int), Vector2?>();

        for (var i = 0; i < sprites.Count; i++)
        {
            var owner = owners[i];
            // Sprites in the None pool are never moved.
            if (owner.Pool == SpritePool.None) continue;
            var key = (owner.Pool, owner.Slot, owner.Kind);
            // Once an owner is cut, no later piece can bring it back.
            if (found.TryGetValue(key, out var seen) && seen is null) continue;

            var now = sprites[i];
            OamEntry earlier;
            int over;
            // The previous frame is searched first. The older frame is only a fallback for a
            // sprite missing from it.
            if (before is not null && before.TryGetValue(owner, out var slot)) { earlier = slot; over = 1; }
            else if (beforeTheBefore is not null && beforeTheBefore.TryGetValue(owner, out slot))
            {
                earlier = slot; over = 2;
            }
            else continue;

            // A sprite whose size changed is skipped and stays at zero, without cutting its owner.
            if (earlier.Large != now.Large) continue; // rebuilt into another shape.
            // The difference is wrapped into -256..255 on a 512-wide axis, since + binds tighter
            // than &. For example, X 510 before and 2 now gives (508 + 256 & 511) - 256 = -4.
            var dx = (earlier.X - now.X + 256 & 511) - 256;
            // Same wrap on a 256-high axis, giving -128..127.
            var dy = (earlier.Y - now.Y + 128 & 255) - 128;

            // A sprite found only in the frame before the previous moved over two steps.
            var offset = new Vector2(dx / (float)over, dy / (float)over);
            // The limit is tested on the per-step offset, after dividing by the number of steps.
            if (Math.Abs(offset.X) > SpriteJump || Math.Abs(offset.Y) > SpriteJump)
            {
                found[key] = null;
                continue;
            }

            // Pieces of one owner that disagree on their move are held.
            if (seen is not { } last)
            {
                found[key] = offset;
                continue;
            }

            // Each later piece is compared with the first piece's offset, not with an average.
            if (Math.Abs(last.X - offset.X) > ShapeChange || Math.Abs(last.Y - offset.Y) > ShapeChange)
                found[key] = null;
        }

        var offsets = new Vector2[sprites.Count];
        var some = false;
        for (var i = 0; i < sprites.Count; i++)
        {
            var owner = owners[i];
            if (owner.Pool == SpritePool.None || !found.TryGetValue((owner.Pool, owner.Slot, owner.Kind), out var o)
                || o is not { } off) continue;
            offsets[i] = off * keep;
            some |= offsets[i] != Vector2.Zero;
        }
        // Null when every offset is zero, so callers can treat no array as no motion.
        return some ? offsets : null;
    }

    private static Dictionary<SpriteOwner, OamEntry>? Index(StageFrameView v)
    {
        var sprites = v.Sprites;
        var owners = v.SpriteOwners;
        // A frame whose lists are missing or differ in length gives no index, so none of its
        // sprites can be matched.
        if (sprites is null || owners is null || owners.Count != sprites.Count) return null;
        var map = new Dictionary<SpriteOwner, OamEntry>(sprites.Count);
        // If an owner appears twice, the first sprite is kept.
        for (var i = 0; i < sprites.Count; i++) map.TryAdd(owners[i], sprites[i]);
        return map;
    }
    public Vector2 Bg1 { get; init; }
    public float Bg1TopX { get; init; }
    public Vector2 Bg2 { get; init; }
    public Vector2 Band { get; init; }
    public float[]? Bg1VLines { get; init; }
    public float[]? Bg2HLines { get; init; }
    public float[]? Wave { get; init; }
    public float[]? Stars { get; init; }
    public float[]? Ripple { get; init; }
    public float[]? Columns { get; init; }
    public Vector2[]? Sprites { get; init; }

    /// <summary>The width of the water line, the one height moved between frames, in back-plane pixels.</summary>
    public float Bg3Y { get; init; }

    /// <summary>
    /// The mode-7 plane's correction.
    /// </summary>
    public Mode7Motion Mode7 { get; init; }

    /// <summary>
    /// A missing table or sprite array counts as zero.
    /// </summary>
    public bool IsZero =>
        Bg1 == Vector2.Zero && Bg1TopX == 0 && Bg2 == Vector2.Zero && Bg3Y == 0 && Band == Vector2.Zero
        && Mode7.IsZero
        && Zero(Bg1VLines) && Zero(Bg2HLines) && Zero(Wave) && Zero(Stars) && Zero(Ripple) && Zero(Columns)
        && Sprites?.All(s => s == Vector2.Zero) != false;

    static bool Zero(float[]? t) => t?.All(v => v == 0) != false;

    // ---- building -----------------------------------------------------------------------------

    /// <summary>What a stage's picture is built out of: the top field, the side scene, or the flooded side scene.</summary>
    /// <remarks>
    /// A motion between any two of them means nothing, so whatever kind either
    /// frame is, the other must be the same.
    /// </remarks>
    enum Kind { Top, Side, Flooded }

    /// <summary>
    /// A frame without a side scene is the top field. A side scene with water is flooded.
    /// </summary>
    static Kind KindOf(StageFrameView v)
    {
        if (v.Side is null) return Kind.Top;
        return v.Side.Water is null ? Kind.Side : Kind.Flooded;
    }

    /// <param name="older">
    /// The fixed frame before <paramref name="previous"/>, used only while it is
    /// of the same kind as the newest.
    /// </param>
    public static ViewMotion Build(StageFrameView? older, StageFrameView? previous, StageFrameView newest, double fraction)
    {
        // A missing previous frame or a change of kind moves nothing at all.
        if (previous is not { } prev || KindOf(prev) != KindOf(newest)) return None;

        // Sat at a fixed frame only the mode-7 plane still moves.
        if (fraction >= 1) return HeldMode7(older, prev, newest);

        // A fraction below zero is clamped, so keep stays within 0..1. For example, fraction 0.25
        // gives keep 0.75, and an 8-pixel step becomes 6.
        var keep = (float)(1 - Math.Clamp(fraction, 0, 1));
        // The older frame is dropped unless it is the same kind as the newest.
        var kept = SpriteOffsets(older is { } o && KindOf(o) == KindOf(newest) ? o : (StageFrameView?)null,
            prev, newest, keep);
        var m = KindOf(newest) switch
        {
            Kind.Top => Top(prev, newest, keep),
            Kind.Side => Side(prev.Side!, newest.Side!, keep,
                older is { } s && KindOf(s) == Kind.Side ? s.Side : null),
            _ => Flooded(prev.Side!, newest.Side!, keep),
        };
        // When the layers are held, the sprites still move on their own.
        return m is not null ? CopyWith(m, kept) : new ViewMotion { Sprites = kept };
    }

    /// <summary>
    /// Adds the sprites' motion to a view motion that is otherwise finished.
    /// </summary>
    static ViewMotion CopyWith(ViewMotion m, Vector2[]? sprites) => new()
    {
        Bg1 = m.Bg1,
        Bg1TopX = m.Bg1TopX,
        Bg2 = m.Bg2,
        Bg3Y = m.Bg3Y,
        Band = m.Band,
        Bg1VLines = m.Bg1VLines,
        Bg2HLines = m.Bg2HLines,
        Wave = m.Wave,
        Stars = m.Stars,
        Ripple = m.Ripple,
        Columns = m.Columns,
        Mode7 = m.Mode7,
        Sprites = sprites,
    };

    // ---- the parts ----------------------------------------------------------------------------

    /// <summary>What a sprite's offset may be before it is cut: thirty-two pixels.</summary>
    public const float SpriteJump = 32f;

    /// <summary>What pieces of one sprite may disagree on their move before it is cut: two pixels.</summary>
    public const float ShapeChange = 2f;

    /// <summary>What a position may move between two snapshots without being called a picture change instead.</summary>
    public const float LayerJump = 32f;
    /// <summary>What a matrix element may move between two snapshots without being called a picture change instead.</summary>
    public const float MatrixJump = 64f;

    /// <summary>Background positions wrap on 65536.</summary>
    const double Word = 65536;

    /// <summary>
    /// The mode-7 plane's motion: the difference of the matrix elements and the
    /// moves of the centre and scroll, or nothing when the split line changed,
    /// a matrix element jumped or a position jumped.
    /// </summary>
    static Mode7Motion Mode7Offsets(Mode7View? p, Mode7View? n, float keep, Mode7View? o = null)
    {
        // A changed split line, or any matrix element moving more than MatrixJump, holds the
        // plane.
        if (p is null || n is null || p.Split != n.Split) return default;

        var matrix = p.Matrix;
        var now = n.Matrix;
        if (Math.Abs(matrix.A - now.A) > MatrixJump || Math.Abs(matrix.B - now.B) > MatrixJump
                                                    || Math.Abs(matrix.C - now.C) > MatrixJump || Math.Abs(matrix.D - now.D) > MatrixJump)
            return default;

        // Smoothing over the older frame needs it to share the newest split line.
        var smooth = o is not null && o.Split == n.Split;

        float Whole(int pv, int nv, int ov)
        {
            // NaN marks a jump, so that the check after the constructor can hold the plane.
            if (Math.Abs(pv - nv) > LayerJump) return float.NaN;
            if (!smooth) return (pv - nv) * keep;

            // With an older frame on the same split, the older move is brought along too.
            if (Math.Abs(ov - nv) > LayerJump) return float.NaN;
            // Half the previous step is always applied, plus half the older step scaled by keep.
            // For example, older 0, previous 4 and newest 8 give -2 at keep 0 and -6 at keep 1.
            return (pv - nv) / 2f + (ov - nv) / 2f * keep;
        }

        var motion = new Mode7Motion(
            (matrix.A - now.A) * keep, (matrix.B - now.B) * keep, (matrix.C - now.C) * keep, (matrix.D - now.D) * keep,
            Whole(p.CentreX, n.CentreX, o?.CentreX ?? 0), Whole(p.CentreY, n.CentreY, o?.CentreY ?? 0),
            Whole(p.ScrollX, n.ScrollX, o?.ScrollX ?? 0), Whole(p.ScrollY, n.ScrollY, o?.ScrollY ?? 0));

        // Any position that jumped holds the whole plane.
        return float.IsNaN(motion.CentreX + motion.CentreY + motion.ScrollX + motion.ScrollY) ? default : motion;
    }

    /// <summary>
    /// The plane's motion while the view is sat on one frame.
    /// </summary>
    static ViewMotion HeldMode7(StageFrameView? older, StageFrameView prev, StageFrameView newest)
    {
        // Only a side scene with an older side frame behind it can move while held. Top and
        // flooded frames give None.
        if (KindOf(newest) != Kind.Side || older is not { } before || KindOf(before) != Kind.Side) return None;
        // With keep 0 the matrix terms vanish, and only the half step from the smoothed centre and
        // scroll can remain.
        var mode7 = Mode7Offsets(prev.Side!.Mode7, newest.Side!.Mode7, 0, before.Side!.Mode7);
        return !mode7.IsZero ? new ViewMotion { Mode7 = mode7 } : None;
    }

    /// <summary>
    /// What a line's point on the plane has moved by.
    /// </summary>
    /// <remarks>
    /// A zero motion moves nothing at any point.
    /// </remarks>
    public static (double X, double Y) Mode7Shift(Mode7View m, Mode7Motion d, int line)
    {
        // Checking here spares projecting the line twice when nothing moves.
        if (d.IsZero) return default;
        var matrix = m.Matrix;
        var (x0, y0) = Project(matrix.A, matrix.B, matrix.C, matrix.D, m.CentreX, m.CentreY, m.ScrollX, m.ScrollY, line);
        var (x1, y1) = Project(matrix.A + d.A, matrix.B + d.B, matrix.C + d.C, matrix.D + d.D, m.CentreX + d.CentreX, m.CentreY + d.CentreY,
            m.ScrollX + d.ScrollX, m.ScrollY + d.ScrollY, line);
        // The shift is the point with the correction applied less the point without it.
        return (x1 - x0, y1 - y0);
    }

    static (double X, double Y) Project(double a, double b, double c, double d, double cx, double cy,
        double sx, double sy, int line)
    {
        var x = sx - cx;
        var y = line + 1 + sy - cy;
        return (a * x + b * y + 256 * cx, c * x + d * y + 256 * cy);
    }

    /// <summary>
    /// Each entry's wrapped move, or nothing when either table is missing or
    /// the two differ in length.
    /// </summary>
    static float[]? Table<T>(IReadOnlyList<T>? previous, IReadOnlyList<T>? newest, Func<T, double> value,
        double modulus, float keep)
    {
        // Entries are paired by index, so the two tables must be the same length.
        if (previous is null || newest is null || previous.Count != newest.Count) return null;
        var t = new float[newest.Count];
        for (var i = 0; i < t.Length; i++)
            t[i] = Offset(value(previous[i]), value(newest[i]), modulus, keep);
        return t;
    }

    /// <summary>
    /// A wrapped layer position's movement between two snapshots.
    /// </summary>
    /// <remarks>
    /// A step larger than <paramref name="jump"/> is a picture change and moves nothing.
    /// </remarks>
    public static float Offset(double previous, double newest, double modulus, float keep, float jump = LayerJump)
    {
        var d = previous - newest;
        // Wraps the step into [-modulus/2, modulus/2). For example, 65530 before and 4 now on
        // 65536 gives 65526 - 65536 = -10, which is scaled by keep.
        d -= modulus * Math.Floor(d / modulus + 0.5);
        // A step over the limit gives zero rather than being capped at the limit.
        return Math.Abs(d) > jump ? 0 : (float)(d * keep);
    }

    /// <summary>The terrain field and the pictures it is drawn with.</summary>
    static ViewMotion? Top(StageFrameView p, StageFrameView n, float keep)
    {
        // Any change in how the field is built holds it rather than moving it.
        if (p.TablesBuilt != n.TablesBuilt || p.Bg1Flat != n.Bg1Flat
                                           || (p.Boss3 is null) != (n.Boss3 is null)
                                           || p.Bg2Strip != n.Bg2Strip
                                           || (p.Bg1VLines is null) != (n.Bg1VLines is null)
                                           || (p.Bg2HLines is null) != (n.Bg2HLines is null)
                                           || (p.Boss3?.Wave is null) != (n.Boss3?.Wave is null)) return null;

        return new ViewMotion
        {
            Bg1 = new Vector2(
                Offset(p.Bg1HScrollGround, n.Bg1HScrollGround, Word, keep),
                Offset((short)p.Bg1TablePosition, (short)n.Bg1TablePosition, Word, keep)),
            Bg1TopX = Offset(p.Bg1HScrollTop, n.Bg1HScrollTop, Word, keep),
            Bg2 = new Vector2(
                Offset(p.Bg2HScroll, n.Bg2HScroll, Word, keep),
                Offset((short)p.Bg2TablePosition, (short)n.Bg2TablePosition, Word, keep)),
            Bg1VLines = Table(p.Bg1VLines, n.Bg1VLines, v => v, Word, keep),
            Bg2HLines = Table(p.Bg2HLines, n.Bg2HLines, v => (short)v, Word, keep),
            Wave = Table(p.Boss3?.Wave, n.Boss3?.Wave, v => v & 0xFFFF, Word, keep),
        };
    }

    /// <summary>
    /// The side scene: both backgrounds, the band, the stars, the wave, the
    /// column offsets and the mode-7 plane.
    /// </summary>
    static ViewMotion? Side(SideViewFrame p, SideViewFrame n, float keep, SideViewFrame? o = null)
    {
        // Stage-six presence, star presence or a different arena screen holds the whole scene.
        if (p.Six is null != n.Six is null || p.Stars is null != n.Stars is null || p.ArenaScreen != n.ArenaScreen) return null;

        // The planes wrap on 512 on stage six, so the interpolation needs that
        // modulus rather than the background's own 65536.
        var modulus = n.Six is not null ? 512d : Word;
        var b1Scroll = new Vector2(
            Offset(p.Bg1HScroll, n.Bg1HScroll, modulus, keep),
            Offset(p.Bg1VScroll, n.Bg1VScroll, modulus, keep));

        // A column whose tile type changed is held.
        float[]? columns = null;
        // The 0x2000 bit must match between frames. Only the low ten bits move, wrapped on 1024.
        if (p.ColumnOffsets is { } pc && n.ColumnOffsets is { } nc && pc.Count == nc.Count)
        {
            columns = new float[nc.Count];
            for (var i = 0; i < nc.Count; i++)
                columns[i] = (pc[i] & 0x2000) == (nc[i] & 0x2000)
                    ? Offset(pc[i] & 0x3FF, nc[i] & 0x3FF, 1024, keep)
                    : 0;
        }

        var m = new ViewMotion
        {
            Bg1 = b1Scroll,
            Bg2 = new Vector2(
                Offset(p.Bg2HScroll, n.Bg2HScroll, modulus, keep),
                Offset(p.Bg2VScroll, n.Bg2VScroll, modulus, keep)),
            Band = p.Band is not null && n.Band is not null && p.Band.Value.FirstLine == n.Band.Value.FirstLine
                                                            && p.Band.Value.EndLine == n.Band.Value.EndLine
                                                            && p.Band.Value.OffsetPerTile == n.Band.Value.OffsetPerTile
                ? new Vector2(Offset(p.Band.Value.HScroll, n.Band.Value.HScroll, modulus, keep),
                              Offset(p.Band.Value.VScroll, n.Band.Value.VScroll, modulus, keep))
                : Vector2.Zero,
            Stars = n.Six is not null
                ? Table(p.Six?.Stars, n.Six?.Stars, v => v, 256, keep)
                : Table(p.Stars, n.Stars, v => v, 256, keep),
            Wave = Table(p.Six?.Bg1Wave, n.Six?.Bg1Wave, v => v, 512, keep),
            Columns = columns,
            Mode7 = Mode7Offsets(p.Mode7, n.Mode7, keep, o?.Mode7),
        };
        return m;
    }

    /// <summary>
    /// Flooded between the two frames: the backgrounds, the water line, the
    /// ripple and the wave, held whenever the water changed shape.
    /// </summary>
    static ViewMotion? Flooded(SideViewFrame p, SideViewFrame n, float keep)
    {
        // A changed water line, or a ripple or wave appearing or going, holds everything.
        if (p.Water is not { } a || n.Water is not { } b || a.WaterLine != b.WaterLine
                                                         || (a.Ripple is null) != (b.Ripple is null) || a.Bg1Wave is null != b.Bg1Wave is null) return null;
        return new ViewMotion
        {
            Bg1 = new Vector2(
                Offset(p.Bg1HScroll, n.Bg1HScroll, 512, keep),
                Offset(p.Bg1VScroll, n.Bg1VScroll, 512, keep)),
            Bg2 = new Vector2(
                Offset(p.Bg2HScroll, n.Bg2HScroll, Word, keep),
                Offset(p.Bg2VScroll, n.Bg2VScroll, Word, keep)),
            Bg3Y = Offset(a.Bg1V, b.Bg1V, 512, keep),
            Ripple = Table(a.Ripple, b.Ripple, v => v, Word, keep),
            Wave = a.Bg1Wave is { } a1 && b.Bg1Wave is { } b1
                ? [Offset(a1.Item1, b1.Item1, 512, keep),
                   Offset(a1.Item2, b1.Item2, 512, keep)]
                : null,
        };
    }
}
