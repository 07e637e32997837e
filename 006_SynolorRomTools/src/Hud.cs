namespace Synolor.RomTools;

/// <summary>
/// HUD layout constants and the static-icon table: twelve icons with four
/// states each; a state points to six tile words, or is empty when its
/// pointer is zero.
/// </summary>
public static class Hud
{
    public const int IconTable = 0x01DD31, IconIds = 12, IconStates = 4;
    public const int ScoreOffset = 0x23, HiScoreOffset = 0x2D;
    public const int LivesOffset = 0x41, IconsOffset = 0x35;
    public const int LivesEntry = 0x2060;
    public const int MaxLivesShown = 9;
    public const int Priority = 0x2000;

    /// <summary>For each of the twelve icons, four states of six tile words each.</summary>
    public static List<List<List<int>>> ReadIcons(SnesRom rom) =>
        [.. Enumerable.Range(0, IconIds).Select(id =>
            (List<List<int>>)[.. Enumerable.Range(0, IconStates).Select(state =>
            {
                // Bank 1 offset of IconTable, one word per (id, state); icon 2 state 1 reads its
                // pointer from $DD43. A zero pointer gives an empty state.
                int pointer = rom.Word(1, 0x00DD31 + 2 * (IconStates * id + state));
                return pointer == 0 ? [] : (List<int>)[.. Enumerable.Range(0, 6)
                    .Select(k => rom.Word(1, pointer + 2 * k))];
            })])];

    /// <summary>
    /// Digits map to 1..10, A..Z to 11..36, any other char to 0; 'A' gives $200B.
    /// </summary>
    public static int FontEntry(char c) => Priority |
        (c is >= '0' and <= '9' ? c - '0' + 1 :
         c is >= 'A' and <= 'Z' ? c - 'A' + 11 : 0);
}
