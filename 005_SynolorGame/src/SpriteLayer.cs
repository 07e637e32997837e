using Synolor.Assets.Pack;
using Synolor.Assets.Png;
using Synolor.Core.Player;
using Microsoft.Xna.Framework;

namespace Synolor.Game;

/// <summary>The CPU side of a stage's sprite tile page: tiles 0-255 from the stage's sprites file
/// (the ship's streamed frames, the stage uploads, the loadout's weapons, the enemies' animation
/// cycle) and tiles 256-511 from the fixed object sheet, laid out as RomTools' SpritePage builds
/// them at conversion time. <see cref="GpuSpriteLayer"/> draws from it.</summary>
public sealed class SpriteLayer
{
    /// <summary>The page's width in pixels (16 tiles) and its height (32 tile rows, 512 tiles).</summary>
    public const int Width = 128, Height = 256;
    /// <summary>The tiles each weapon takes, at page tile 32 × (slot + 1).</summary>
    public const int TilesPerWeapon = 32;
    /// <summary>The first tile of the fixed object sheet.</summary>
    public const int FixedFirst = 256;
    /// <summary>The fixed object sheet's key in the stage's chr.</summary>
    public const string FixedSheet = "obj-fixed";

    private readonly Pack _pack;
    private readonly StageFile _stage;
    private readonly SpritesFile _file;
    private readonly Dictionary<string, PngImage> _sheets = [];
    private readonly Dictionary<int, TileLoadInfo> _loads;
    /// <summary>The page as built once: fixed sheet, uploads, weapons, ship frame 1.</summary>
    private readonly byte[] _base = new byte[Width * Height];
    /// <summary>The page shown: the base plus the streamed frames and the tile loads.</summary>
    private readonly byte[] _page = new byte[Width * Height];
    private int _shipFrame = -1, _streamed = -1, _enemyFrame = -1;
    private IReadOnlyList<int>? _loadsShown;
    private int _loadsApplied;

    /// <summary>Bumped whenever the page changes; starts at 0.</summary>
    public int TileVersion { get; private set; }

    public SpriteLayer(Pack pack, StageFile stage, IReadOnlyList<int> loadout)
    {
        _pack = pack;
        _stage = stage;
        _file = pack.Sprites(stage.Name, stage);
        _loads = (stage.TileLoads ?? []).Where(l => l.Target == TileLoadInfo.Obj).ToDictionary(l => l.Argument);
        if (stage.Chr.ContainsKey(FixedSheet)) Copy(_base, FixedSheet, 0, FixedFirst, 256);
        // As SpritePage: ship frame 1's quarters, the weapons of the three slots, the stage's
        // uploads; the enemy frame goes last, since it overlaps the explosion's tiles.
        ShipFrame(_base, 1);
        for (int slot = 0; slot < 3 && slot < loadout.Count; slot++)
        {
            if (loadout[slot] == 0 || _file.Weapons.FirstOrDefault(w => w.Id == loadout[slot]) is not { } weapon) continue;
            Copy(_base, weapon.Sheet, 0, TilesPerWeapon * (slot + 1), TilesPerWeapon);
        }
        foreach (SpriteUpload upload in _file.StageUploads)
            Copy(_base, upload.Sheet, upload.SheetTile, upload.Tile, upload.Count);
        Array.Copy(_base, _page, _base.Length);
    }

    /// <summary>The loadout whose tiles the page holds: the first three slots' weapon ids (a lost
    /// slot keeps its id, since a restore brings it back).</summary>
    public static IReadOnlyList<int> LoadoutOf(WeaponSlots slots) =>
        [.. Enumerable.Range(0, 3).Select(i => slots[i] & ~WeaponSlots.LostBit)];

