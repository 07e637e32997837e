/*
 * Keeps a 0 or 1 highlight for each HUD icon slot: Select moves the highlight and restarts Blink,
 * Step makes the selected slot blink, and Redraw rebuilds every slot from the selection.
 */
namespace Synolor.Core.Stage;

public sealed class HudIcons
{
    private readonly int[] _drawn = new int[StageHud.IconSlots];

    public ushort Blink { get; private set; }

    public int Highlight(int slot) => _drawn[slot];

    public void Select(int oldSlot, int newSlot)
    {
        Draw(oldSlot, 0);
        Draw(newSlot, 1);
        Blink = 0;
    }

    public void Step(int selected)
    {
        Blink = unchecked((ushort)(Blink + 1));
        // Every 16 steps the slot toggles: 16 steps after Select it goes dark, and at 32 steps it
        // lights again.
        if ((Blink & 0x0F) == 0)
            Draw(selected, (Blink & 0x10) == 0 ? 1 : 0);
    }

    public void Lost(int slot) => Draw(slot, 1);

    public void Redraw(int selected)
    {
        for (int slot = 0; slot < _drawn.Length; slot++)
            _drawn[slot] = slot == selected ? 1 : 0;
    }

    private void Draw(int slot, int highlight)
    {
        if (slot < _drawn.Length)
            _drawn[slot] = highlight;
    }
}
