namespace Synolor.Core.Objects;

/// <summary>
/// The per-frame sprite staging list: the draw routines stage pieces of
/// { X, Y, word, size } which <see cref="Resolve"/> turns into OAM entries.
/// </summary>
public sealed class SpriteList
{
    /// <summary>
    /// The sentinel for an unborrowed piece. Segment numbers come from y high minus at most 8, so
    /// they lie in -8..255 and can never equal int.MinValue.
    /// </summary>
    private const int NoBorrow = int.MinValue;

    /// <param name="X">Screen x coordinate, 0..511.</param>
    /// <param name="Y">Screen scanline, 0..255; ignored once borrowed.</param>
    /// <param name="Word">Attribute and tile word.</param>
    /// <param name="Large">Large rather than small sprite.</param>
    /// <param name="BorrowIndex">
    /// Segment number resolved in <see cref="Resolve"/>, or <see cref="NoBorrow"/>.
    /// </param>
    /// <param name="Flat">
    /// Use the segment number as the scanline instead of looking it up in the
    /// perspective table.
    /// </param>
    private readonly record struct Item(
        int X, int Y, ushort Word, bool Large, int BorrowIndex, bool Flat = false);

    /// <summary>
    /// _items and _owners always have the same length, because Add is the only place that appends
    /// to either. Index i of one list matches index i of the other.
    /// </summary>
    private readonly List<Item> _items = new();

    /// <summary>The per-piece owners, parallel to the items.</summary>
    private readonly List<SpriteOwner> _owners = new();

    /// <summary>
    /// The current owner; <see cref="SpriteOwner.Piece"/> advances with every added item.
    /// </summary>
    private SpriteOwner _owner;

    private readonly MotionTables _tables;
    private readonly SpriteDefinitions _definitions;

    public SpriteList(MotionTables tables, SpriteDefinitions definitions)
    {
        _tables = tables;
        _definitions = definitions;
    }

    /// <summary>The sprite definitions the draw routines read their pieces from.</summary>
    public SpriteDefinitions Definitions => _definitions;


    /// <summary>The number of staged pieces.</summary>
    public int Count => _items.Count;

    /// <summary>
    /// Clears the staged pieces, their owners and the current owner.
    /// </summary>
    public void Clear()
    {
        // Pieces staged after Clear and before any SetOwner get the default owner, whose Piece
        // count starts at 0.
        _items.Clear();
        _owners.Clear();
        _owner = default;
    }

    /// <summary>
    /// Sets the owner of the following pieces (and resets the piece counter).
    /// </summary>
    public void SetOwner(SpritePool pool, int slot, int kind) => _owner = new SpriteOwner(pool, slot, kind, 0);

    /// <summary>
    /// Saves the current owner, sets a new one, and restores the saved owner when
    /// the returned scope is disposed.
    /// </summary>
    public OwnerScope Borrow(SpritePool pool, int slot, int kind)
    {
        // The scope saves the owner together with its Piece count. After disposal, the outer
        // owner's numbering resumes as if the borrowed pieces had never been added.
        OwnerScope scope = new(this, _owner);
        SetOwner(pool, slot, kind);
        return scope;
    }

    public readonly struct OwnerScope : IDisposable
    {
        private readonly SpriteList _list;
        private readonly SpriteOwner _saved;
        public OwnerScope(SpriteList list, SpriteOwner saved) { _list = list; _saved = saved; }
        /// <summary>
        /// Disposal restores the saved owner whatever SetOwner calls happened inside the scope.
        /// </summary>
        public void Dispose() => _list._owner = _saved;
    }

    /// <summary>The per-piece owners, parallel to the items.</summary>
    public IReadOnlyList<SpriteOwner> Owners => _owners;

    private void Add(Item item)
    {
        _items.Add(item);
        _owners.Add(_owner);
        // Each piece of one owner gets a distinct number: 0 for the first piece after SetOwner,
        // then 1, 2, and so on.
        _owner = _owner with { Piece = _owner.Piece + 1 };
    }

