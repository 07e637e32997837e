namespace Synolor.RomTools;

/// <summary>
/// The continue countdown's data (mode 7 sub-state 8, $00:A73E): the ring's colour rows, the
/// sparks' places and the sparks' frames. The screen's loads are MenuScreens'.
/// </summary>
public static class ContinueScreen
{
    public const int RingRowTable = 0x04D6AF, RingRowCount = 10;
    public const int SparkTable = 0x058882, SparkCount = 6;
    public const int FrameTable = 0x04EB37, FramesPerSet = 15;

    /// <summary>
    /// The ring's colours, 16 words per row and 32 bytes apart; row (step &amp; $F8) / 8 goes to
    /// entries 16-31 each step, so steps 0-76 use rows 0-9.
    /// </summary>
    public static List<List<int>> RingRows(SnesRom rom) =>
        Enumerable.Range(0, RingRowCount).Select(row => Enumerable.Range(0, 16)
            .Select(i => rom.Word(RingRowTable >> 16, (RingRowTable & 0xFFFF) + 32 * row + 2 * i)).ToList()).ToList();

    /// <summary>
    /// The six sparks as [x, y, set, variant], four words each ($00:A773 starts spark n when the
    /// countdown's random draw is n).
    /// </summary>
    public static List<int[]> SparkPlaces(SnesRom rom) =>
        Enumerable.Range(0, SparkCount).Select(n => Enumerable.Range(0, 4)
            .Select(i => rom.Word(SparkTable >> 16, (SparkTable & 0xFFFF) + 8 * n + 2 * i)).ToArray()).ToList();

    /// <summary>
    /// The sparks' frames: sprite definitions 4 bytes apart from $04:EB37, 15 per set (frame
    /// (count &amp; $3C) / 4 of set s is definition 15s + frame), for every set a spark uses.
    /// </summary>
    public static List<List<int[]>> Frames(SnesRom rom) =>
        Enumerable.Range(0, FramesPerSet * (SparkPlaces(rom).Max(s => s[2]) + 1))
            .Select(k => WeaponSelect.Definition(rom, FrameTable + 4 * k)).ToList();
}
