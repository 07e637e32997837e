/*
 * Two positional records: a layer with its size, offset, opacity, visibility and cell values, and
 * a tileset with image and tile sizes, columns, margin and spacing.
 */
namespace Synolor.Assets.Pack;

using System.Collections.Generic;

/// <summary>
/// Data holds long values, so entries above the int range still fit.
/// </summary>
public sealed record TiledLayer(
    int Id,
    string Name,
    string Type,
    int Width,
    int Height,
    int X,
    int Y,
    double Opacity,
    bool Visible,
    List<long> Data
);

public sealed record TiledTileset(
    int Firstgid,
    string Name,
    string Image,
    int Imagewidth,
    int Imageheight,
    int Tilewidth,
    int Tileheight,
    int Tilecount,
    int Columns,
    int Margin,
    int Spacing
);
