/*
 * Holds the state of a boss face drawn as a Mode 7 layer: its matrix, scroll, 16 KiB tile map,
 * colour window, fixed colour and dissolve progress. Callers change it through SetMatrix,
 * ScrollTo, Draw, Clear, DissolveStep and WriteFixedColour. BeginStep latches the current scroll
 * for View and empties the per-step piece list and flash. View returns a Mode7View snapshot only
 * while Mode7 is set. Draw and Clear replace Map with an edited copy, so a view already returned
 * keeps its own array.
 */
using Synolor.Core.Objects;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Synolor.Core.Enemies;

/// <summary>The core's face, and what has been done to it.</summary>
public sealed class Stage2BossPicture
{
    /// <summary>One colour window's bounds for all 224 lines.</summary>
    public ColourWindow Window { get; } = new();

    public int FixedColour { get; private set; } = 0x3DEF;
    public List<(int Source, int Destination)> Pieces { get; } = [];

    public const int OpeningSplit = 48;
    public const int ArenaSplit = 24;
    public const int FlashA = 1;
    public const int FlashB = 2;
    public const int ArenaFixedColour = 15855;
    public const int CentreX = 327;
    public const int CentreY = 41;

    public bool Mode7 { get; set; }
    public int ScrollX { get; set; }
    public int ScrollY { get; set; }

    public int? Split { get; set; }

    public int Cleared { get; set; }
    public int Uploaded { get; set; }
    public int Flash { get; set; }

    public int Sparkle { get; set; }

    public bool Dissolving { get; set; }
    public int DissolveAt { get; set; }
    public int Zoom { get; set; }

    public int White { get; set; }

    public Mode7Matrix Matrix { get; private set; } = new(0x100, 0, 0, 0x100);

    byte[] WindowTable() {
        // The table is rebuilt only when nothing is cached or Window.Version has changed since the
        // last build; Reset drops the cache.
        if (_windowShown is null || Window.Version != _windowVersion) {
            (_windowShown, _windowVersion) = (Window.Table(), Window.Version);
        }
        return _windowShown;
    }

    /// <summary>The tile map: 16 KiB.</summary>
    public byte[] Map { get; private set; } = new byte[0x4000];

    public bool Colour22CC { get; set; }

    public int Tilt { get; private set; }

    public int Scale { get; private set; }

    public void SetMatrix(int tilt, int scale, IReadOnlyList<int> sine)
    {
        this.Tilt = tilt;
        this.Scale = scale;
        // Takes the low 16 bits as signed, halves the magnitude, keeps its low byte, multiplies by
        // scale's low byte and halves again, restoring the sign. Example: 256 with scale 0x80
        // gives 8192; -256 gives 0xE000, which is -8192 as a short.
        int Half(int v)
        {
            short s = (short)(v & 0xFFFF);
            int product = (Math.Abs((int)s) >> 1 & 0xFF) * (scale & 0xFF);
            return s < 0 && product != 0 ? unchecked((short)(0x8000 | (-product & 0xFFFF) >> 1)) : product >> 1;
        }

        // Rise reads the entry 64 places after spread, with both indices wrapped to 0..255, so
        // sine needs at least 256 entries.
        int spread = Half(sine[tilt & 0xFF]), rise = Half(sine[tilt + 64 & 0xFF]);
        // The diagonal holds rise; the off-diagonal holds spread and its 16-bit negation.
        Matrix = new Mode7Matrix(rise, spread, unchecked((short)(-spread)), rise);
    }

    public int Dissolved { get; private set; }

    public void Draw(EnemySystem enemies, int source, int destination)
    {
        Pieces.Add((source, destination));
        // Editing a copy leaves any Map array already handed to a Mode7View unchanged.
        byte[] map = (byte[])Map.Clone();
        enemies.DrawMode7Piece(map, source, destination);
        Map = map;
    }

    public void Clear(int bytes)
    {
        Cleared = bytes;
        byte[] map = (byte[])Map.Clone();
        // Only bytes / 2 entries are zeroed, capped at the map's length, while Cleared keeps the
        // full count.
        Array.Clear(map, 0, Math.Min(bytes / 2, map.Length));
        Map = map;
    }

