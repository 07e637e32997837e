using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Synolor.Assets.Pack;

/// <summary>
/// A saved screen: every piece the preview needs to rebuild it — the nametables, the tile sheets they draw, the palette, and how the two fit together (main and sub screen, or just one, and the colour maths that blends them).
public sealed record ScreenFile(
	string Name,
	string Note,
	string Palette,
	SortedDictionary<string, ChrSheetInfo> Chr,
	List<ScreenLayerInfo> Layers,
	int MainLayers,
	List<ScreenTextUse> Texts,
	List<ScreenEntryInfo> Entries
);

/// <summary>
/// One screen Layer: which tile sheet it draws (by name, into Chr), and where its nametable sits (TileOffset, in tiles). Entries are the map words whose tile numbers the checker saw it use — the table key for which palette Row each tile paints with.
public sealed record ScreenLayerInfo(
	string Name,
	string Chr,
	int TileOffset,
	int MapWord,
	int Columns,
	int Rows,
	List<int> Entries,
	string Note,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? TileSize = null
);
