using System;
using System.Collections.Generic;
using System.Linq;
using Synolor.Core.Player;
using Microsoft.Xna.Framework.Input;

namespace Synolor.Game;

/// <summary>
/// Maps the twelve pad buttons (directions, B/A/Y/X, L/R, Start, Select) to host keys and pad buttons.
/// </summary>
public sealed class ControlMap
{
    // Keys the host itself uses; they can never be bound.
    public static readonly HashSet<Keys> Reserved = new()
    {
        Keys.Escape, Keys.P, Keys.N,
        Keys.F1, Keys.F2, Keys.F3, Keys.F4, Keys.F5, Keys.F6,
        Keys.F7, Keys.F8, Keys.F9, Keys.F10, Keys.F11, Keys.F12,
        Keys.LeftAlt, Keys.RightAlt,
    };

    public static readonly Pad[] Buttons12 =
    {
        Pad.Up, Pad.Down, Pad.Left, Pad.Right,
        Pad.B, Pad.A, Pad.Y, Pad.X, Pad.L, Pad.R, Pad.Start, Pad.Select,
    };

    /// <summary>
    /// This gives only the eight buttons in DefaultPad and leaves out the directions.
    /// </summary>
    public static IEnumerable<Pad> PadRebindable => DefaultPad.Keys;

    public static ControlMap Default() => new();

    public Keys KeyFor(Pad button) => _keys[button];
    public Buttons? PadButtonFor(Pad button) => _pad.TryGetValue(button, out var b) ? b : null;

    /// <summary>Whether both the keyboard and the pad marks still match the defaults.</summary>
    public bool IsDefault => _keys.All(kv => DefaultKeys[kv.Key] == kv.Value)
                          && _pad.All(kv => DefaultPad[kv.Key] == kv.Value);

    /// <summary>
    /// Binds a rebindable button; a button that already had the key gets this button's old key.
    /// </summary>
    public bool Bind(Pad button, Keys key)
    {
        // Every one of the twelve buttons is in _keys. A reserved key or None is refused, and the
        // map is left unchanged.
        if (Reserved.Contains(key) || key == Keys.None || !_keys.ContainsKey(button)) return false;
        var old = _keys[button];
        // Any other button holding the key takes this button's old key, so no two buttons share a
        // key. ToList is needed because the loop writes back into _keys.
        foreach (var other in _keys.Where(kv => kv.Value == key && kv.Key != button).Select(kv => kv.Key).ToList())
            _keys[other] = old;
        _keys[button] = key;
        return true;
    }

    public bool Bind(Pad button, Buttons padButton)
    {
        // The directions are not in _pad, so they cannot be bound to pad buttons. Read takes them
        // from the D-pad and the stick.
        if (!_pad.ContainsKey(button)) return false;
        var old = _pad[button];
        foreach (var other in _pad.Where(kv => kv.Value == padButton && kv.Key != button).Select(kv => kv.Key).ToList())
            _pad[other] = old;
        _pad[button] = padButton;
        return true;
    }

    /// <summary>
    /// What the settings file holds; an untouched map is written as empty sections.
    /// </summary>
    public Settings ToSettings(Settings settings) => settings with
    {
        KeyMap = IsDefault ? new() : _keys.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value.ToString()),
        PadMap = IsDefault ? new() : _pad.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value.ToString()),
    };

    /// <summary>An unreadable entry keeps the default for that button.</summary>
    public static ControlMap FromSettings(Settings settings)
    {
        var map = new ControlMap();
        foreach (var button in Buttons12)
        {
            // An unparseable name, an undefined numeric value, a reserved key or None leaves that
            // button's default in place.
            if (settings.KeyMap.TryGetValue(button.ToString(), out var key) && Enum.TryParse(key, out Keys k)
                && Enum.IsDefined(k) && !Reserved.Contains(k) && k != Keys.None) map._keys[button] = k;
            // The ContainsKey check skips the directions, so pad entries for them in the file are
            // ignored.
            if (map._pad.ContainsKey(button) && settings.PadMap.TryGetValue(button.ToString(), out var pad)
                && Enum.TryParse(pad, out Buttons b) && Enum.IsDefined(b) && b != Buttons.None) map._pad[button] = b;
        }
        return map;
    }

    // Start is Enter and Select is the right Shift.
    private static readonly Dictionary<Pad, Keys> DefaultKeys = new()
    {
        [Pad.Up] = Keys.Up, [Pad.Down] = Keys.Down, [Pad.Left] = Keys.Left, [Pad.Right] = Keys.Right,
        [Pad.B] = Keys.X, [Pad.A] = Keys.Z, [Pad.Y] = Keys.C, [Pad.X] = Keys.D,
        [Pad.L] = Keys.A, [Pad.R] = Keys.S,
        [Pad.Start] = Keys.Enter, [Pad.Select] = Keys.RightShift,
    };

    private static readonly Dictionary<Pad, Buttons> DefaultPad = new()
    {
        [Pad.B] = Buttons.A, [Pad.A] = Buttons.B, [Pad.Y] = Buttons.X, [Pad.X] = Buttons.Y,
        [Pad.L] = Buttons.LeftShoulder, [Pad.R] = Buttons.RightShoulder,
        [Pad.Start] = Buttons.Start, [Pad.Select] = Buttons.Back,
    };

    private readonly Dictionary<Pad, Keys> _keys = new(DefaultKeys);
    private readonly Dictionary<Pad, Buttons> _pad = new(DefaultPad);
}

/// <summary>
/// Host keyboard and pad as a <see cref="Pad"/> mask. The left stick is read as a digital direction.
/// </summary>
public static class Controls
{
    /// <summary>
    /// The stick counts as a direction only when deflected past half of its range on that axis.
    /// </summary>
    private const float StickThreshold = 0.5f;

    public static Pad Read(KeyboardState keys, GamePadState pad, ControlMap? map = null)
    {
        // A fresh default map is built on each call when none is given.
        map ??= ControlMap.Default();
        var b = Pad.None;
        foreach (var button in ControlMap.Buttons12)
            if (keys.IsKeyDown(map.KeyFor(button))) b |= button;
        if (pad.IsConnected)
        {
            var ls = pad.ThumbSticks.Left;
            if (pad.DPad.Up == ButtonState.Pressed || ls.Y > StickThreshold) b |= Pad.Up;
            if (pad.DPad.Down == ButtonState.Pressed || ls.Y < -StickThreshold) b |= Pad.Down;
            if (pad.DPad.Left == ButtonState.Pressed || ls.X < -StickThreshold) b |= Pad.Left;
            if (pad.DPad.Right == ButtonState.Pressed || ls.X > StickThreshold) b |= Pad.Right;
            foreach (var button in ControlMap.PadRebindable)
                if (map.PadButtonFor(button) is { } padButton && pad.IsButtonDown(padButton)) b |= button;
        }
        return b;
    }
}
