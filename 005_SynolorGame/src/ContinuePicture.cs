using System.Collections.Generic;
using Synolor.Assets.Pack;
using Synolor.Core.Flow;

namespace Synolor.Game;

/// <summary>
/// The two stills at the Continue screen: score digits, the countdown and the credit digit.
/// The palette is faded on each paint and the ring row, when shown, is laid over it.
/// </summary>
public sealed class ContinuePicture
{
    private readonly MenuPicture _continue;
    private readonly MenuPicture _gameOver;
    private readonly ContinueCountdownFile _countdown;
    private readonly List<int> _target;       // the screen's 256-colour palette
    // Tile words of digit 0 and of the blank tile.
    private const int Digit = 0x3460;
    private const int Blank = 0x3400;

    public ContinuePicture(Pack pack)
    {
        _continue = new MenuPicture(pack, "continue", new Dictionary<string, int> { ["bg1"] = -1 });
        _gameOver = new MenuPicture(pack, "gameover", new Dictionary<string, int> { ["bg1"] = -1 });
        _countdown = pack.ContinueCountdown();
        _target = pack.ReadJson<PaletteFile>(pack.Screen("continue").Palette).Raw;
    }

    /// <summary>Layer 1 of the frame just composed: the merged picture.</summary>
    public MenuPicture Picture { get; private set; } = null!;

    public void Paint(ContinueView v)
    {
        Picture = v.GameOver ? _gameOver : _continue;
        Picture.ResetMaps();
        Score(1059, v.Score);
        Score(1069, v.HiScore);
        // The countdown digit and the credit digit, only while a continue is offered.
        if (!v.GameOver)
        {
            if (v.CountdownDigit >= 0) Picture.Put(1750, Digit + v.CountdownDigit);
            Picture.Put(1885, Digit + v.CreditDigit);
        }
        // The palette faded by the current factor.
        var palette = new int[256];
        // _target must hold at least 256 entries.
        for (int i = 0; i < 256; i++) palette[i] = Fade(_target[i], v.FadeFactor);
        // The ring row, when shown, replaces palette entries 16..31.
        if (v.RingRow >= 0)
            for (int c = 0; c < 16; c++) palette[16 + c] = _countdown.RingRows[v.RingRow][c];
        Picture.Compose(v.Sprites, null, v.Brightness, palette);
    }

    private void Score(int word, uint bcd)
    {
        bool seen = false;
        for (int d = 0; d < 6; d++)
        {
            // Digit d takes the nibble at bits 20-4d, so the most significant of the six BCD
            // digits comes first. For example, 0x001230 gives nibbles 0,0,1,2,3,0.
            int n = (int)((bcd >> (20 - 4 * d)) & 0xF);
            // Leading zeros stay blank until the first non-zero digit, so 0x001230 shows as two
            // blanks then 1230, and a zero score shows six blanks.
            seen |= n != 0;
            Picture.Put(word + d, seen ? Digit + n : Blank);
        }
    }

    /// <summary>Moves each 5-bit channel toward 31 as the factor drops from 256: 31-((31-c)*N>>8).</summary>
    public static int Fade(int colour, int factor)
    {
        // A factor of 256 keeps the channel and 0 turns it to 31. For example, c=0 at f=128 gives
        // 31-(31*128>>8) = 31-15 = 16.
        static int Ch(int c, int f) => 31 - (((31 - c) * f) >> 8);
        return Ch(colour & 31, factor) | Ch((colour >> 5) & 31, factor) << 5 | Ch((colour >> 10) & 31, factor) << 10;
    }
}
