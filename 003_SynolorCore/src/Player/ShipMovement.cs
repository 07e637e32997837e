namespace Synolor.Core.Player;

/// <summary>
/// The d-pad's own step: 294 per direction, 208 per axis when diagonal
/// (294 / sqrt(2)), bounded by the view's travel limits.
/// </summary>
public static class ShipMovement
{
    private const short Straight = 294;
    private const short Diagonal = 208;

    /// <summary>
    /// Any other combination, including no direction or opposing directions, does not move the
    /// ship.
    /// </summary>
    public static (short dx, short dy) Speed(Directions held) => held switch
    {
        Directions.Right => (Straight, 0),
        Directions.Left => (-Straight, 0),
        Directions.Down => (0, Straight),
        Directions.Up => (0, -Straight),
        Directions.Right | Directions.Down => (Diagonal, Diagonal),
        Directions.Left | Directions.Down => (-Diagonal, Diagonal),
        Directions.Right | Directions.Up => (Diagonal, -Diagonal),
        Directions.Left | Directions.Up => (-Diagonal, -Diagonal),
        _ => (0, 0)
    };

    /// <summary>
    /// CenterX is 59 x 256, so CentringPull is 0 for x from 15104 to 15359. For example, x 20000 is
    /// pulled left by 152. For x 10000 the pull is -160 wrapped to a ushort, so subtracting it
    /// moves x right by 160.
    /// </summary>
    public const ushort CenterX = 15104;

    /// <summary>
    /// The pull back toward CenterX: eight for every 256 units right of it.
    /// </summary>
    public static ushort CentringPull(ushort x) => (ushort)(((x >> 8) - 59) * 8);

    public const ushort MinX = 1280;
    public const ushort MaxX = 30976;
    public const ushort MinY = 24576;
    public const ushort MaxY = 48384;

    /// <summary>
    /// One step of the orbital view: the pull toward the centre, then the
    /// held direction's move within the travel limits.
    /// </summary>
    public static ShipPosition Step(ShipPosition ship, Directions held)
    {
        (short dx, short dy) = (Speed(held));
        (ushort x, ushort y) = (BoundedMove((ushort)(ship.X - CentringPull(ship.X)), ship.Y, dx, dy));
        // The pull is applied before the move, and its result is not checked against the limits.
        return new(x, y);
    }

    /// <summary>
    /// Moves each axis only where the result stays inside the orbital view's
    /// travel limits.
    /// </summary>
    public static (ushort x, ushort y) BoundedMove(ushort x, ushort y, short dx, short dy)
    {
        // A step that would cross a limit is dropped, not clamped, so the ship can stop up to one
        // step short. Minimums are inclusive and maximums exclusive, and a sum wrapping below zero
        // fails the maximum. For example, x 1400 with dx -294 gives 1106, which is below MinX, so
        // x stays 1400.
        ushort moved = (ushort)(x + dx);
        if (moved >= MinX && moved < MaxX) x = moved;
        moved = (ushort)(y + dy);
        if (moved >= MinY && moved < MaxY) y = moved;
        return (x, y);
    }

    private const short SideStraightY = 588; // straight down/up: 2 x the straight step's 294
    private const short SideDiagonalY = 416; // 2 x the diagonal step's 208
    public const ushort SideMinX = 1536;
    public const ushort SideMaxX = 28672;
    public const ushort SideMinY = 3072;
    public const ushort SideMaxY = 54272;

    /// <summary>
    /// The side view's eight-way speeds: the orbital view's, with the vertical
    /// step doubled.
    /// </summary>
    public static (short dx, short dy) SideSpeed(Directions held) => held switch
    {
        Directions.Right => (Straight, 0),
        Directions.Left => (-Straight, 0),
        Directions.Down => (0, SideStraightY),
        Directions.Up => (0, (short)-SideStraightY),
        Directions.Right | Directions.Down => (Diagonal, SideDiagonalY),
        Directions.Left | Directions.Down => (-Diagonal, SideDiagonalY),
        Directions.Right | Directions.Up => (Diagonal, (short)-SideDiagonalY),
        Directions.Left | Directions.Up => (-Diagonal, (short)-SideDiagonalY),
        _ => (0, 0)
    };

    /// <summary>
    /// Moves each axis only where the result stays inside the side view's
    /// travel limits.
    /// </summary>
    public static (ushort x, ushort y) SideBoundedMove(ushort x, ushort y, short dx, short dy)
    {
        ushort moved = (ushort)(x + dx);
        if (moved >= SideMinX && moved < SideMaxX) x = moved;
        moved = (ushort)(y + dy);
        if (moved >= SideMinY && moved < SideMaxY) y = moved;
        return (x, y);
    }

}

/// <summary>The ship's position in the orbital view.</summary>
public readonly record struct ShipPosition(ushort X, ushort Y);
