using Synolor.Core.Objects;
using Synolor.Core.Stage;
using Synolor.Core.Player;

namespace Synolor.Core.Flow;

/// <summary>One frame of the weapon select screen; the shell draws it.
/// </summary>
/// <param name="Stage">The stage being prepared.</param>
/// <param name="Brightness">The screen brightness.</param>
/// <param name="Lit">Per place: whether its cursor is lit.</param>
/// <param name="Names">Per slot: the weapon id shown, -1 when none.</param>
/// <param name="Confirmed">Per slot: whether its choice has been confirmed.</param>
/// <param name="Preview">The weapon id under the cursor, or -1.</param>
/// <param name="Label">1 when that weapon needs the ground, 0 if not, -1 before any.</param>
/// <param name="Sprites">The sprites drawn this frame: the rings, then each slot's frame.</param>
/// <param name="Colours">The palette as loaded this frame.</param>
/// <param name="Band">The slot being chosen, or -1 once all are confirmed.</param>
/// <param name="OptionsStage">The stage whose weapon options are offered, or -1 for the
/// screen's own.</param>
public sealed record WeaponSelectView(int Stage, int Brightness, IReadOnlyList<bool> Lit,
    IReadOnlyList<int> Names, IReadOnlyList<bool> Confirmed, int Preview, int Label,
    IReadOnlyList<OamEntry> Sprites, IReadOnlyDictionary<int, ushort> Colours, int Band, int OptionsStage = -1)
{
    /// <summary> The stage that the weapons table was taken from, even if you are selecting
    /// from the Options menu </summary>
    public int PanelStage => OptionsStage < 0 ? Stage : OptionsStage;
}

/// <summary> The weapon select screen.
/// </summary>
/// <param name="tables"> Each stage's weapon options, ring and frame sprites and slot colours </param>
public sealed class WeaponSelectScreen(WeaponSelectTables tables)
{
    private WeaponSelectTables _tables = tables;
    private int _optionsStage;
    /// <summary>Slot count per stage.</summary>
    public const int Slots = 3;
    /// <summary>Four places per slot.</summary>
    public const int Places = Slots * 4;
    private readonly bool[] _lit = new bool[Places];
    private readonly int[] _names = new int[Slots];
    // the cursor each slot was left at.
    private readonly int[] _cursors = new int[Slots + 1];
    private readonly bool[] _confirmed = new bool[Slots];

    private readonly List<OamEntry> _sprites = [];
    private readonly PaletteBuffer _colours = new();
    private int _place;

    public int Stage { get; private set; }
    /// <summary>0..2, 3 once all slots are confirmed.
    /// </summary>
    public int Slot { get; private set; }
    /// <summary>The cursor for the current slot.
    /// </summary>
    public int Cursor { get; private set; }
    /// <summary>The weapon id chosen per slot; 0 is none.</summary>
    public ushort[] Chosen { get; } = new ushort[Slots];
    /// <summary>Zero until set from the pad; while non-zero the current slot's colours glow.
    /// </summary>
    public int GlowKey { get; set; }
    /// <summary>The weapon id under the cursor, -1 before any.</summary>
    public int Preview { get; private set; } = -1;
    /// <summary>1 when the weapon under the cursor needs the ground, 0 if not, -1 before any.
    /// </summary>
    public int Label { get; private set; } = -1;
    private IReadOnlyList<int> Options(int slot) => _tables.Options[_optionsStage][slot];

    public void SetUp(int stage, int? optionsStage = null)
    {
        Stage = stage;
        // Without an options stage, the stage's own weapon table is used.
        _optionsStage = optionsStage ?? stage;
        Slot = Cursor = 0;
        Array.Clear(_cursors);
        Array.Clear(_lit);
        Array.Fill(_names, -1);
        Array.Clear(_confirmed);
        Array.Clear(Chosen);
        _sprites.Clear();
        Preview = Label = -1;
    }