    /// <summary>
    /// Clears bit 12 (<c>0x1000</c>) of the last entry's word, lowering its priority.
    /// </summary>
    public void LowerLastPriority()
    {
        if (_items.Count > 0)
        {
            int last = _items.Count - 1;
            Item item = _items[last];
            // 0xEFFF clears only bit 12 and leaves every other bit of the word as it was. An empty
            // list is left untouched.
            _items[last] = item with { Word = (ushort)(item.Word & 0xEFFF) };
        }
    }

    /// <summary>
    /// The perspective scanline for a row index.
    /// </summary>
    private int Perspective(int index) => _tables.Perspective[index & 0xFF];

    /// <summary>The screen X: <c>(objectX + dx * 128) >> 7</c>, wrapped to 16 bits.</summary>
    private static int ScreenX(ushort objectX, sbyte dx) => (ushort)(objectX + (dx << 7)) >> 7;

    /// <summary>
    /// The ship: large entries at (x / 128, perspective(y high) + dy).
    /// </summary>
    public void DrawShip(int definition, ushort x, ushort y)
    {
        int p = Perspective(y >> 8);
        foreach (SpritePiece piece in _definitions[definition])
        {
            // ScreenX works in 1/128-pixel units and wraps through ushort. For example, x 0x0040
            // with dx -1 gives (ushort)-64 >> 7 = 511, so a piece just off the left edge lands at
            // 511. The & 0xFF wraps the scanline, so p 250 with dy 10 gives 4.
            Add(new Item(ScreenX(x, piece.Dx), (p + piece.Dy) & 0xFF, piece.Word, true, NoBorrow));
        }
    }

    /// <summary>
    /// Every piece as a large entry at the flat scanline <paramref name="yHigh"/> + dy.
    /// </summary>
    public void DrawFlatAll(int definition, ushort x, int yHigh)
    {
        foreach (SpritePiece piece in _definitions[definition])
        {
            Add(new Item(ScreenX(x, piece.Dx), (yHigh + piece.Dy) & 0xFF, piece.Word, true, NoBorrow));
        }
    }

    /// <summary>
    /// The first piece only, at (x / 128, y high + dy); returns the carry out of
    /// that scanline's low byte.
    /// </summary>
    public int DrawFirstFlat(int definition, ushort x, ushort y)
    {
        SpritePiece piece = _definitions[definition][0];
        Add(new Item(ScreenX(x, piece.Dx), ((y >> 8) + piece.Dy) & 0xFF, piece.Word, true, NoBorrow));
        // The carry adds dy as an unsigned byte, while the scanline above uses dy signed. For y
        // high 0x10 and dy -4 (0xFC), the sum is 0x10C and the carry is 1. For y high 2, the sum
        // is 0xFE and the carry is 0.
        return (((y >> 8) + (byte)piece.Dy) & 0x100) >> 8;
    }

    /// <summary>
    /// The first piece centred on the object:
    /// <c>X = (x - $400) >> 7</c>, <c>Y = y high - 8</c>.
    /// </summary>
    public void DrawPieceAtCentre(int definition, ushort x, ushort y)
    {
        SpritePiece piece = _definitions[definition][0];
        // 0x400 is 8 pixels in 1/128 units, so the piece sits 8 pixels left and 8 scanlines up.
        // The piece's own dx and dy are ignored. An x below 0x400 wraps: x 0x200 gives 0xFE00 >> 7
        // = 508.
        Add(new Item((ushort)(x - 0x400) >> 7, ((y >> 8) - 8) & 0xFF, piece.Word, true, NoBorrow));
    }

    /// <summary>
    /// The first piece only, as a large entry at (x / 128, perspective(y high)).
    /// </summary>
    public void DrawAt(int definition, ushort x, ushort y)
    {
        SpritePiece piece = _definitions[definition][0];
        // The piece's dx and dy are ignored here. The scanline is the perspective table entry as
        // it stands, with no mask.
        Add(new Item(x >> 7, Perspective(y >> 8), piece.Word, true, NoBorrow));
    }

