using Synolor.Core.Flow;

namespace Synolor.Game;

/// <summary>An entry of the options and control-remap menus.</summary>
public enum MenuItemId
{
    /// <summary>
    /// Declaration order sets each value's integer, so reordering changes any stored or compared
    /// numbers.
    /// </summary>
    Fullscreen,
    WindowScale,
    IntegerScale,
    Vsync,
    SmoothBend,
    SmoothMotion,
    DisplayFilter,
    Mute,
    Volume,
    AudioFilter,
    GameMode,
    RebindControls,
    ResetControls,
    Close,
    Quit
}

/// <summary>What the window should do in response to a menu action.</summary>
public enum MenuActionKind
{
    None,
    Change,
    Close,
    Quit
}

/// <summary>A player's intent in a menu. Keyboard and gamepad both map to this; the menu itself cannot tell them apart.</summary>
public enum MenuCommand
{
    Up,
    Down,
    Left,
    Right,
    Choose,
    Back
}

/// <summary>One line of a menu as the view sees it (no layout or styling).</summary>
public enum MenuRowKind
{
    Title,
    Heading,
    Item,
    Selected,
    Description,
    Hint,
    Blank
}
