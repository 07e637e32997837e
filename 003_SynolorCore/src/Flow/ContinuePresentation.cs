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
                // The angle is the definition's variant: bit 0 mirrors horizontally, bit 1
                // vertically, and angle 0 skips the pieces past the visible band.
                DefinitionSprites.Draw(_sprites, _tables.SparkFrames[15 * zoom + ((_sparks[i].Frame & 60) >> 2)], cx, cy, angle);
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
