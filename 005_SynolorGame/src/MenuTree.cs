namespace Synolor.Game;

/// <summary>The tree of mode select's options menu: the sections and
/// the options under them.
/// </summary>
public sealed record MenuSection(
    string Heading,
    IReadOnlyList<MenuItem> Items);

/// <summary>One option: its value key, its name in the picture's
/// letters, and its description.
/// </summary>
/// <param name="Id">The option's value key.</param>
/// <param name="Name">Its name.</param>
/// <param name="Description">Its description, one string per line.</param>
public sealed record MenuItem(
    MenuItemId Id,
    string Name,
    params string[] Description);

/// <summary>A row of the menu, as the renderer draws it.</summary>
/// <param name="Text">The row's text.</param>
/// <param name="Kind">How it is drawn.</param>
public readonly record struct MenuRow(string Text, MenuRowKind Kind);
