/*
 * Reads per-stage scroll, speed and per-line colour tables from fixed ROM addresses, each a 24-bit
 * value split into bank (top byte) and 16-bit offset. Stage1 builds the common StageScrollTables.
 * Each other stage method calls Stage1 and either copies it with overrides or takes its start
 * speed, ramps, brightness base and fade steps into a SideScrollTables. ExpandHdma run-length
 * expands a table into one value per line for the 224 lines. FixedColours converts stage 2's
 * expanded gradient writes into 15-bit colours.
 */
namespace Synolor.RomTools;

/// <summary>
/// Stage 6's result: the side-scroll tables plus nine extra words read by Stage6.
/// </summary>
public sealed record Stage6ScrollTables(
    SideScrollTables Scroll, int BaseStart, int BaseBg1Speed, int BaseBg2Speed,
    int BaseTrigger, int BaseBg2SpeedAfter, int MainOffSpeed, int MainOnSpeed,
    int Bg2StopPosition, int Bg2Creep);

/// <summary>
/// Reads each stage's per-line scroll tables out of the ROM: the start speed, the two
/// 224-entry background curves, the speed ramps and triggers, and the backdrop and
/// haze line tables.
/// </summary>
public static class StageScrollData
{
    /// <summary>
    /// Every curve and expanded line table has exactly this many entries.
    /// </summary>
    public const int Lines = 224;
    public const int CurveTableBg1 = 0x1BF8D2;
    public const int CurveTableBg2 = 0x1BFA92;

    private const int SkyLinesOperand = 0x00ACD2;
    private const int SkyLowOperand = 0x00ACF8;
    private const int SkyHighOperand = 0x00AD0F;
    /// <summary>
    /// Stage1 reads all five and requires them to hold the same value.
    /// </summary>
    private static readonly int[] StartSpeedOperands =
        { 0x00E6D4, 0x00E734, 0x00E785, 0x00E806, 0x00E87D };
    private const int TriggerSpeeds = 0x018E7B;
    private const int TriggerDistanceOperand = 0x00FA49;
    /// <summary>
    /// Nine four-byte entries: an unsigned word, then a word read as signed.
    /// </summary>
    private const int RampTable = 0x01E929;
    private const int RampCount = 9;

    // Per-line backdrop and haze tables, and the brightness base.
    public const int BackdropTable = 0x1EFAB7;
    public const int HazeTable = 0x01861A;
    private const int BrightnessBaseOperand = 0x00C90E;

    // Stage 3 has its own trigger, second-layer start speed, line tables and horizontal range.
    private const int Stage3Bg2StartOperand = 0x00FA25;
    private const int Stage3TriggerOperand = 0x00FA32;
    private const int Stage3RangeOperand = 0x00CAD0;
    private const int Stage3BaseOperand = 0x00CB12;
    public const int Stage3HazeTable = 0x018664;
    public const int Stage3BackdropTable = 0x1EFB04;

    // Stage 5 has its own backdrop and a haze table of limited length.
    public const int Stage5HazeTable = 0x0186A6;
    public const int Stage5BackdropTable = 0x1EFB59;
    /// <summary>
    /// In Stage5, offsets from this point on read as 0, which ExpandHdma takes as the terminator.
    /// </summary>
    private const int Stage5HazeBytes = 0x42;

    // Stage 2 has its own trigger and a fixed-colour gradient table.
    private const int Stage2TriggerOperand = 0x00F9E5;
    public const int Stage2GradientTable = 0x1EFA78;

    // Stage 4 has its own stop position, trigger, camera start and two colour tables.
    private const int Stage4Bg2StopOperand = 0x00FA5E;
    private const int Stage4TriggerOperand = 0x00FA6F;
    private const int Stage4CameraStartOperand = 0x00E813;
    public const int Stage4ColoursA = 0x04C875;
    public const int Stage4ColoursB = 0x04C8B5;
    /// <summary>
    /// Each of the two colour tables is read as this many words, giving 14 values with A before B.
    /// </summary>
    public const int Stage4ColourWords = 7;