    /// <summary>Streams the ship frame and the enemy-cycle frame and applies the "obj" tile loads
    /// (by argument), bumping <see cref="TileVersion"/> when the page changed. A tile-load list
    /// that is a new instance or shorter replays from the built page; one that grew in place gets
    /// only its new entries.</summary>
    public void LoadTiles(int shipFrame, int enemyFrame, IReadOnlyList<int>? tileLoads)
    {
        tileLoads ??= [];
        bool changed = false;
        if (!ReferenceEquals(tileLoads, _loadsShown) || tileLoads.Count < _loadsApplied)
        {
            // Replaying starts from the base with this frame's streams.
            if (_loadsApplied > 0)
            {
                Array.Copy(_base, _page, _base.Length);
                _shipFrame = _enemyFrame = -1;
                changed = true;
            }
            _loadsShown = tileLoads;
            _loadsApplied = 0;
        }
        if (shipFrame != _shipFrame)
        {
            // Frame 0 streams nothing, so the last streamed frame stays.
            if (shipFrame >= 2) _streamed = shipFrame;
            if (_streamed >= 2) ShipFrame(_page, _streamed);
            _shipFrame = shipFrame;
            changed = true;
        }
        if (enemyFrame != _enemyFrame && _file.EnemyCycle is { } cycle)
        {
            // A frame's first tiles go to FirstTile, the rest to SecondTile.
            int first = enemyFrame * cycle.TilesPerFrame;
            Copy(_page, cycle.Sheet, first, cycle.FirstTile, cycle.FirstCount);
            Copy(_page, cycle.Sheet, first + cycle.FirstCount, cycle.SecondTile, cycle.TilesPerFrame - cycle.FirstCount);
            _enemyFrame = enemyFrame;
            changed = true;
        }
        for (; _loadsApplied < tileLoads.Count; _loadsApplied++)
        {
            // Unknown arguments and other targets are skipped but still count as applied.
            if (!_loads.TryGetValue(tileLoads[_loadsApplied], out TileLoadInfo? load)) continue;
            Copy(_page, load.Chr, 0, load.FirstTile, load.TileCount);
            changed = true;
        }
        if (changed) TileVersion++;
    }

    /// <summary>The page as 128×256 texels, the colour number (0-15) in R.</summary>
    public void CopyPage(Color[] texels)
    {
        for (int i = 0; i < _page.Length && i < texels.Length; i++)
            texels[i] = new Color((int)_page[i], 0, 0, 255);
    }

    /// <summary>A ship frame's two quarters: frame 1 fills tiles 8-15 and 24-31, any later frame
    /// tiles 0-7 and 16-23, from sheet tiles firstTile.. and firstTile + 16...</summary>
    private void ShipFrame(byte[] page, int frame)
    {
        if (_file.ShipFrames.FirstOrDefault(f => f.Frame == frame) is not { } entry) return;
        int at = frame == 1 ? 8 : 0;
        Copy(page, entry.Sheet, entry.FirstTile, at, 8);
        Copy(page, entry.Sheet, entry.FirstTile + 16, at + 16, 8);
    }

    /// <summary>Copies count tiles of a stage sheet, from its tile first, to the page from tile
    /// at. Tiles past the sheet's end or the page's are skipped.</summary>
    private void Copy(byte[] page, string sheetKey, int first, int at, int count)
    {
        if (!_sheets.TryGetValue(sheetKey, out PngImage? sheet))
            sheet = _sheets[sheetKey] = _pack.ReadPng(_stage.Chr[sheetKey].File);
        byte[] indices = sheet.Indices ?? throw new InvalidDataException($"{sheetKey}: a sprite sheet must be indexed");
        int perRow = sheet.Width / 8;
        for (int t = 0; t < count; t++)
        {
            int source = first + t, target = at + t;
            int sx = source % perRow * 8, sy = source / perRow * 8;
            if (sy + 8 > sheet.Height || target >= 512) continue;
            int tx = target % 16 * 8, ty = target / 16 * 8;
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    page[(ty + y) * Width + tx + x] = (byte)(indices[(sy + y) * sheet.Width + sx + x] & 15);
        }
    }
}
