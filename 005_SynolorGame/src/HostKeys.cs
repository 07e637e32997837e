using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;

namespace Synolor.Game;

/// <summary>The native host's keyboard policy, pure so it's testable: alt+Enter is kept
/// from the game and development keys only register under the dev host.</summary>
public static class HostKeys {
  /// <summary>Development-only keys.</summary>
  public static readonly Keys[] DevKeys = {
    Keys.P, Keys.N, Keys.F5, Keys.F2, Keys.F12,
  };

  /// <summary>A fresh key press: development keys count only when dev is set — the framework
  /// can still see them as pressed, so their transitions are dropped otherwise.</summary>
  public static bool Pressed(Keys key, KeyboardState now, KeyboardState before, bool dev) =>
    (dev || Array.IndexOf(DevKeys, key) < 0) && now.IsKeyDown(key) && !before.IsKeyDown(key);

  /// <summary>The keys forwarded to the game: alt+Enter is a window chord, never a game key,
  /// so Enter is withheld while alt is down or while the chord's Enter is still held.</summary>
  public static KeyboardState GameKeys(KeyboardState keys, bool holdEnter = false) =>
    holdEnter || keys.IsKeyDown(Keys.LeftAlt) || keys.IsKeyDown(Keys.RightAlt)
      ? new KeyboardState(keys.GetPressedKeys().Where(k => k != Keys.Enter).ToArray()) : keys;

  /// <summary>Whether Enter is still held from an alt+Enter chord: set by the chord and kept
  /// for as long as Enter stays down.</summary>
  public static bool HoldEnter(bool holding, bool altEnter, KeyboardState keys) =>
    (holding || altEnter) && keys.IsKeyDown(Keys.Enter);
}
