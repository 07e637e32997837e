/*
 * Animates palette entries each time Step is called. A byte counter rising by 4 drives a
 * triangle-wave level s that scales three fixed colours. Then gate 3 scales five more colours, and
 * gate 4 rotates six colours through entries 81 to 86.
 */
namespace Synolor.Core.Stage;

using System.Collections.Generic;

public sealed class Stage3Colours(
    PaletteBuffer palette,
    IReadOnlyList<int> colours)
{
    public const int Base = 0xBDBB;

    private byte _c0;

    private int _c2;

    /// <summary>
    /// Maps an address to a list index, e.g. 48611 gives (48611 - 0xBDBB) / 2 = 20.
    /// </summary>
    private int Word(int address) => colours[(address - Base) / 2];

    public void Step(int gate)
    {
        _c0 += 4;
        // Inverting once bit 7 is set makes s climb 0 to 127 and fall back, e.g. _c0 = 0x84 gives
        // 0x7B.
        var s = (_c0 & 0x80) != 0 ? _c0 ^ 0xFF : _c0;
        s &= 0x7F;

        palette.Set(68, PaletteBuffer.Scale(Word(48611), (s / 2) + 192));
        palette.Set(69, PaletteBuffer.Scale(Word(48613), 255 - s));
        palette.Set(70, PaletteBuffer.Scale(Word(48615), s + 128));

        switch (gate)
        {
            case 3:
            {
                for (var i = 0; i < 5; i++)
                {
                    palette.Set(40 + i, PaletteBuffer.Scale(Word(48749 + (2 * i)), s + 128));
                }

                break;
            }

            case 4:
            {
                // _c2 counts 23 down to 0 and then wraps; from its initial 0 the first call gives
                // -1, so it resets to 23.
                _c2 = (_c2 & 0x1F) - 1;
                if (_c2 < 0)
                {
                    _c2 = 0x17;
                }

                // Even offset 0 to 10, advancing every two steps; wrapping at 12 cycles six words.
                var start = (_c2 >> 1) & 0xFE;
                for (var i = 0; i < 6; i++)
                {
                    palette.Set(81 + i, Word(48831 + start));
                    start += 2;
                    if (start == 12)
                    {
                        start = 0;
                    }
                }

                break;
            }
        }
    }
}
