using Synolor.Core.Flow;

namespace Synolor.Game;

/// <summary>
/// The options screen as pointer-free text. The live behaviour is the game's; this
/// only arranges Text lines and reports which one a key or a change belongs to.
/// The layout is sectioned: each section draws a faint heading, and the <see cref="MenuRowKind.Description"/>
/// block under the selection always keeps two text lines, even for a one-line item,
/// so the rows under it never move.
/// </summary>
public static class OptionsMenu
{
    /// <summary>
    /// The title row always sits first in the list that Rows builds.
    /// </summary>
    public const string Title = "Options";
    /// <summary>
    /// Rows shows this prompt when the context has no pad and PadHint when it has one. Both stay
    /// under one Hint row, so the block's height is the same.
    /// </summary>
    public const string Hint = "Up/Down choose  Left/Right change  F1 or Esc close";
    public const string PadHint = "D-pad move and change  A choose  B close";

    /// <summary>
    /// The rows in draw order. Title first and sitting just under the picture,
    /// each section set off by a blank and headed by its faint heading, one
    /// blank, the description, one blank, then the key prompt. The selection
    /// counts ITEM rows only: headings and blanks never take it, so an index
    /// from Move or the XML menu refers to the same item as it always did.
    /// </summary>
    public static readonly IReadOnlyList<MenuSection> Sections =
    [
        new("Display", [
            new(MenuItemId.Fullscreen, "Fullscreen",
                "Fills the whole screen with the game.", "Hotkey F11 or Alt+Enter."),
            new(MenuItemId.WindowScale, "Window scale",
                "Window size as a multiple of 256x224 (1x-8x).", "Windowed only. Hotkeys + and -."),
            new(MenuItemId.IntegerScale, "Integer scale",
                "Picture only at whole multiples, with black", "borders: all pixels the same size. Hotkey F10."),
            new(MenuItemId.Vsync, "Vsync",
                "Waits for the screen refresh: no tearing.", "Off: steps by the clock. Hotkey F8."),
            new(MenuItemId.SmoothBend, "Smooth bend",
                "On: the horizon bends smoothly at full size.", "Off: as the original lines. Top-view stages, F9."),
            new(MenuItemId.SmoothMotion, "Smooth motion",
                "On: on screens faster than 60 Hz, motion drawn", "between game frames, up to a frame later."),
            new(MenuItemId.DisplayFilter, "Display filter",
                "Picture look: sharp, scanlines, mask, bloom,", "grade, CRT, CRT v2 light or heavy. Hotkey F7.")
        ]),
        new("Sound", [
            new(MenuItemId.Mute, "Mute", "Turns all sound off or back on."),
            new(MenuItemId.Volume, "Volume", "Sound volume, 0 to 100 in steps of 10."),
            new(MenuItemId.AudioFilter, "Audio filter",
                "Off: as the original. Clear: brighter treble.", "Wide: clear plus a wider stereo room.")
        ]),
        new("Game", [
            new(MenuItemId.GameMode, "Game mode",
                "Classic: the original game. New: the boss rush.", "Title or set-up screen only. Hotkey F6.")
        ]),
        new("Controls", [
            new(MenuItemId.RebindControls, "Rebind controls",
                "Choose, then a key or pad button for each of", "the 12 buttons. D-pad skips, Esc cancels. F3."),
            new(MenuItemId.ResetControls, "Reset controls",
                "Choose: keys and pad back to the defaults.", "Hotkey F4.")
        ]),
        new("", [
            new(MenuItemId.Close, "Close",
                "Back to the game. F1, Esc or pad B also close.", "Pad: Select and Start together open the menu."),
            new(MenuItemId.Quit, "Quit",
                "Ends the program: choose it twice to confirm.", "Settings are already saved.")
        ])
    ];

    /// <summary>
    /// The rows in selection order: the sections' items run on from the top, so
    /// an index from Move or the XML menu reaches the screen's own item.
    /// </summary>
    public static readonly IReadOnlyList<MenuItem> Items = Sections.SelectMany(s => s.Items).ToArray();

    /// <summary>
    /// The longest description line, the width every description block carries so
    /// the rows under it never move. Computed, so a longer note can only widen it.
    /// </summary>
    static readonly int LongestDescription =
        Items.Max(i => i.Description.Max(line => line.Length));

    /// <summary>New selection index after a row is chosen, wrapping at both ends.</summary>
    public static int Move(int index, int direction) =>
        ((index + direction) % Items.Count + Items.Count) % Items.Count;

    /// <summary>
    /// Settings with one option stepped by Left (direction -1) or Right (+1).
    /// Pure, so the screen's effect on live settings stays testable.
    /// </summary>
    public static Settings Change(MenuItemId id, Settings s, int step) => id switch
    {
        MenuItemId.Fullscreen => s with { Fullscreen = !s.Fullscreen },
        MenuItemId.WindowScale => s with { WindowScale = Math.Clamp(s.WindowScale + step, Settings.MinScale, Settings.MaxScale) },
        MenuItemId.IntegerScale => s with { IntegerScale = !s.IntegerScale },
        MenuItemId.Vsync => s with { Vsync = !s.Vsync },
        MenuItemId.SmoothBend => s with { SmoothBend = !s.SmoothBend },
        MenuItemId.SmoothMotion => s with { SmoothMotion = !s.SmoothMotion },
        MenuItemId.DisplayFilter => s with { Filter = DisplayFilters.Next(s.Filter, step) },
        MenuItemId.Mute => s with { Mute = !s.Mute },
        // Tenths keep the label and the stored value the same number of steps.
        MenuItemId.Volume => s with { Volume = Math.Clamp((float)Math.Round(s.Volume + 0.1f * step, 1), 0f, 1f) },
        MenuItemId.AudioFilter => s with { AudioFilter = AudioFilters.Next(s.AudioFilter, step) },
        MenuItemId.GameMode => s with { GameMode = s.GameMode == GameMode.Classic ? GameMode.New : GameMode.Classic },
        // Reset puts the default control map back into the settings.
        // It does not open the rebinder, so menu mode stays as it was.
        MenuItemId.ResetControls => ControlMap.Default().ToSettings(s),
        _ => s
    };

