using System;
using System.Collections.Generic;
using System.Linq;
using Synolor.Core.Objects;
using Synolor.Core.Player;

namespace Synolor.Core.Flow;

/// <summary>
/// What the title screen shows on one frame: the fly-in state, the palette,
/// whether the menu is up, the cursor, credits, BG2 scroll, sprites and brightness.
/// </summary>
public sealed record TitleView(
    int FlyIn,
    IReadOnlyList<ushort> Palette,
    bool MenuShown,
    int Cursor,
    int Credit,
    ushort Bg2Scroll,
    IReadOnlyList<OamEntry> Sprites,
    int Brightness);

public sealed class TitleScreen
{
    private TitleTables _tables;
    private readonly ushort[] _palette;
    private readonly List<OamEntry> _sprites;
    private bool _menu;

    public TitleScreen(TitleTables tables)
    {
        _tables = tables;
        _palette = _tables.Palette.ToArray();
        _sprites = new List<OamEntry>();
        Sounds = new List<int>();
    }

    public int FlyIn { get; private set; }
    public int Count { get; private set; }
    public int Cursor { get; private set; }
    public List<int> Sounds { get; }

    /// <summary>Cleared by any press.</summary>
    public int Idle { get; set; }

    public ushort Bg2Scroll { get; private set; }

    public void Reset()
    {
        Idle = 0;
        FlyIn = Count = 0;
        Bg2Scroll = 0;
        _menu = false;
        _sprites.Clear();
    }

    /// <summary>Restores palette row 9 from the table.</summary>
    public void Chosen()
    {
        for (int i = 0; i < 16; i++)
            _palette[0x90 + i] = _tables.Palette[0x90 + i];
    }

    public void Step(Pad pressed, ushort stepCount, Rng rng)
    {
        // The scroll wraps from 0 to 65535.
        Bg2Scroll--;    // any state

        // Any press clears the idle count and skips the fly-in to the menu.
        if (pressed != 0)
        {
            Idle = 0;
            // State 0 is not skipped, so the first palette copy always runs; state 4 then restores
            // the palette and raises the menu.
            if (FlyIn is > 0 and < 5) { FlyIn = 4; Count = 0; }
        }

        _sprites.Clear();
        switch (FlyIn)
        {
            case 0:
                Array.Copy(_tables.Palette.ToArray(), _palette, 256);
                Array.Clear(_palette, 0x20, 16);
                Array.Clear(_palette, 0x90, 16);
                Next();
                break;

            case 1:
                // Each state lasts 128 steps; on the last step only the state change happens.
                if (++Count == 128) { Next(); break; }
                Array.Clear(_palette, 0x20, 16);
                Sparkle(rng);
                break;

            case 2:
                DrawGold();
                if (++Count == 128) { Next(); break; }
                // Count runs 1 to 127 here, so nn runs 0 to 31 and is put in all three 5-bit
                // channels as a grey; Count 64 gives nn 16 and grey 0x4210.
                int nn = Count >> 2, grey = nn | nn << 5 | nn << 10;
                Array.Fill(_palette, (ushort)grey, 0x20, 16);
                Array.Fill(_palette, (ushort)grey, 0x90, 16);
                Sparkle(rng);
                break;

            case 3:
                DrawGold();
                if (++Count == 128) { Next(); break; }
                // f runs 2 to 254, so the rows fade from near white to nearly their table colours;
                // entry 0 of each row is left as it was.
                int f = Count * 2 & 0xff;
                for (int i = 1; i < 16; i++)
                {
                    _palette[0x20 + i] = TowardsWhite(_tables.Palette[0x20 + i], f);
                    _palette[0x90 + i] = TowardsWhite(_tables.Palette[0x90 + i], f);
                }
                break;

            case 4:
                DrawGold();
                Array.Copy(_tables.Palette.ToArray(), _palette, 256);
                _menu = true;
                Cursor = 0;
                Next();
                break;

            default:
                DrawGold();
                CycleRow9(stepCount);
                if ((pressed & (Pad.Down | Pad.Select)) != 0)
                {
                    Cursor = Cursor + 1 == 2 ? 0 : Cursor + 1;
                    Sounds.Add(62);
                }
                else if ((pressed & Pad.Up) != 0)
                {
                    Cursor = Cursor - 1 < 0 ? 1 : Cursor - 1;
                    Sounds.Add(62);
                }
                break;
        }
    }

    private void Next() { FlyIn++; Count = 0; }

    /// <summary>Turns one randomly chosen sparkle colour of row 2 white.</summary>
    private void Sparkle(Rng rng) => _palette[0x20 + _tables.Sparkles[rng.Next() & 31]] = 0x7FFF;

    /// <summary>Rotates palette row 9 by the low byte of the step count.</summary>
    private void CycleRow9(ushort stepCount)
    {
        // The row rotates only while the low byte is below 15; 0x0105 gives start 5, so entry i
        // takes table entry (5 + i) % 16.
        int start = (stepCount & 0xff) < 15 ? stepCount & 0xff : 0;
        for (int i = 0; i < 16; i++) _palette[0x90 + i] = _tables.Palette[0x90 + (start + i) % 16];
    }

    /// <summary>
    /// Blends a 15-bit colour between white (f = 0) and the colour itself (f near 256),
    /// each channel separately.
    /// </summary>
    public static ushort TowardsWhite(ushort colour, int f)
    {
        // For example, channel 0 with f 128 gives 31 - (31 * 128 >> 8) = 16.
        int Ch(int c) => 0x1f - ((0x1f - c) * f >> 8);
        return (ushort)(Ch(colour & 0x1f) | Ch(colour >> 5 & 0x1f) << 5 | Ch(colour >> 10 & 0x1f) << 10);
    }

    /// <summary>Adds the gold title pieces that fall in the visible range.</summary>
    private void DrawGold()
    {
        foreach (var p in _tables.Gold)
        {
            // The pattern always matches; it only names y. A piece is skipped when the low byte of
            // (Dy >> 1) + 39 is 120 or more.
            if ((p.Dy >> 1) + 31 + 8 is var y && (y & 0xff) >= 120) continue;
            // The x works out to 128 + Dx within 16 bits; Dx 10 gives 138.
            _sprites.Add(new OamEntry((ushort)(0x4000 + (p.Dx << 7)) >> 7, (62 + p.Dy) & 0xff, p.Word, true));
        }
    }

    /// <summary>
    /// Copies keep a view unchanged by later steps.
    /// </summary>
    public TitleView View(int credit, int brightness) =>
        new(FlyIn, [.. _palette], _menu, Cursor, credit, Bg2Scroll, [.. _sprites], brightness);
}