    /// <summary>
    /// Stage 6 reuses stage 2's trigger operand and passes 224 zero lines where Stage2 passes its
    /// gradient colours.
    /// </summary>
    public static Stage6ScrollTables Stage6(SnesRom rom)
    {
        var c = StageScrollData.Stage1(rom);
        // For example, 0x018E8F reads bank 0x01, offset 0x8E8F.
        int word(int address) => rom.Word(address >> 16, address & 0xFFFF);
        return new Stage6ScrollTables(
            new SideScrollTables(
                c.StartSpeed, word(0x018E8F), word(0x018E91), word(Stage2TriggerOperand), c.Ramps,
                new int[Lines], c.BrightnessBase, c.FadeStepsPerLevel),
            word(0x00EAFA), word(0x00EB78), word(0x00EB72), word(0x00F9F8),
            word(0x00FA04), word(0x02C836), word(0x02C849), word(0x00D01E), word(0x00D03A));
    }

    public static Stage4ScrollTables Stage4(SnesRom rom)
    {
        var c = StageScrollData.Stage1(rom);
        int word(int address) => rom.Word(address >> 16, address & 0xFFFF);
        return new Stage4ScrollTables(
            new SideScrollTables(
                c.StartSpeed, word(0x018E87), word(0x018E89), word(Stage4TriggerOperand), c.Ramps,
                new int[Lines], c.BrightnessBase, c.FadeStepsPerLevel),
            word(Stage4Bg2StopOperand), word(Stage4CameraStartOperand),
            Enumerable.Range(0, Stage4ColourWords).Select(
                i => word(Stage4ColoursA + 2 * i)).Concat(
                Enumerable.Range(0, Stage4ColourWords).Select(
                    i => word(Stage4ColoursB + 2 * i))).ToArray());
    }

    /// <summary>
    /// Bits 5, 6 and 7 of a write select which of red, green and blue take its low five bits.
    /// Unselected channels keep their earlier value, and all three start at 0. For example, 0x3F
    /// sets red to 31, then 0x50 sets green to 16, giving 31 | 16 &lt;&lt; 5 = 543.
    /// </summary>
    public static int[] FixedColours(int[] writes)
    {
        var colours = new int[writes.Length];
        int red = 0, green = 0, blue = 0;
        for (int y = 0; y < writes.Length; y++)
        {
            int value = writes[y], intensity = value & 0x1F;
            if ((value & 0x20) != 0) red = intensity;
            if ((value & 0x40) != 0) green = intensity;
            if ((value & 0x80) != 0) blue = intensity;
            // Shifts bind tighter than |, so red sits in the low five bits and blue in the high
            // five.
            colours[y] = red | green << 5 | blue << 10;
        }

        return colours;
    }

    public static SideScrollTables Stage2(SnesRom rom)
    {
        var c = StageScrollData.Stage1(rom);
        int word(int address) => rom.Word(address >> 16, address & 0xFFFF);
        return new SideScrollTables(
            c.StartSpeed, word(0x018E7F), word(0x018E81), word(Stage2TriggerOperand), c.Ramps,
            FixedColours(ExpandHdma(rom, Stage2GradientTable, 1)), c.BrightnessBase,
            c.FadeStepsPerLevel);
    }

    public static StageScrollTables Stage5(SnesRom rom)
    {
        var c = StageScrollData.Stage1(rom);
        int word(int address) => rom.Word(address >> 16, address & 0xFFFF);
        // In the haze reader, + binds tighter than >> and &, so the offset is added before the
        // split.
        return c with {
            Bg1SpeedAfterTrigger = word(0x018E8B), Bg2SpeedAfterTrigger = word(0x018E8D),
            Backdrop = ExpandHdma(rom, Stage5BackdropTable, 2),
            Haze = ExpandHdma(a => a < Stage5HazeBytes
                ? rom.Byte(Stage5HazeTable + a >> 16, Stage5HazeTable + a & 0xFFFF) : 0, 1) };
    }

    /// <summary>Stage 5's three constant-colour gradients, five words each.</summary>
    public static (int[] Dragon, int[] Boss, int[] Sea) Stage5Colours(SnesRom rom)
    {
        // The offset is advanced without carrying into the bank.
        int[] read(int address) => Enumerable.Range(0, 5)
            .Select(i => rom.Word(address >> 16, (address & 0xFFFF) + 2 * i)).ToArray();
        return (read(0x04BFB7), read(0x04BF73), read(0x04E077));
    }

