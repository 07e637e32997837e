using Synolor.Assets.Pack;
using Synolor.Core.Stage;
using System;
using System.IO;

namespace Synolor.Game;

/// <summary>The native game's HUD (status bar) layer: glyphs from the HUD font sheet drawn
/// into a CPU plane of colour texels.</summary>
public sealed class HudLayer {
  /// <summary>The plane's width in pixels and the glyph table's row length (32 glyphs of 8 px).</summary>
  public const int Width = 256, Columns = 32;
  /// <summary>How many glyph rows the plane holds.</summary>
  public const int Rows = 4;

  private readonly HudLayout _layout;
  private readonly byte[] _font;
  private readonly int _fontWidth;

  /// <summary>Colour texel rows, allocated once and repainted by Paint.</summary>
  public Microsoft.Xna.Framework.Color[] Texels { get; } = new Microsoft.Xna.Framework.Color[Width * Rows * 8];

  /// <summary>Reads the HUD font sheet; a sheet without indexed colours fails here at load.</summary>
  public HudLayer(Pack pack, HudFile file, HudLayout layout) {
    _layout = layout;
    var font = pack.ReadPng(file.Chr);
    _font = font.Indices ?? throw new InvalidDataException($"{file.Chr}: the HUD font must be an indexed sheet");
    _fontWidth = font.Width;
  }

  /// <summary>Repaints the plane from the current HUD state — nothing lives between paints.</summary>
  public void Paint(StageHud hud, System.Collections.Generic.IReadOnlyList<Microsoft.Xna.Framework.Color> colours) {
    // Zero pixels are skipped below, so stale glyphs must be cleared first.
    Array.Clear(Texels);
    int[] cells = _layout.Build(hud, Rows);
    int cellsPerRow = _fontWidth / 8;
    for (int n = 0; n < cells.Length; n++) {
      int cell = cells[n];
      // Cell bits: 0–9 glyph, 10–12 palette, 14 flip X, 15 flip Y.
      int index = cell & 1023, palette = (cell >> 10) & 7;
      bool flipX = (cell & (1 << 14)) != 0, flipY = (cell & (1 << 15)) != 0;
      // 32 cells per plane row: cell 33 lands at (8, 8).
      int glyphX = n % Columns * 8, glyphY = n / Columns * 8;
      int srcX = index % cellsPerRow * 8, srcY = index / cellsPerRow * 8;
      // Glyphs whose rows lie past the end of the sheet are skipped.
      if ((srcY + 8) * _fontWidth > _font.Length) continue;
      for (int sy = 0; sy < 8; sy++)
        for (int sx = 0; sx < 8; sx++) {
          // Two bits give four colours per palette; colour 0 is transparent, and colours needs
          // palette * 4 + 3 entries.
          int pixel = _font[(srcY + (flipY ? 7 - sy : sy)) * _fontWidth + srcX + (flipX ? 7 - sx : sx)] & 3;
          if (pixel != 0) Texels[(glyphY + sy) * Width + glyphX + sx] = colours[palette * 4 + pixel];
        }
    }
  }
}