    /// <summary>
    /// The first piece only, as a large entry at (x / 128, y high).
    /// </summary>
    public void DrawAtFlat(int definition, ushort x, ushort y)
    {
        SpritePiece piece = _definitions[definition][0];
        Add(new Item(x >> 7, y >> 8, piece.Word, true, NoBorrow));
    }

    /// <summary>
    /// A bullet's first piece as a small entry:
    /// <c>X = (x - $200 - (1 - carry)) >> 7</c>; its scanline is the flat
    /// segment <c>y high - 4</c>, resolved in <see cref="Resolve"/>.
    /// </summary>
    public void DrawBulletFlat(int definition, ushort x, ushort y, int carry = 0)
    {
        SpritePiece shell = _definitions[definition][0];
        // 0x200 is 4 pixels. When carry is 0, one more sub-pixel unit is subtracted, and that
        // moves the result only when the low 7 bits are zero. For example, x 0x600 gives 7 with
        // carry 0 and 8 with carry 1.
        int screenX = (ushort)(x - 0x200 - (1 - carry)) >> 7;
        int screenY = (y >> 8) - 4;
        // Y stays 0 because the scanline is carried as the segment number. Flat makes Resolve use
        // segment & 0xFF, so a y high below 4 wraps to 252..255.
        Add(new Item(screenX, 0, shell.Word, false, screenY, Flat: true));
    }

    /// <summary>
    /// One raw word as a large entry at (x / 128, y high).
    /// </summary>
    public void DrawGridCell(ushort x, ushort y, ushort word)
    {
        Add(new Item(x >> 7, y >> 8, word, true, NoBorrow));
    }

    /// <summary>
    /// One raw word as a small entry at (<c>x & $FF</c>, <c>y & $FF</c>):
    /// no screen transform, no perspective.
    /// </summary>
    public void DrawSpark(int x, int y, ushort word)
    {
        // Masking X to 0..255 keeps a spark out of the 256..511 range entirely.
        Add(new Item(x & 0xFF, y & 0xFF, word, false, NoBorrow));
    }

    /// <summary>
    /// Small entries (all pieces or the first only) at
    /// (x / 128 + dx, perspective(dy / 2 + y high)).
    /// </summary>
    public void DrawSmall(int definition, ushort x, ushort y, bool firstPieceOnly)
    {
        IReadOnlyList<SpritePiece> pieces = _definitions[definition];
        // With firstPieceOnly the definition must hold at least one piece. Otherwise an empty
        // definition adds nothing.
        for (int i = 0; i < (firstPieceOnly ? 1 : pieces.Count); i++)
        {
            // dy >> 1 is an arithmetic shift, so -3 becomes -2. The sum is masked inside
            // Perspective, so y high 0x10 with dy -3 reads row 14, and a negative sum wraps to row
            // 255 or below.
            Add(new Item(ScreenX(x, pieces[i].Dx),
                Perspective((pieces[i].Dy >> 1) + (y >> 8)), pieces[i].Word, false, NoBorrow));
        }
    }

    /// <summary>
    /// The first piece as a large entry at
    /// (x / 128 + dx, perspective(dy / 2 + y high)).
    /// </summary>
    public void DrawLarge(int definition, ushort x, ushort y)
    {
        SpritePiece piece = _definitions[definition][0];
        Add(new Item(ScreenX(x, piece.Dx), Perspective((piece.Dy >> 1) + (y >> 8)), piece.Word, true, NoBorrow));
    }

    /// <summary>
    /// The same, looping over every piece.
    /// </summary>
    public void DrawLargeAll(int definition, ushort x, ushort y)
    {
        foreach (SpritePiece piece in _definitions[definition])
        {
            Add(new Item(ScreenX(x, piece.Dx),
                Perspective((piece.Dy >> 1) + (y >> 8)), piece.Word, true, NoBorrow));
        }
    }

