namespace Synolor.RomTools;

/// <summary>One five-byte record of a stage's event script.</summary>
public readonly record struct ScriptRecord(int Address, ushort TriggerWord, byte Type, ushort Argument)
{
    /// <summary>
    /// The low 14 bits give the position, 0 to 16383; the top two bits are LevelFlags.
    /// </summary>
    public int Position => TriggerWord & 0x3FFF;

    public int LevelFlags => TriggerWord >> 14;

    public bool IsCommand => Type == 0xFF;

    /// <summary>
    /// The low byte is the command and the high byte its argument.
    /// </summary>
    public int Command => Argument & 0xFF;

    public int CommandArgument => Argument >> 8;

    /// <summary>The five bytes as they sit in the script.</summary>
    public byte[] Bytes => [(byte)TriggerWord, (byte)(TriggerWord >> 8), Type, (byte)Argument, (byte)(Argument >> 8)];
}
