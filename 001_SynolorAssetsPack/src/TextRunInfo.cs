namespace Synolor.Assets.Pack;

/// <summary>Describes one text run with its word and entries.</summary>
public sealed record TextRunInfo(int Word, List<int> Entries);
