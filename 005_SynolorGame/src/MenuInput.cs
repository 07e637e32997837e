using Synolor.Core.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Synolor.Game;

/// <summary>Reads a frame of input into menu commands: the keyboard's fixed keys and a
/// connected controller's buttons, pad and stick. Presses rather than levels, so a
/// held key or button acts once.</summary>
public static class MenuInput
{
    private const float StickThreshold = 0.5f;

    /// <summary>How the menu is opened: Back and Start held together on a connected
    /// controller, the moment the pair is completed.</summary>
    public static bool Opens(GamePadState now, GamePadState before)
    {
        var together = now.IsConnected && now.IsButtonDown(Buttons.Back)
                                       && now.IsButtonDown(Buttons.Start);
        var wereTogether = before.IsButtonDown(Buttons.Back)
                                       && before.IsButtonDown(Buttons.Start);
        // True only on the frame the pair completes; holding both stays false afterwards.
        return together && !wereTogether;
    }

    public static List<MenuCommand> Commands(KeyboardState keys, KeyboardState keysBefore,
        GamePadState pad, GamePadState padBefore)
    {
        bool Key(Keys k) => keys.IsKeyDown(k) && !keysBefore.IsKeyDown(k);
        bool Button(Buttons b) => pad.IsButtonDown(b) && !padBefore.IsButtonDown(b);

        // Keyboard commands come first, then the controller's; the same command can appear twice
        // in one frame.
        var commands = new List<MenuCommand>();
        // Fixed keys, not rebindable.
        if (Key(Keys.Escape) || Key(Keys.F1))
        {
            commands.Add(MenuCommand.Back);
        }

        if (Key(Keys.Up))
        {
            commands.Add(MenuCommand.Up);
        }
        if (Key(Keys.Down))
        {
            commands.Add(MenuCommand.Down);
        }
        // Right wins over Left when both keys are pressed in the same frame; the controller below
        // can add both.
        if (Key(Keys.Right))
        {
            commands.Add(MenuCommand.Right);
        }
        else if (Key(Keys.Left))
        {
            commands.Add(MenuCommand.Left);
        }

        if (Key(Keys.Enter) || Key(Keys.Space))
        {
            commands.Add(MenuCommand.Choose);
        }

        // Without a controller, only the keyboard's commands are returned.
        if (!pad.IsConnected)
        {
            return commands;
        }

        // The controller's buttons, as presses rather than levels.
        if (Button(Buttons.B) || Button(Buttons.Back) || Button(Buttons.Start))
        {
            commands.Add(MenuCommand.Back);
        }

        var current = Direction(pad);
        // A controller that was disconnected in the previous state reads as no direction, so a
        // direction held as it connects counts as a new press.
        var previous = Direction(padBefore);
        // Up and down first, then right and left, each on its own newly pressed edge.
        foreach (var (flag, command) in new[] {
            (Pad.Up, MenuCommand.Up), (Pad.Down, MenuCommand.Down),
            (Pad.Right, MenuCommand.Right), (Pad.Left, MenuCommand.Left),
        })
        {
            // The bit is set now and was clear before, so a held direction adds its command only
            // on its first frame.
            if ((current & flag) != 0 && (previous & flag) == 0)
            {
                commands.Add(command);
            }
        }

        if (Button(Buttons.A))
        {
            commands.Add(MenuCommand.Choose);
        }

        return commands;
    }

    /// <summary>Whether a connected controller newly presses a direction.</summary>
    public static bool DirectionPressed(GamePadState pad, GamePadState padBefore)
    {
        // True when any direction bit is set now that was clear before; releasing a direction does
        // not count.
        return pad.IsConnected && (Direction(pad) & ~Direction(padBefore)) != 0;
    }

    /// <summary>The pad and the stick as joypad direction bits; the stick counts only
    /// past half-way, so a stick at rest does not read as a direction.</summary>
    public static Pad Direction(GamePadState pad)
    {
        if (!pad.IsConnected)
        {
            return 0;
        }

        var word = (Pad)0;
        var stick = pad.ThumbSticks.Left;
        // The stick must be strictly past the threshold, so a reading of exactly 0.5 does not
        // count.
        if (pad.DPad.Up == ButtonState.Pressed || stick.Y > StickThreshold)
        {
            word |= Pad.Up;
        }
        if (pad.DPad.Down == ButtonState.Pressed || stick.Y < -StickThreshold)
        {
            word |= Pad.Down;
        }
        if (pad.DPad.Left == ButtonState.Pressed || stick.X < -StickThreshold)
        {
            word |= Pad.Left;
        }
        if (pad.DPad.Right == ButtonState.Pressed || stick.X > StickThreshold)
        {
            word |= Pad.Right;
        }
        return word;
    }
}