    /// <summary>Stage 3: the common tables from <see cref="Stage1"/> with its own speeds,
    /// trigger, line tables and horizontal range.</summary>
    public static StageScrollTables Stage3(SnesRom rom)
    {
        int word(int address) => rom.Word(address >> 16, address & 0xFFFF);
        // Stage1 runs in full here, so its start-speed check also applies to stage 3.
        return Stage1(rom) with {
            Bg1SpeedAfterTrigger = word(0x018E83),
            Bg2SpeedAfterTrigger = word(0x018E85),
            TriggerDistance = word(Stage3TriggerOperand),
            Backdrop = ExpandHdma(rom, Stage3BackdropTable, 2),
            Haze = ExpandHdma(rom, Stage3HazeTable, 1),
            Bg2StartSpeed = word(Stage3Bg2StartOperand),
            TriggerOnBg1 = true,
            HorizontalRange = word(Stage3RangeOperand),
            HorizontalBase = word(Stage3BaseOperand) };
    }

    public static StageScrollTables Stage1(SnesRom rom)
    {
        // A local function may be called before its declaration, so word is usable here.
        int skyLines = word(SkyLinesOperand);
        int word(int address) => rom.Word(address >> 16, address & 0xFFFF);
        int[] curve(int table) => Enumerable.Range(0, Lines)
            .Select(line => line < skyLines ? 0 : word(table + 2 * line) - line & 0x1FF).ToArray();

        // Distinct leaves one value only when all five operands agree.
        var starts = StartSpeedOperands.Select(word).Distinct().ToList();
        if (starts.Count != 1)
            throw new InvalidDataException("The per-stage inits set different start speeds.");

        // The cast makes 0xFFF0 read as -16.
        var ramps = Enumerable.Range(0, RampCount)
            .Select(i => new SpeedRamp(word(RampTable + 4 * i), (short)word(RampTable + 4 * i + 2)))
            .ToArray();
        // The sky value is assembled from two separate operand bytes, low then high.
        return new StageScrollTables(
            skyLines,
            rom.Byte(SkyLowOperand >> 16, SkyLowOperand & 0xFFFF)
                | rom.Byte(SkyHighOperand >> 16, SkyHighOperand & 0xFFFF) << 8,
            curve(CurveTableBg1), curve(CurveTableBg2),
            starts[0], word(TriggerSpeeds), word(TriggerSpeeds + 2),
            word(TriggerDistanceOperand), ramps,
            ExpandHdma(rom, BackdropTable, 2), ExpandHdma(rom, HazeTable, 1),
            word(BrightnessBaseOperand), FadeStepsPerLevel: 8);
    }

    /// <summary>Run-length expansion of an HDMA table: a count whose top bit gives
    /// either a run of one repeated unit or a run of distinct units, terminated by 0.
    /// The last unit fills any lines that remain.</summary>
    public static int[] ExpandHdma(SnesRom rom, int tableAddress, int unitBytes) =>
        ExpandHdma(a => rom.Byte(tableAddress + a >> 16, tableAddress + a & 0xFFFF), unitBytes);

    /// <summary>
    /// A lead of 0 ends the table. 0x80 repeats one unit for 128 lines. 0x01 to 0x7F repeats one
    /// unit that many lines. 0x81 to 0xFF reads lead &amp; 0x7F distinct units. With one-byte
    /// units, 03 AA 82 11 22 00 gives AA AA AA 11 22, and 22 then fills the remaining 219 lines.
    /// </summary>
    public static int[] ExpandHdma(Func<int, int> byteAt, int unitBytes)
    {
        var lines = new int[Lines];
        int pointer = 0;
        int read()
        {
            int value = 0;
            // * binds tighter than <<, so byte i goes to bits 8i upward (little-endian).
            for (int i = 0; i < unitBytes; i++) value |= byteAt(pointer + i) << 8 * i;
            pointer += unitBytes;
            return value;
        }

        // current carries the last unit into the final fill. If the first lead is 0, every line
        // stays 0.
        int line = 0, current = 0;
        while (line < Lines)
        {
            int lead = byteAt(pointer++);
            if (lead == 0) break;
            int count = lead == 0x80 ? 0x80 : lead & 0x7F;
            bool separate = lead > 0x80;
            // In a repeated run the single unit is read once, before its lines are written.
            if (!separate) current = read();
            for (int i = 0; i < count && line < Lines; i++)
            {
                if (separate) current = read();
                lines[line++] = current;
            }
        }
        while (line < Lines) lines[line++] = current;
        return lines;
    }
}
