/*
 * Holds one stage-script entry; TriggerWord ORs Position with LevelFlags shifted up 14 bits.
 */
namespace Synolor.Core.Stage;

public readonly record struct ScriptRecord(int Position, int LevelFlags, bool IsCommand, int Type, int Argument)
{
    public int TriggerWord => Position | (LevelFlags << 14);
}