    /// <summary>
    /// Every piece as a large entry at (x / 128 + dx, y high + dy), with
    /// <paramref name="palette"/> added to the word.
    /// </summary>
    public void DrawFlat(int definition, ushort x, ushort y, ushort palette)
    {
        foreach (SpritePiece piece in _definitions[definition])
        {
            // The palette is added, not ORed. Any palette bits already set in the word carry into
            // higher bits, and the ushort cast wraps the result.
            Add(new Item(ScreenX(x, piece.Dx), ((y >> 8) + piece.Dy) & 0xFF, (ushort)(piece.Word + palette),
                true, NoBorrow));
        }
    }

    /// <summary>
    /// The first piece as a large entry at <c>X = (x - $400 - (1 - carry)) >> 7</c>,
    /// with <paramref name="palette"/> added; its scanline is the perspective of
    /// segment <c>y high - 4</c>, resolved in <see cref="Resolve"/>.
    /// </summary>
    public void DrawCentred(int definition, ushort x, ushort y, ushort palette, int carry)
    {
        SpritePiece piece = _definitions[definition][0];
        int screenX = (ushort)(x - 0x400 - (1 - carry)) >> 7;
        // Flat is left false, so Resolve looks the segment up in the perspective table.
        Add(new Item(screenX, 0, (ushort)(piece.Word + palette), true, (y >> 8) - 4));
    }

    /// <summary>
    /// The first piece as a large entry at <c>X = (x - $400) >> 7</c> on segment
    /// <c>y high - 4</c>. Returns 1 when y high is at least 4 (5 when the item
    /// count before the add is 3 modulo 4), otherwise 0.
    /// </summary>
    public int DrawPart(int definition, ushort x, ushort y)
    {
        // yb equals the adjustment Resolve applies to this item, since its index is the count
        // before the add. This holds only for Resolve(0). For example, count 7 and y high 4 give
        // segment -1, so the method returns 0.
        int yb = (_items.Count & 3) == 3 ? 1 : 0;
        Add(new Item((ushort)(x - 0x400) >> 7, 0, _definitions[definition][0].Word, true, (y >> 8) - 4));
        return (y >> 8) >= 4 + yb ? 1 : 0;
    }

    /// <summary>
    /// A bullet's first piece as a small entry at
    /// <c>X = (x - $200 - (1 - carry)) >> 7</c>; its scanline is the perspective
    /// of segment <c>y high - 2</c>.
    /// </summary>
    public void DrawBullet(int definition, ushort x, ushort y, int carry)
    {
        SpritePiece shell = _definitions[definition][0];
        int screenX = (ushort)(x - 0x200 - (1 - carry)) >> 7;
        int screenY = (y >> 8) - 2;
        // Flat is left false, so the segment y high - 2 goes through the perspective table.
        Add(new Item(screenX, 0, shell.Word, false, screenY));
    }

    /// <summary>
    /// The first piece as a large entry at
    /// (x / 128 + dx, perspective(dy / 2 + y high)), with <paramref name="palette"/> added.
    /// </summary>
    public void DrawPieceAgain(int definition, ushort x, ushort y, ushort palette)
    {
        SpritePiece piece = _definitions[definition][0];
        Add(new Item(ScreenX(x, piece.Dx), Perspective((piece.Dy >> 1) + (y >> 8)),
            (ushort)(piece.Word + palette), true, NoBorrow));
    }

    /// <summary>
    /// The loop variant of <see cref="DrawPieceAgain"/>: every piece.
    /// </summary>
    public void DrawAllPiecesAgain(int definition, ushort x, ushort y, ushort palette)
    {
        foreach (SpritePiece piece in _definitions[definition])
        {
            Add(new Item(ScreenX(x, piece.Dx), Perspective((piece.Dy >> 1) + (y >> 8)),
                (ushort)(piece.Word + palette), true, NoBorrow));
        }
    }

    /// <summary>
    /// The small variant of <see cref="DrawPieceAgain"/>.
    /// </summary>
    public void DrawPieceSmall(int definition, ushort x, ushort y, ushort palette)
    {
        SpritePiece piece = _definitions[definition][0];
        Add(new Item(ScreenX(x, piece.Dx), Perspective((piece.Dy >> 1) + (y >> 8)),
            (ushort)(piece.Word + palette), false, NoBorrow));
    }

