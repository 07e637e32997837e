namespace Synolor.Assets.Pack;

/// <summary>Describes one text table with its name, address, records, note, and optional per-row entries.</summary>
public sealed record TextTableInfo(string Name, string Address, List<string> Records, string Note, List<List<int>>? Entries = null);
