using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Synolor.Assets.Pack {
    /// <summary>The ordered scroll-curve table of a layer, with its start
    /// speed and the speed after the trigger.</summary>
    public sealed record ScrollLayer(
        string Name,
        List<int> Curve, int StartSpeed, int SpeedAfterTrigger);

    /// <summary>One entry of the speed ramp table: the step command for
    /// reaching a target speed.</summary>
    public sealed record SpeedRampEntry(int Target, int Step);

    /// <summary>One stage layer (background or foreground) located in a stage
    /// bank: the metatile map, the metatile set and the character set, with
    /// the map's width in metatiles, its row count and the first row read.
    /// Direction tells in which way the level runs: <see cref="StageLayerInfo.Up"/> goes
    /// upward, <see cref="StageLayerInfo.Right"/> sideways.
    /// <c>null</c> means unspecified.</summary>
    public sealed record StageLayerInfo(
            string Name, string Map,
            string Metatiles, string Chr,
            int WidthInMetatiles, int RowCount, int FirstRowRead, string Note,
            string Direction = null) {
        /// <summary>Level runs upward.</summary>
        public const string Up = "up";
        /// <summary>Level runs sideways.</summary>
        public const string Right = "right";
    }

    /// <summary>
    /// Record equality compares the Metatiles list by reference, so two files holding equal entries
    /// in separate lists are not equal.
    /// </summary>
    public sealed record MetatileFile(int TableStart, List<MetatileEntry> Metatiles);

    /// <summary>
    /// Entries is an array, so equality and hashing use the array reference, not its contents, and
    /// a copy made with "with" shares the same array.
    /// </summary>
    public sealed record MetatileEntry(int Number, int[] Entries);

    /// <summary>A decoded script or waves table file.</summary>
    public sealed record ScriptFile(string Note, List<ScriptEntry> Records);

    /// <summary>
    /// System.Text.Json builds this record through its constructor, so the constructor parameters
    /// must keep matching the serialized property names.
    /// </summary>
    public sealed record ScriptEntry(
        string Address, int Position, int LevelFlags, string Kind,
        int Type, int Argument, string Bytes);
}
