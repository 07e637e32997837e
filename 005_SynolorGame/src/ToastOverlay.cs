/*
 * Draws a one-line status band and centred menu panels with a SpriteBatch, using a bitmap font
 * unpacked once in the constructor. The constructor turns each packed glyph into a strip in a
 * one-row texture and makes a 1 × 1 white texture that is tinted for the band, the panel and the
 * selection bar. Draw and DrawMenu each pick a whole-number scale from the window size, draw a
 * translucent backdrop, then call Text, which maps each character to its strip in the font
 * texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Synolor.Game;

/// <summary>
/// Draws the status band and the options and first-run menus over the window, at the
/// window's resolution. It runs before any pack exists, so its font is a 5 × 7 bitmap font
/// held here: the printable ASCII characters.
/// </summary>
public sealed class ToastOverlay : IDisposable
{
    private const int GlyphWidth = 5, GlyphHeight = 7, CellWidth = 6, CellHeight = 10;

    private const string Characters = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~";
    /// <summary>
    /// One 35-bit value per character of Characters, in the same order, read as five bits per row
    /// from the top.
    /// </summary>
    private static readonly long[] Glyphs =
    [
        0x000000000, 0x108421004, 0x294000000, 0x295F57D4A, 0x11F4717C4, 0x632222263,
        0x32544564D, 0x108800000, 0x088842082, 0x208210888, 0x009575480, 0x0084F9080,
        0x000003088, 0x0000F8000, 0x00000018C, 0x002222200, 0x3A33AE62E, 0x11842108E,
        0x3A211111F, 0x7C441062E, 0x08CA97C42, 0x7E1E0862E, 0x1910F462E, 0x7C2222108,
        0x3A317462E, 0x3A317844C, 0x018C03180, 0x018C03088, 0x088882082, 0x001F07C00,
        0x208208888, 0x3A2111004, 0x3A37ADE0F, 0x3A31FC631, 0x7A31F463E, 0x3A308422E,
        0x7A318C63E, 0x7E10F421F, 0x7E10F4210, 0x3A30BC62F, 0x4631FC631, 0x38842108E,
        0x1C4210A4C, 0x4654C5251, 0x42108421F, 0x4775AC631, 0x4639ACE31, 0x3A318C62E,
        0x7A31F4210, 0x3A318D64D, 0x7A31F5251, 0x3E107043E, 0x7C8421084, 0x46318C62E,
        0x46318C544, 0x4631AD6AA, 0x462A22A31, 0x462A21084, 0x7C222221F, 0x39084210E,
        0x020820820, 0x38421084E, 0x115100000, 0x00000001F, 0x208000000, 0x000E0BE2F,
        0x4216CC63E, 0x000E8422E, 0x042D9C62F, 0x000E8FE0E, 0x1928E2108, 0x01F18BC2E,
        0x4216CC631, 0x100C2108E, 0x080610A4C, 0x4212A6292, 0x30842108E, 0x001AAD631,
        0x0016CC631, 0x000E8C62E, 0x001E8FA10, 0x000D9BC21, 0x0016CC210, 0x000E8383E,
        0x211C42126, 0x00118C66D, 0x00118C544, 0x00118D6AA, 0x001151151, 0x00118BC2E,
        0x001F1111F, 0x088441082, 0x108421084, 0x208411088, 0x0008A8800,
    ];

    private readonly GraphicsDevice _device;
    private readonly SpriteBatch _batch;
    private readonly Texture2D _font;
    private readonly Texture2D _white;

    public ToastOverlay(GraphicsDevice device)
    {
        _device = device;
        _batch = new SpriteBatch(device);
        // One row of glyphs, white where a glyph's bit is set; bit 34 is the top-left pixel.
        var texels = new Color[Glyphs.Length * GlyphWidth * GlyphHeight];
        for (int g = 0; g < Glyphs.Length; g++)
            for (int y = 0; y < GlyphHeight; y++)
                for (int x = 0; x < GlyphWidth; x++)
                    if ((Glyphs[g] >> (34 - y * GlyphWidth - x) & 1) != 0)
                        texels[y * Glyphs.Length * GlyphWidth + g * GlyphWidth + x] = Color.White;
        _font = new Texture2D(device, Glyphs.Length * GlyphWidth, GlyphHeight);
        _font.SetData(texels);
        _white = new Texture2D(device, 1, 1);
        _white.SetData([Color.White]);
    }

    /// <summary>Draws one line of text in a band along the bottom of the window.</summary>
    public void Draw(string text, int width, int height)
    {
        // The scale leaves a cell of margin on each side and caps the band at a twelfth of the
        // height. For 20 characters at 1280 × 720: 1280 / 132 = 9 and 720 / 120 = 6, so the scale
        // is 6.
        int scale = Math.Max(1, Math.Min(width / ((text.Length + 2) * CellWidth), height / (12 * CellHeight)));
        int bandHeight = (CellHeight + 4) * scale;
        _batch.Begin(samplerState: SamplerState.PointClamp);
        _batch.Draw(_white, new Rectangle(0, height - bandHeight, width, bandHeight), Color.Black * 0.75f);
        // The text starts one cell in and 3 × scale below the band's top, so the 7-pixel glyphs
        // sit inside the 14-pixel band.
        Text(text, CellWidth * scale, height - bandHeight + 2 * scale + scale, scale, Color.White);
        _batch.End();
    }

    /// <summary>Draws the menu's rows in a panel over the middle of the window.</summary>
    public void DrawMenu(IReadOnlyList<MenuRow> rows, int width, int height, bool large = false)
    {
        // Two extra columns give a cell of margin on each side; an empty list still gets a panel
        // FirstRunSetup.Columns wide.
        int columns = Math.Max(FirstRunSetup.Columns, rows.Count == 0 ? 0 : rows.Max(r => r.Text.Length)) + 2;
        int scale = Math.Max(1, Math.Min(width / (columns * CellWidth), height / ((rows.Count + 2) * CellHeight)));
        // Unless large is set, a scale above 2 is halved and rounded up: 5 becomes 3 and 4 becomes
        // 2.
        if (!large && scale > 2) scale = scale / 2 + scale % 2;
        int panelWidth = columns * CellWidth * scale, panelHeight = (rows.Count + 2) * CellHeight * scale;
        int left = (width - panelWidth) / 2, top = (height - panelHeight) / 2;
        _batch.Begin(samplerState: SamplerState.PointClamp);
        _batch.Draw(_white, new Rectangle(left, top, panelWidth, panelHeight), Color.Black * 0.85f);
        for (int i = 0; i < rows.Count; i++)
        {
            // Row i is drawn one row below the panel's top, leaving an empty row above the first
            // and below the last.
            int x = left + CellWidth * scale, y = top + (i + 1) * CellHeight * scale;
            var (text, kind) = rows[i];
            if (kind == MenuRowKind.Selected)
                _batch.Draw(_white, new Rectangle(left + CellWidth * scale / 2, y - scale, panelWidth - CellWidth * scale, CellHeight * scale), Color.SteelBlue);
            Text(text, x, y, scale, kind switch
            {
                MenuRowKind.Title => Color.Gold,
                MenuRowKind.Heading => Color.LightSkyBlue,
                MenuRowKind.Description or MenuRowKind.Hint => Color.Gray,
                _ => Color.White,
            });
        }
        _batch.End();
    }

    private void Text(string text, int x, int y, int scale, Color colour)
    {
        foreach (char c in text)
        {
            int g = Characters.IndexOf(c);
            // Index 0 is the space and characters outside Characters give -1; neither is drawn,
            // but both still advance the pen.
            if (g > 0)
                _batch.Draw(_font, new Rectangle(x, y, GlyphWidth * scale, GlyphHeight * scale),
                    new Rectangle(g * GlyphWidth, 0, GlyphWidth, GlyphHeight), colour);
            x += CellWidth * scale;
        }
    }

    /// <summary>
    /// Disposes only what the constructor created; the device is left to its owner.
    /// </summary>
    public void Dispose()
    {
        _batch.Dispose();
        _font.Dispose();
        _white.Dispose();
    }
}