    /// <summary>Sound ids queued for the shell.</summary>
    public List<int> Sounds { get; } = [];
    // One frame of the screen; true once all slots are confirmed.
    public bool Step(Pad pressed, ushort clock, ButtonMap map)
    {
        // The base colours are reloaded every frame, so the glow blend starts from them each time
        // instead of piling onto last frame's result.
        _colours.Load(_tables.FirstSlotColour, _tables.SlotColours);
        if (GlowKey != 0)
        {
            // Slot reaches Slots once every slot is confirmed, and this guard keeps _tables.Glow
            // indexed only by 0..2.
            if (Slot < Slots)
            {
                var glow = _tables.Glow[Slot];
                // This makes a triangle wave over the clock: clock 70 gives 140, which folds to
                // 140 ^ 255 = 115, so the blend rises and falls between 0 and 127.
                var intensity = (clock << 1) & 255;
                if (intensity >= 128) intensity ^= 255;
                _colours.Blend(glow, [.._tables.SlotColours.Skip((glow[1] - PaletteBuffer.BufferAddress) / 2 - _tables.FirstSlotColour)],
                    intensity & 127);
            }
        }
        else GlowKey = ((ushort)pressed & 0xFFF0) - 16608 & 0xFFFF;

        _sprites.Clear();
        for (int i = 0; i < Slots; i++)
            Draw(_tables.Ring, 30 * 256, 55 + 3 * 8 * i);
        // Frames for the slots already confirmed are redrawn each frame at the cursor each was
        // left on.
        for (int s = Slot; s >= 1; s--)
            DrawFrame(s - 1, _cursors[s - 1]);

        // Return before the per-slot arrays are touched, because they hold only Slots entries.
        if (Slot == Slots)
        {
            Sounds.Add(0x40);
            return true;
        }

        var name = Options(Slot)[Cursor];
        // Each slot owns four places, so slot 1 with cursor 2 is place 6; an option list longer
        // than four would run into the next slot's places or past _lit.
        _place = Slot * 4 + Cursor;
        _lit[_place] = true;
        DrawFrame(Slot, Cursor);
        _names[Slot] = name;
        _confirmed[Slot] = false;
        Preview = name;

        if ((pressed & (map.Fire | map.SecondFire | Pad.Start)) != 0)
        {
            _confirmed[Slot] = true;
            Chosen[Slot] = (ushort)name;
            Slot++;
            // The last confirm plays no sound here; the next Step sees Slot == Slots and queues
            // 0x40 instead.
            if (Slot != Slots) Sounds.Add(0x3F);
            // _cursors has Slots + 1 entries, so this read stays in range after the last slot is
            // confirmed and Slot becomes 3.
            Cursor = _cursors[Slot];
            return false;
        }
        if ((pressed & (Pad.X | Pad.A | Pad.Y | Pad.B)) != 0)
        {
            if (Slot == 0) return false;
            // Clears the name of the slot being left, then reopens the previous slot with its
            // choice undone.
            _names[Slot] = 0;
            Slot--;
            Chosen[Slot] = 0;
            Cursor = _cursors[Slot];
            // _place still holds the place lit this frame, so this unlights the slot being backed
            // out of.
            _lit[_place] = false;
            return false;
        }
        // Right and Left together give 3, which moves nothing but still plays the sound and
        // unlights the place.
        var dir = ((pressed & Pad.Right) != 0 ? 1 : 0) | ((pressed & Pad.Left) != 0 ? 2 : 0);
        if (dir != 0)
        {
            Sounds.Add(0x3E);
            var next = Cursor + dir switch { 1 => 1, 2 => -1, _ => 0 };
            var count = Options(Slot).Count;
            // The cursor wraps at both ends: Left from 0 goes to the last option, and Right from
            // the last goes to 0.
            Cursor = next < 0 ? count - 1 : next >= count ? 0 : next;
            _cursors[Slot] = Cursor;
            // This unlights the old place; the next frame lights the new one.
            _lit[_place] = false;
            return false;
        }
        // The label is refreshed only on a frame with no button pressed.
        Label = Ground(name) ? 1 : 0;
        return false;
    }

    /// <summary> Weapons that require the ground </summary>
    /// <param name="id">The weapon ID</param>
    public static bool Ground(int id) => (3968 << id & 65536) != 0;

    /// <summary>The loadout with its first slots replaced by the chosen weapons; the rest stay.</summary>
    public ushort[] Loadout(IReadOnlyList<ushort> before)
    {
        // Entries past the first Slots are copied unchanged, and before must hold at least Slots
        // entries.
        var loadout = before.ToArray();
        for (int i = 0; i < Slots; i++) loadout[i] = Chosen[i];
        return loadout;
    }

    /// <summary>The screen as it stands, for the shell to draw.</summary>
    public WeaponSelectView View(int brightness) =>
        new(Stage, brightness, [.. _lit], [.. _names], [.. _confirmed],
            Preview, Label, [.. _sprites], _colours.Snapshot(), Slot < Slots ? Slot : -1,
            _optionsStage == Stage ? -1 : _optionsStage);

    private void DrawFrame(int slot, int option)
    {
        // With x in 1/256 units, the frame steps 20*256 per option, and each slot sits 32 rows
        // lower.
        Draw(_tables.Frame, 24 * 256 + 20 * 256 * option, 132 + 32 * slot);
    }

    private void Draw(IReadOnlyList<SpritePiece> pieces, int x, int yHigh)
    {
        foreach (var piece in pieces)
        {
            // The sum is wrapped to 16 bits and then shifted right by 7, so X lands in 0..511 and
            // Y is masked to 0..255; x = 24*256 = 6144 with Dx 0 gives 6144 >> 7 = 48.
            _sprites.Add(new(((ushort)(x + (piece.Dx << 7)) >> 7), (yHigh + piece.Dy) & 0xFF,
                             piece.Word, true));
        }
    }
}
