using Synolor.Core.Objects;

namespace Synolor.Core.Flow;

/// <summary>
/// Draws a sprite definition piece by piece as OAM entries at the given position.
/// </summary>
public static class DefinitionSprites
{
    /// <summary>
    /// Draw a definition. Variant bit 0 mirrors horizontally, bit 1 vertically; with variant 0 the pieces
    /// outside the visible band are skipped.
    /// </summary>
    public static void Draw(List<OamEntry> sprites, IReadOnlyList<SpritePiece> definition,
        int x, int y, int variant, bool large = true)
    {
        foreach (var piece in definition)
        {
            // X is in 1/128 pixels: x 0x1000 with Dx 4 gives (4096+512)>>7 = 36. Mirroring also
            // shifts the piece 16 pixels left.
            int pieceX = (variant & 1) != 0 ? (ushort)(x - (piece.Dx << 7) - (16 << 7)) >> 7 : (ushort)(x + (piece.Dx << 7)) >> 7;
            // Only variant 0 culls, dropping pieces whose row lands at 120 or beyond.
            if (variant != 0 || ((piece.Dy >> 1) + (y >> 8) + 8 & 0xff) < 120)
            {
                int pieceY = variant == 0
                    ? ((y >> 7) + piece.Dy & 0xff)
                    : (((y >> 8) + ((variant & 2) != 0 ? -piece.Dy - 16 : piece.Dy)) & 0xff);
                int attribute = piece.Word | ((variant & 1) != 0 ? 1 << 14 : 0)
                    | ((variant & 2) != 0 ? 1 << 15 : 0);
                sprites.Add(new OamEntry(pieceX, pieceY, (ushort)attribute, large));
            }
        }
    }
}
