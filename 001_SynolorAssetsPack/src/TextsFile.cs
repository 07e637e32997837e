namespace Synolor.Assets.Pack;

/// <summary>Describes a text asset file with a note, keyed text runs and text tables.</summary>
public sealed record TextsFile(
	string Note,
	SortedDictionary<string, List<TextRunInfo>> Records,
	List<TextTableInfo> Tables
);
