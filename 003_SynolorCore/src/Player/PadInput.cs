namespace Synolor.Core.Player;

/// <summary>
/// The two pad words the handler keeps after the read at $0118, and the
/// auto-fire counter beside them.
/// </summary>
/// <remarks>
/// The pad word holds what was newly pressed since the last step, plus the
/// bits of <c>HeldBits</c> whenever they are down. The held word is the raw
/// pad. The counter counts down a step at a time; at zero the fire buttons are
/// taken out of the held word, so holding them fires again next step, and
/// below zero it is re-armed from the rapid-fire gap.
/// </remarks>
public sealed class PadInput
{
    private const ushort HeldBits = 0x0F0F;

    /// <summary>What the pad's buttons do now.</summary>
    public ButtonMap Map { get; }

    /// <summary>
    /// The auto-fire gap the counter is re-armed from: it runs
    /// (5 - gap) * 2 steps.
    /// </summary>
    public int RapidFire { get; }

    public Pad Word { get; private set; }
    public Pad Held { get; private set; }

    /// <summary>The count that releases the fire buttons when it runs out.</summary>
    public ushort AutoFireCounter { get; private set; }

    /// <param name="map">What the buttons do; the default layout when absent.</param>
    /// <param name="rapidFire">The auto-fire gap.</param>
    public PadInput(ButtonMap? map = null, int rapidFire = 2)
    {
        // The same layout ButtonMap gives by default.
        Map = map ?? new ButtonMap(
            Fire: Pad.B,
            SecondFire: Pad.A,
            NextWeapon: Pad.R,
            PreviousWeapon: Pad.L);
        // A gap of 5 or more re-arms at or below zero, so the counter never lands on zero and fire
        // is never released.
        RapidFire = rapidFire;
    }

    /// <summary>Put back what the save parameter carries.</summary>
    public void Carry(Pad word, Pad held)
    {
        // Leaves the auto-fire counter as it was.
        Word = word;
        Held = held;
    }

    /// <summary>
    /// Put both back, with the auto-fire counter as well.
    /// </summary>
    /// <param name="autoFireCounter">The auto-fire counter to carry.</param>
    public void Carry(Pad word, Pad held, ushort autoFireCounter)
    {
        Carry(word, held);
        AutoFireCounter = autoFireCounter;
    }

    public void Step(Pad pad)
    {
        // Everything newly pressed, and the bits of HeldBits whenever they are down.
        Word = pad & (~Held | (Pad)HeldBits);
        Held = pad;

        // The counter starts at zero, so the first step wraps and re-arms. With gap 2 it re-arms
        // to 6, reaches zero six steps later and re-arms on the step after, releasing fire every
        // seventh step.
        AutoFireCounter--;
        if (AutoFireCounter == 0)
        {
            // Once out of Held, the fire buttons read as newly pressed next step if they are still
            // down.
            Held &= ~(Map.Fire | Map.SecondFire);
            return;
        }

        // Re-arm once the counter has gone below zero.
        if ((short)AutoFireCounter < 0)
            AutoFireCounter = (ushort)((5 - RapidFire) * 2);
    }

    /// <summary>Whether any of the buttons is set in the pad word.</summary>
    /// <param name="buttons">The mask to test.</param>
    public bool Has(Pad buttons) => (Word & buttons) != 0;
}
