/*
 * Holds game options in one eight-slot integer array. Slots 0 to 3 are indices into ButtonCodes
 * for the button map, and slots 4 to 7 back the named properties. From fills the array from
 * FlowSettings.
 */
using System.Collections.Generic;
using System.Linq;
using Synolor.Core.Player;

namespace Synolor.Core.Flow;

public sealed class GameOptions
{
    public static readonly IReadOnlyList<Pad> ButtonCodes = [Pad.A, Pad.B, Pad.X, Pad.Y, Pad.R, Pad.L];
    public static readonly IReadOnlyList<int> LineValues = [6, 6, 6, 6, 5, 3, 2, 5, 0, 120];
    public int[] Values { get; } = [1, 0, 4, 5, 2, 1, 1, 2];
    public int TriggerSpeed { get => Values[4]; set => Values[4] = value; }
    public int Level { get => Values[5]; set => Values[5] = value; }
    public int Sound { get => Values[6]; set => Values[6] = value; }
    public int Brightness { get => Values[7]; set => Values[7] = value; }
    /// <summary>
    /// Each of Values[0] to Values[3] must lie in 0 to 5, or the ButtonCodes lookup throws.
    /// </summary>
    public ButtonMap Map => new(ButtonCodes[Values[0]], ButtonCodes[Values[1]], ButtonCodes[Values[2]], ButtonCodes[Values[3]]);
    /// <summary>
    /// Example: Brightness 2 gives 2 * 2 + 7 = 11.
    /// </summary>
    public int ScreenBrightness => ((2 * Brightness) + 7);

    public static GameOptions From(FlowSettings settings)
    {
        var options = new GameOptions
        {
            Level = settings.Level,
            Brightness = settings.Brightness,
        };
        var map = settings.Map;

        if (map is not null)
        {
            var pads = new[] { map.Fire, map.SecondFire, map.NextWeapon, map.PreviousWeapon };

            for (var index = 0; index < 4; index++)
            {
                // IndexOf returns -1 for a pad that is not in ButtonCodes, and Max clamps that to
                // 0, so the slot falls back to Pad.A.
                options.Values[index] = System.Math.Max(0, ButtonCodes.ToList().IndexOf(pads[index]));
            }
        }

        return options;
    }
}