    static string OnOff(bool on) => on ? "on" : "off";

    /// <summary>
    /// One row of the screen with its current value. Controls and Close carry no
    /// setting. This one-line form stays for the XML menu and its QA
    /// observer, which read single-row lines.
    /// </summary>
    public static string Line(MenuItemId id, Settings s, MenuContext c) => id switch
    {
        MenuItemId.Fullscreen => "Fullscreen: " + OnOff(s.Fullscreen),
        MenuItemId.WindowScale => $"Window scale: {s.WindowScale}x{(s.Fullscreen ? " (windowed only)" : "")}",
        MenuItemId.IntegerScale => "Integer scale: " + OnOff(s.IntegerScale),
        MenuItemId.Vsync => "Vsync: " + OnOff(s.Vsync),
        MenuItemId.SmoothBend => "Smooth bend: " + OnOff(s.SmoothBend),
        MenuItemId.SmoothMotion => "Smooth motion: " + OnOff(s.SmoothMotion),
        MenuItemId.DisplayFilter => "Display filter: " + DisplayFilters.Label(s.Filter),
        MenuItemId.Mute => "Mute: " + OnOff(s.Mute) + (!c.HasAudio && !s.Mute ? " (no sound device)" : ""),
        MenuItemId.Volume => $"Volume: {(int)Math.Round(s.Volume * 100f)}%",
        MenuItemId.AudioFilter => "Audio filter: " + AudioFilters.Label(s.AudioFilter),
        MenuItemId.GameMode => "Game mode: " + s.GameMode.ToString().ToLowerInvariant()
                               + (c.CanChangeGameMode ? "" : " (title or set-up only)"),
        MenuItemId.RebindControls => "Rebind controls: " + (c.HasPad ? "A" : "Enter"),
        MenuItemId.ResetControls => "Reset controls: " + (c.HasPad ? "A" : "Enter"),
        MenuItemId.Quit => c.QuitArmed ? "Quit: " + (c.HasPad ? "A" : "Enter") + " again to quit" : "Quit",
        _ => "Close"
    };

    /// <summary>
    /// Every row of the screen with its kind, drawn section by section: faint
    /// headings, blanks, an unselected item, the selected one with its "  > "
    /// marker, then the fixed-height description block and the key prompt. Pure,
    /// so the arrangement is testable without drawing anything; a host that has
    /// audio or a pad asks through the context to match what it offers.
    /// </summary>
    public static IReadOnlyList<MenuRow> Rows(Settings s, MenuContext c, int selected)
    {
        var rows = new List<MenuRow> { new(Title, MenuRowKind.Title) };
        // Counts item rows only. Headings, blanks and the title never advance it, so it always
        // matches the item's position in Items and the index that Move returns.
        var index = 0;
        foreach (var section in Sections)
        {
            // Every section starts with a blank, the first one too. That blank is what separates
            // the title from the first heading.
            rows.Add(new("", MenuRowKind.Blank));
            // A section with an empty heading gets only its blank. The last section uses this, so
            // Close and Quit sit under no heading.
            if (section.Heading.Length > 0) rows.Add(new(section.Heading, MenuRowKind.Heading));
            foreach (var item in section.Items)
            {
                // The post-increment compares before it counts. A selection outside 0 to
                // Items.Count - 1 therefore marks no row.
                var current = index++ == selected;
                // Both prefixes are four characters wide, so moving the marker never shifts a
                // row's text sideways.
                rows.Add(new((current ? "  > " : "    ") + Line(item.Id, s, c),
                    current ? MenuRowKind.Selected : MenuRowKind.Item));
            }
        }

        // The block under the list: always two description lines (the second blank
        // for a one-line item), then what the screen needs done. Two lines keep its
        // height whatever item is selected; the marker above says which one it is.
        rows.Add(new("", MenuRowKind.Blank));
        // The clamp means an out-of-range selection still shows the first or last item's
        // description instead of throwing. Items is never empty, so the upper bound stays valid.
        var description = Items[Math.Clamp(selected, 0, Items.Count - 1)].Description;
        // Always exactly two rows. A one-line description gets a blank second row, and any third
        // line would not be shown.
        for (var i = 0; i < 2; i++)
            rows.Add(new(i < description.Length ? description[i] : "", MenuRowKind.Description));
        rows.Add(new("", MenuRowKind.Blank));
        rows.Add(new(c.HasPad ? PadHint : Hint, MenuRowKind.Hint));

        // The first description line is padded to the longest description, so the
        // block keeps its width whatever item is selected.
        var descriptionRow = rows.FindIndex(r => r.Kind == MenuRowKind.Description);
        // FindIndex never returns -1 here, because the loop above always adds two Description
        // rows. PadRight never shortens a line. LongestDescription is the maximum over all lines,
        // so no line is longer than it.
        rows[descriptionRow] = rows[descriptionRow] with { Text = rows[descriptionRow].Text.PadRight(LongestDescription) };
        return rows;
    }
}
