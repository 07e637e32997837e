/*
 * Sets Value on each step. A positive Timer counts down and holds Value at 0, and a negative one
 * pins it at 255; otherwise Value sums weighted terms for weapons, progress, lives, stage, rapid
 * fire, difficulty and clock.
 */
using Synolor.Core.Player;

namespace Synolor.Core.Stage;

public sealed class Rank
{
    public const int GracePeriod = 256;

    public int Value { get; private set; }

    public int Timer { get; set; }

    public void Step(WeaponSlots slots, ushort stagePosition, int lives, int stageIndex,
        int rapidFire, int difficulty, ushort clock)
    {
        if (Timer != 0)
        {
            if (Timer < 0)
                Value = 255;
            else
            {
                Timer--;
                Value = 0;
            }
            return;
        }
        int weapons = (slots.IsLost(0) ? 0 : 1) + 1 + (slots.IsLost(1) ? 0 : 1);
        int rank = 5 * weapons + ((stagePosition >> 8) & 0xFC)
            + 8 * (lives - 1) + 4 * stageIndex + 8 * rapidFire + 48 * difficulty
            + ((clock >> 8) & 0x0C);
        // Sums above 255 clamp to 255, and so do negative sums, through the ushort cast.
        Value = (ushort)rank >= 256 ? 255 : rank;
    }
}
