/*
 * Keeps the score, the hi-score and the next extend threshold as packed BCD of up to six digits.
 * Add sums the low four digits and then carries into the rest, saturates at 999999 and raises
 * HiScore to match.
 */
namespace Synolor.Core.Stage;

public sealed class Score
{
    public uint Value { get; set; }
    public uint HiScore { get; set; }
    public uint NextExtend { get; set; } = 0x3000;

    // Adds BCD points; returns 1 when the score reaches the next extend
    public int Add(int bcdPoints)
    {
        uint low = AddBcd(Value & 0xFFFF, (uint)bcdPoints, out bool carry);
        uint high = AddBcd(Value >> 16, 0, out _, carry);
        Value = high >= 0x100 ? 0x999999 : high << 16 | low;
        if (Value >= HiScore)
            HiScore = Value;
        if (Value < NextExtend)
            return 0;
        // At most one extend is counted per call; the threshold grows by 70 in its digits from the
        // hundreds up, so 3000 becomes 10000 and then 17000.
        uint next = AddBcd(NextExtend >> 8 & 0xFFFF, 0x70, out bool nextCarry);
        NextExtend = (nextCarry ? 0x1000000u : 0u) | next << 8 | NextExtend & 0xFF;
        return 1;
    }

    private static uint AddBcd(uint a, uint b, out bool carry, bool carryIn = false)
    {
        uint sum = 0;
        int digitCarry = carryIn ? 1 : 0;
        for (int digit = 0; digit < 4; digit++)
        {
            int value = (int)(a >> 4 * digit & 0xF) + (int)(b >> 4 * digit & 0xF) + digitCarry;
            digitCarry = value > 9 ? 1 : 0;
            if (digitCarry == 1)
                value -= 10;
            sum |= (uint)(value << 4 * digit);
        }
        carry = digitCarry == 1;
        return sum;
    }
}
