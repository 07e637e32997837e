namespace Synolor.Game;

/// <summary>What one command did to the panel, for the screen that owns it to apply:
/// a change to an item by a step, closing, quitting, or nothing.</summary>
public readonly record struct MenuAction(MenuActionKind Kind, MenuItemId Item = MenuItemId.Fullscreen, int Step = 0);

/// <summary>Where the panel's cursor is, and the one confirmation it holds: choosing
/// Quit twice, rather than a dialogue.</summary>
public sealed class MenuState
{
    public int Item { get; private set; }

    /// <summary>Armed by a first Quit, answered by a second; cleared by moving the
    /// cursor, by going back, and by a reset.</summary>
    public bool QuitArmed { get; private set; }

    public void Reset()
    {
        Item = 0;
        QuitArmed = false;
    }

    public MenuAction Apply(MenuCommand command)
    {
        var id = OptionsMenu.Items[Item].Id;
        switch (command)
        {
            case MenuCommand.Up:
            case MenuCommand.Down:
                Item = OptionsMenu.Move(Item, command == MenuCommand.Up ? -1 : 1);
                QuitArmed = false;
                return new MenuAction(MenuActionKind.None);
            case MenuCommand.Back:
                QuitArmed = false;
                return new MenuAction(MenuActionKind.Close);
            case MenuCommand.Choose:
                if (id == MenuItemId.Quit)
                {
                    if (QuitArmed)
                    {
                        return new MenuAction(MenuActionKind.Quit);
                    }

                    // A first Choose on Quit only arms it; moving or going back disarms it before
                    // a second Choose can quit.
                    QuitArmed = true;
                    return new MenuAction(MenuActionKind.None);
                }
                break;
            case MenuCommand.Left:
            case MenuCommand.Right:
                if (id == MenuItemId.Quit)
                {
                    // Left and Right on Quit neither arm it nor step anything.
                    return new MenuAction(MenuActionKind.None);
                }
                break;
        }

        // On the Close item, Choose, Left and Right all close the panel.
        if (id == MenuItemId.Close)
        {
            return new MenuAction(MenuActionKind.Close);
        }

        // Only Left steps by -1; Right and Choose both step the item by +1.
        return new MenuAction(MenuActionKind.Change, id, command == MenuCommand.Left ? -1 : 1);
    }
}
