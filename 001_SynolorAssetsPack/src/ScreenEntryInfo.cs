namespace Synolor.Assets.Pack;

/// <summary>Describes one screen map entry with its word, value and use.</summary>
public sealed record ScreenEntryInfo(int Word, int Value, string Use);