    public void DissolveStep(int from, int size)
    {
        DissolveAt = from;
        // Dissolved only grows. For example, after 96, a step (32, 16) leaves it at 96. Reset
        // returns it to 0.
        Dissolved = Math.Max(Dissolved, from + size);
    }

    /// <summary>Null while the picture is not shown in Mode 7.</summary>
    public Mode7View? View()
        => Mode7
            ? new Mode7View(this.Matrix, CentreX: CentreX, CentreY: CentreY,
                ScrollX: (short)(_shownScroll.ScrollX << 3) >> 3,
                ScrollY: (short)(_shownScroll.ScrollY << 3) >> 3,
                Map: this.Map, Dissolved: Dissolved, Split: Split)
            {
                Window = this.WindowTable(),
                Glow = FixedColour,
                White = White,
            }
            : null;

    public void ScrollTo(ObjectRecord core)
    {
        // X is doubled and shifted right by 8, and values from 0xC000 up count as negative.
        // Example: X=0x4000 gives stretch 0x80, so ScrollX = 327 - 128 = 199.
        int stretch = ((core.X >= 0xC000 ? 255 : 0) << 1 | core.X >> 15) << 8 | (core.X << 1 & 0xFFFF) >> 8;
        ScrollX = unchecked((short)(-stretch) + 0x147) & 0xFFFF;
        int below = unchecked((10496 - core.Y));
        // Keeps bits 8-15 of 10496 - Y, with 0xFF00 set when that difference is negative. Example:
        // Y=10240 gives 1.
        ScrollY = (below < 0 ? 0xFF00 : 0) | (below & 0xFFFF) >> 8;
    }

    public void Reset()
    {
        Dissolving = Colour22CC = Mode7 = false;
        Window.Reset();
        _windowShown = null; FixedColour = Synolor.Core.Enemies.Stage2BossPicture.ArenaFixedColour;
        Split = null; ScrollY = ScrollX = Cleared = Uploaded = Flash = Sparkle = DissolveAt = Zoom = White = 0;
        _shownScroll = (0, 0);
        Pieces.Clear(); Map = new byte[0x4000]; Dissolved = 0; Matrix = new Mode7Matrix(0x100, 0, 0, 0x100);
    }

    public void BeginStep()
    {
        // View reads these latched values, so scroll set after BeginStep shows only after the next
        // call. View sign-extends the low 13 bits, so 0x1FFF becomes -1.
        _shownScroll = (ScrollX, ScrollY);
        Pieces.Clear(); Flash = 0;
    }
        public void WriteFixedColour(int value)
        {
            // Bits 5, 6 and 7 of value choose which of the 5-bit fields (bits 0-4, 5-9, 10-14)
            // take value's low 5 bits. Example: 0xE5 sets all three fields to 5, giving 0x14A5;
            // with none of those bits set, nothing changes.
            int low = value & 31;
            int fixedColour = this.FixedColour;
            if ((value & 32) != 0)
            {
                fixedColour = fixedColour & ~31 | low;
            }

            if ((value & 64) != 0)
            {
                fixedColour = fixedColour & ~992 | low << 5;
            }

            if ((value & 128) != 0)
            {
                fixedColour = fixedColour & ~31744 | low << 10;
            }

            this.FixedColour = fixedColour;
        }

    private byte[]? _windowShown;
    private int     _windowVersion;
        private (int ScrollX, int ScrollY) _shownScroll;
}

/// <summary>
/// Reset and the initializer use 0x100 on the diagonal and 0 elsewhere.
/// </summary>
public readonly record struct Mode7Matrix(int A, int B, int C, int D);

/// <summary>The face, redrawn from its own tiles.</summary>
public sealed record Mode7View(Mode7Matrix Matrix, int CentreX, int CentreY,
    int ScrollX, int ScrollY, byte[] Map, int Dissolved, int? Split) {
    public const int EndLine = 200;
    public bool OnLine(int line) => Split is { } s && line >= s && line < EndLine;

    public int White { get; init; }

    public byte[] Window { get; init; } = [];

    public int Glow { get; init; }
}
