using System.Linq;
using Synolor.Core.Player;

namespace Synolor.Core.Flow;

/// <summary>
/// The setup screen editing <see cref="GameOptions"/>: a cursor over nine lines, button assignment on
/// the first four, the sound mode on line 6 and the cancel line 8.
/// </summary>
public sealed class SetupScreen(GameOptions options)
{
    public int Cursor { get; private set; }
    public int SoundTest { get; private set; }

    /// <summary>Back to the first line with the sound test at 0.</summary>
    public void SetUp()
    {
        Cursor = 0;
        SoundTest = 0;
    }

    public List<int> Sounds { get; } = [];

    // Sound command for the selected sound mode (option line 6).
    private int SoundModeCommand => options.Values[6] == 0 ? 0x72 : 0x73;

    /// <summary>One editing frame. Returns true when Start, or a button on the cancel line, leaves
    /// the screen.</summary>
    public bool Step(Pad pressed)
    {
        // Only new presses act. The checks below run in order and each returns, so Start beats
        // directions and directions beat buttons.
        if ((ushort)pressed == 0) return false;
        if ((pressed & Pad.Start) != 0)
        {
            Sounds.Add(SoundModeCommand);
            return true;
        }
        if ((pressed & Pad.Up) != 0)
        {
            Cursor = Cursor - 1 < 0 ? 0x08 : Cursor - 1;
            Sounds.Add(0x3e);
            return false;
        }
        if ((pressed & (Pad.Down | Pad.Select)) != 0)
        {
            Cursor = Cursor + 1 == 0x09 ? 0 : Cursor + 1;
            Sounds.Add(0x3e);
            return false;
        }
        if ((pressed & (Pad.Right | Pad.Left)) != 0)
        {
            int direction = (pressed & Pad.Left) != 0 ? -1 : 1;
            switch (Cursor)
            {
                case 0x08: return false;                                                    // CANCEL (hand-off is bound to Start)
                case 0x09:
                    SoundTest = ((SoundTest + direction) % 0x79 + 0x79) % 0x79;             // wraps 0..120
                    return false;
                default:
                    int lines = GameOptions.LineValues[Cursor];
                    // Adding lines before the second modulo keeps Left in range: value 0 with 3
                    // values becomes 2.
                    options.Values[Cursor] = ((options.Values[Cursor] + direction) % lines + lines) % lines;
                    if (Cursor == 6) Sounds.Add(SoundModeCommand);      // Right/Left plays the new mode
                    Sounds.Add(0x3e);
                    return false;
            }
        }
        // -1 when none of the listed buttons is pressed.
        int button = GameOptions.ButtonCodes.ToList().FindIndex(b => (pressed & b) != 0);
        if (Cursor < 4 && button >= 0 && options.Values[Cursor] != button)
        {
            options.Values[Cursor] = button;
            Sounds.Add(0x3e);
        }
        // On the cancel line, any press that got this far leaves with the sound mode command.
        if (Cursor == 8)
        {
            Sounds.Add(SoundModeCommand);
            return true;
        }
        return false;
    }

    public SetupView View(int brightness) => new(Cursor, [.. options.Values], SoundTest, brightness);
}

/// <summary>Renderable subset: the editor's cursor position, values and the sound test.</summary>
public sealed record SetupView(int Cursor, IReadOnlyList<int> Values, int SoundTest, int Brightness);
