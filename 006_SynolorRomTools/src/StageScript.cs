namespace Synolor.RomTools;

/// <summary>Stage scripts: reads the per-stage timing records that drive enemy waves and events.</summary>
/// <remarks>
/// Each stage has its own variable-length script.  A table in bank 1 at 34564 holds a 16-bit start
/// offset per stage into <see cref="Bank"/>; records are 5 bytes - a 16-bit position word, an
/// event-count byte and a 16-bit routine pointer.  A script ends where the next stage's script begins.
/// </remarks>
public static class StageScript
{
    /// <summary>File offset of the 16-bit per-stage start offset table.</summary>
    public const int StartTable = 0x1_8704;

    /// <summary>SNES ROM bank holding the stage scripts.</summary>
    public const int Bank = 28;

    /// <summary>Size in bytes of one script record.</summary>
    public const int RecordSize = 5;

    /// <summary>Offset within <see cref="Bank"/> where stage <paramref name="stageIndex"/>'s script begins.</summary>
    public static int Start(SnesRom rom, int stageIndex) =>
        rom.Word(1, 0x8704 + stageIndex * 2);

    /// <summary>Reads the records of stage <paramref name="stageIndex"/>'s script.</summary>
    public static IReadOnlyList<ScriptRecord> Read(SnesRom rom, int stageIndex)
    {
        int start = Start(rom, stageIndex);
        // The script ends at the nearest later start among stages 0-5. Stages sharing this start
        // are passed over, since only strictly greater offsets count. With no later start, the end
        // of the bank's offset space bounds it.
        int end = Enumerable.Range(0, 6).Select(s => Start(rom, s))
            .Where(o => o > start).DefaultIfEmpty(0x1_0000).Min();
        var records = new List<ScriptRecord>();
        // -1 matches no position, so the first record is always kept.
        int lastPosition = -1;
        // A trailing fragment shorter than a record is dropped; e.g. start 0x9000 and end 0x9012
        // give three records.
        for (int o = start; o + RecordSize <= end; o += RecordSize)
        {
            var r = new ScriptRecord(o,
                (ushort)rom.Word(Bank, o), rom.Byte(Bank, o + 2), (ushort)rom.Word(Bank, o + 3));
            // When no later script bounds this one, stop after the record at position 0x3FFF.
            if (end == 0x1_0000 && lastPosition == 0x3FFF) break;
            lastPosition = r.Position;
            records.Add(r);
        }
        return records;
    }
}
