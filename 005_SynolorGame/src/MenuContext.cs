using Synolor.Core.Flow;

namespace Synolor.Game;

/// <summary>
/// What the host can and cannot offer the menu: audio only when a device opened,
/// switching game mode only at the title or the set-up, Quit armed after one
/// press.
/// </summary>
public readonly record struct MenuContext(
    bool HasAudio, bool CanChangeGameMode, bool HasPad = false, bool QuitArmed = false);
