namespace Synolor.Core.Player;

/// <summary>
/// What the pad's buttons do once the attract movie has given way to a game.
/// </summary>
/// <remarks>
/// Each of these is a mask the title reads the pad word against. F347 fires what
/// $F34F took; F386 cycles selections by $F50C and $F516, which $F290 writes from
/// $F2A6 and $F2FE.
/// </remarks>
/// <param name="Fire">Hold to fire.</param>
/// <param name="SecondFire">Tap to fire the other grade.</param>
/// <param name="NextWeapon">Tap for the next weapon in the cycle.</param>
/// <param name="PreviousWeapon">Tap for the previous one.</param>
public sealed record ButtonMap(
    Pad Fire = Pad.B,
    Pad SecondFire = Pad.A,
    Pad NextWeapon = Pad.R,
    Pad PreviousWeapon = Pad.L);
