/*
 * Names four kinds of sound event, numbered 0 to 3 in order.
 */
namespace Synolor.Core.Sound;

public enum SoundEventKind
{
    Push,
    Reset,
    Load,
    LoadDeferred
}
