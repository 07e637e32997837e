/*
 * Builds a flat tile map for the stage HUD, MapWidth entries per row, from the layout's positions
 * and a StageHud's state. Build writes fixed tiles, push-start text, both scores, lives and icon
 * tiles in that order, so a later write wins where cells overlap; Put drops any cell beyond the
 * given rows or past column 31.
 */
namespace Synolor.Core.Stage;

public readonly record struct HudNumber(int Row, int Column, int Digits, int DigitBase);

public sealed record HudLayout(
    int Blank,
    IReadOnlyList<(int Row, int Column, int Entry)> Fixed,
    HudNumber Score,
    HudNumber HiScore,
    (int Row, int Column, int Digits, int DigitBase) Lives,
    (int Row, int Column, int Stride) Icons,
    IReadOnlyList<IReadOnlyList<IReadOnlyList<int>>> IconsById)
{
    public const int MapWidth = 32;

    public IReadOnlyList<int> PushStartText { get; init; } = [];

    public int[] Build(StageHud hud, int rows = 3)
    {
        int[] map = new int[MapWidth * rows];
        foreach (var (row, column, entry) in Fixed)
            Put(row, column, entry);
        if (hud.PushStart)
            for (int i = 0; i < PushStartText.Count; i++)
                Put(2, 11 + i, PushStartText[i] | 0x2000);

        foreach (var (layout, value) in new[] { (Score, hud.Score), (HiScore, hud.HiScore) })
        {
            bool significant = false;
            for (int i = 0; i < layout.Digits; i++)
            {
                // The value is read as BCD, one nibble per digit, most significant first, and
                // leading zeros stay Blank: six digits of 0x001230 give Blank, Blank, DigitBase+1,
                // +2, +3, +0, and a value of 0 is all Blank.
                int digit = (int)((value >> 4 * (layout.Digits - 1 - i)) & 0xF);
                significant |= digit != 0;
                Put(layout.Row, layout.Column + i, significant ? layout.DigitBase + digit : Blank);
            }
        }
        for (int p = 0; p < hud.LivesRow.Count; p++)
            Put(Lives.Row, Lives.Column + p, hud.LivesRow[p] ? Lives.Digits : Blank);
        for (int slot = 0; slot < hud.Icons.Count; slot++)
        {
            var (row, column) = hud.Icons[slot];
            if (row >= IconsById.Count || IconsById[row][column].Count == 0)
                continue;
            var tile = IconsById[row][column];
            for (int i = 0; i < tile.Count; i++)
                Put(Icons.Row + i / Icons.Stride, Icons.Column + slot * Icons.Stride + i % Icons.Stride,
                    tile[i]);
        }

        return map;

        void Put(int row, int column, int entry)
        {
            if (row < rows && column < MapWidth)
                map[row * MapWidth + column] = entry;
        }
    }
}
