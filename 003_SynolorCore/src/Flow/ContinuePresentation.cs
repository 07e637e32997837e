using Synolor.Core.Objects;

namespace Synolor.Core.Flow;

public sealed record ContinueTables(
    IReadOnlyList<IReadOnlyList<int>> RingRows,
    IReadOnlyList<(int Dx, int Dy, int Zoom, int Angle)> Sparks,
    IReadOnlyList<IReadOnlyList<SpritePiece>> SparkFrames);

public sealed record ContinueView(
    bool GameOver,
    uint Score,
    uint HiScore,
    int CountdownDigit,
    int CreditDigit,
    int FadeFactor,
    int RingRow,
    IReadOnlyList<OamEntry> Sprites,
    int Brightness);

public sealed class ContinueScreen
{
    private ContinueTables _tables;
    private readonly (int Enable, int Frame)[] _sparks = new (int, int)[6];
    private readonly List<OamEntry> _sprites = new();
    private bool _gameOver;
    private uint _score;
    private uint _hiScore;
    private int _countdownDigit = -1;
    private int _creditDigit;
    private int _ringRow = -1;

    public ContinueScreen(ContinueTables tables)
    {
        _tables = tables;
    }

    public int FadeFactor { get; set; }

    /// <summary>Wipes the overlay.</summary>
    public void Hide()
    {
        _ringRow = -1;
        _countdownDigit = -1;
        Array.Clear(_sparks);
        _sprites.Clear();
    }

    /// <summary>Resets the overlay for a new continue prompt.</summary>
    public void SetUp(int continues, uint score, uint hiScore)
    {
        // No continues left means game over; the same count is shown as the credit digit.
        _gameOver = continues == 0;
        _score = score;
        _hiScore = hiScore;
        _creditDigit = continues;
        _countdownDigit = -1;
        _ringRow = -1;
        Array.Clear(_sparks);
        _sprites.Clear();
    }

    /// <summary>Animates the six stars and advances the ring row.</summary>
    public void StepSparks(bool continuesLeft, int ringStep)
    {
        _sprites.Clear();
        if (continuesLeft)
        {
            for (int i = 0; i < _sparks.Length; i++)
            {
                if (_sparks[i].Enable == 0)
                {
                    continue;
                }

                // A star draws for frames 1 to 59; at 60 its slot is cleared and it stops drawing.
                if (++_sparks[i].Frame == 60)
                {
                    _sparks[i] = (0, 0);
                    continue;
                }

                var (cx, cy, zoom, angle) = _tables.Sparks[i];
                // Masking with 60 drops the low two bits, so each of the 15 images per zoom lasts
                // 4 steps: frame 37 gives 36 >> 2 = image 9.
                foreach (SpritePiece piece in _tables.SparkFrames[15 * zoom + ((_sparks[i].Frame & 60) >> 2)])
                {
                    // Odd angles mirror horizontally by subtracting the offset and 16 pixels; the sum
                    // wraps at 16 bits before the shift by 7.
                    int x = (angle & 1) != 0
                        ? unchecked((ushort)(cx - (piece.Dx << 7) - (16 << 7))) >> 7
                        : unchecked((ushort)(cx + (piece.Dx << 7))) >> 7;
                    // At angle 0, pieces whose row lands at 120 or more (mod 256) are skipped.
                    if (angle == 0 && ((piece.Dy >> 1) + (cy >> 8) + 8 & 255) >= 120)
                    {
                        continue;
                    }

                    int y = angle == 0 ? (cy >> 7) + piece.Dy & 255 : (cy >> 8) + ((angle & 2) != 0 ? -piece.Dy - 16 : piece.Dy) & 255;
                    // Angle bit 0 sets word bit 14 and angle bit 1 sets bit 15.
                    int flips = ((angle & 1) != 0 ? 16384 : 0) | ((angle & 2) != 0 ? 32768 : 0);
                    _sprites.Add(new OamEntry(x, y, unchecked((ushort)(piece.Word | flips)), true));
                }
            }
        }

        // Bits 3 to 7 give rows 0 to 31, changing every 8 steps: 200 gives 25.
        _ringRow = (ringStep & 248) >> 3;
    }

    /// <summary>Spawns a fresh star on the lowest bits of a random word.</summary>
    public void Spark(ushort random)
    {
        // Only 6 of 32 values hit a slot, and a star that is already live keeps its frame.
        int slot = random & 31;
        if (slot < 6)
        {
            _sparks[slot].Enable = 2;
        }
    }

    /// <summary>Shows a countdown digit.</summary>
    public void Digit(int digit)
    {
        _countdownDigit = digit;
    }

    /// <summary>Spends one credit.</summary>
    public void TakeCredit()
    {
        _creditDigit--;
    }

    public ContinueView View(int brightness)
    {
        // The sprites are copied, so the next StepSparks clearing the list leaves this view
        // unchanged.
        return new ContinueView(_gameOver, _score, _hiScore, _countdownDigit, _creditDigit, FadeFactor, _ringRow, [.. _sprites], brightness);
    }
}
