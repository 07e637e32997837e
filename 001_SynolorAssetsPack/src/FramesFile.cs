using System.Collections.Generic;

namespace Synolor.Assets.Pack;

/// <summary>
/// Contract for a frames file. Maps sprite addresses to the tile pieces
/// they are built from and to the frame image that shows them.
/// </summary>
public sealed record FramesFile(string Note, List<SpriteDefinitionEntry> Definitions);

/// <summary>
/// Record equality compares Pieces by list reference, so entries with identical pieces are unequal
/// unless they share one list. PieceSize defaults to 16 and Use to null when omitted.
/// </summary>
public sealed record SpriteDefinitionEntry(
    string Address,
    int Flag,
    List<PieceEntry> Pieces,
    FrameImage Frame,
    int PieceSize = 16,
    string? Use = null);

public sealed record PieceEntry(
    int Dx,
    int Dy,
    int Tile,
    int Palette,
    int Priority,
    bool FlipX,
    bool FlipY);

public sealed record FrameImage(string File, int Width, int Height, int OriginX, int OriginY);

/// <summary>Contract for a .json map file (Tiled-native schema).</summary>
public sealed record TiledMap(
    string Type,
    string Version,
    string Orientation,
    string Renderorder,
    int Width,
    int Height,
    int Tilewidth,
    int Tileheight,
    bool Infinite,
    int Nextlayerid,
    int Nextobjectid,
    List<TiledLayer> Layers,
    List<TiledTileset> Tilesets);
