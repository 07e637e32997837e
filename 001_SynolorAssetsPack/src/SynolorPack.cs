/*
 * Plain record types that hold sprite and ground tile data; a SpritesFile groups ship frames,
 * stage uploads, weapon graphics and an optional enemy cycle, each of which names a sheet.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Synolor.Assets.Pack;

public sealed record GroundLoadInfo(int Argument, int FirstTile, List<int> Tiles, string Source);

/// <summary>
/// EnemyCycle defaults to null, so a SpritesFile built without it has no enemy cycle.
/// </summary>
public sealed record SpritesFile(string Note, List<ShipFrameEntry> ShipFrames, List<SpriteUpload> StageUploads, List<WeaponGraphics> Weapons, EnemyCycle? EnemyCycle = null);

public sealed record EnemyCycle(string Sheet, int Frames, int TilesPerFrame, int FirstTile, int FirstCount, int SecondTile);

public sealed record ShipFrameEntry(int Frame, string Sheet, int FirstTile);

public sealed record SpriteUpload(int Tile, int Count, string Sheet, int SheetTile);

public sealed record WeaponGraphics(int Id, string Sheet);
