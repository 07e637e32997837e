using System.Collections.Generic;

namespace Synolor.Assets.Pack;

/// <summary>
/// Typed shapes for the JSON pack files: the manifest, palettes, tile sheets
/// and per-stage descriptions. Kept as records so comparisons between packs
/// work on values rather than on re-serialized text.
/// </summary>
public sealed record Manifest(string Format, int Version, string Generator, string SourceRomSha1,
    bool Rom, SortedDictionary<string, string> Files, List<SkippedItem> Skipped)
{
    /// <summary>
    /// A const, so other assemblies compile this text into themselves and must be rebuilt to see a
    /// change.
    /// </summary>
    public const string FormatName = "synolor-pack";
    /// <summary>
    /// Also a const, so the same rebuild rule as FormatName applies.
    /// </summary>
    public const int CurrentVersion = 1;
}

public sealed record SkippedItem(string Item, string Reason);

public sealed record PaletteFile(string Name, List<string> Colours, List<int> Raw,
    List<int> RunTimeColours, string? Note);

public sealed record ChrSheetInfo(string File, int BitsPerPixel, int TileCount, string Source);

/// <summary>
/// One stage's pieces file. Name identifies the stage; Palette names its palette file;
/// Script holds the stage script. Chr maps each tile-sheet key to its sheet details.
/// Layers lists the stage's layers. Scroll and Ground are optional. TileLoads lists
/// the tile loads when present. Index is an optional position. View is optional and
/// holds either "top" or "side". Sprites and Bg3 are optional.
/// </summary>
public sealed record StageFile(string Name, string Palette, string Script,
    SortedDictionary<string, ChrSheetInfo> Chr, List<StageLayerInfo> Layers,
    string? Scroll = null, string? Ground = null, List<TileLoadInfo>? TileLoads = null,
    int? Index = null, string? View = null, string? Sprites = null, string? Bg3 = null)
{
    /// <summary>
    /// The two values View is meant to hold. View itself is a plain string, and null means no view
    /// is given.
    /// </summary>
    public const string Top = "top";
    public const string Side = "side";
}