    /// <summary>
    /// The flat small variant: the first piece at (x / 128 + dx, y high + dy),
    /// with <paramref name="palette"/> added.
    /// </summary>
    public void DrawPieceSmallFlat(int definition, ushort x, ushort y, ushort palette)
    {
        SpritePiece piece = _definitions[definition][0];
        Add(new Item(ScreenX(x, piece.Dx), ((y >> 8) + piece.Dy) & 0xFF,
            (ushort)(piece.Word + palette), false, NoBorrow));
    }

    /// <summary>
    /// Small entries (all pieces or the first only) at (x / 128 + dx, y high + dy).
    /// </summary>
    public void DrawSmallFlat(int definition, ushort x, ushort y, bool firstPieceOnly)
    {
        IReadOnlyList<SpritePiece> pieces = _definitions[definition];
        for (int i = 0; i < (firstPieceOnly ? 1 : pieces.Count); i++)
        {
            Add(new Item(ScreenX(x, pieces[i].Dx),
                ((y >> 8) + pieces[i].Dy) & 0xFF, pieces[i].Word, false, NoBorrow));
        }
    }

    /// <summary>
    /// The first piece as a large entry at <c>X = (x - $400 - (1 - carry)) >> 7</c>,
    /// with <paramref name="palette"/> added; its scanline is the flat segment
    /// <c>y high - 8</c>.
    /// </summary>
    public void DrawCentredFlat(int definition, ushort x, ushort y, ushort palette, int carry = 0)
    {
        SpritePiece piece = _definitions[definition][0];
        int screenX = (ushort)(x - 0x400 - (1 - carry)) >> 7;
        int screenY = (y >> 8) - 8;
        Add(new Item(screenX, 0, (ushort)(piece.Word + palette), true, screenY, Flat: true));
    }

    /// <summary>
    /// The flat variant of <see cref="DrawPieceAgain"/>: the first piece at
    /// (x / 128 + dx, y high + dy), with <paramref name="palette"/> added.
    /// </summary>
    public void DrawPieceAgainFlat(int definition, ushort x, ushort y, ushort palette)
    {
        SpritePiece piece = _definitions[definition][0];
        Add(new Item(ScreenX(x, piece.Dx),
            ((y >> 8) + piece.Dy) & 0xFF,
            (ushort)(piece.Word + palette), true, NoBorrow));
    }

    /// <summary>
    /// Resolves every staged piece to its OAM entry. Borrowed pieces take their
    /// scanline from their segment number, lowered by one for every fourth entry
    /// counted from <paramref name="firstIndex"/>: flat ones directly, the others
    /// through the perspective table.
    /// </summary>
    public IReadOnlyList<OamEntry> Resolve(int firstIndex = 0)
    {
        // The array has exactly one entry per staged piece, so an empty list gives an empty array.
        OamEntry[] oam = new OamEntry[_items.Count];
        for (int i = 0; i < _items.Count; i++)
        {
            Item item = _items[i];
            int y = item.Y;
            if (item.BorrowIndex != NoBorrow)
            {
                // C# % can be negative, so adding 4 and taking % again keeps the remainder in
                // 0..3. For example, firstIndex -1 with i 0 gives 3, so yb is 1.
                int yb = ((((firstIndex + i) % 4) + 4) % 4) == 3 ? 1 : 0;
                int segment = item.BorrowIndex - yb;
                // A flat segment is wrapped to 0..255, so -1 becomes 255. A perspective segment is
                // wrapped inside Perspective.
                y = item.Flat ? (segment & 0xFF) : Perspective(segment);
            }
            // X keeps 9 bits (0..511). The Y of an unborrowed piece passes through exactly as it
            // was staged.
            oam[i] = new OamEntry(item.X & 0x1FF, y, item.Word, item.Large);
        }
        return oam;
    }
}
