/*
 * Holds the shell's user settings and stores them as indented JSON, with enums written by name, by
 * default under the user's application data folder. Load falls back to defaults when the file is
 * missing, unreadable or malformed, and passes whatever it reads through Sanitised. Save writes a
 * temporary file and moves it over the target, returning false instead of throwing.
 */
using Synolor.Core.Flow;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Synolor.Game;

public sealed record Settings
{
    public const int MinScale = 1;
    public const int MaxScale = 8;
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.DoNotVerify),
        "Synolor", "settings.json");

    public bool Fullscreen { get; init; }
    public int WindowScale { get; init; } = 3;
    public bool IntegerScale { get; init; }
    public bool Vsync { get; init; } = true;
    public bool SmoothBend { get; init; } = true;
    public bool SmoothMotion { get; init; } = true;
    public bool Mute { get; init; }
    public GameMode GameMode { get; init; }
    public DisplayFilter Filter { get; init; }
    public AudioFilter AudioFilter { get; init; }
    public float Volume { get; init; } = 1f;
    public Dictionary<string, string> KeyMap { get; init; } = [];
    public Dictionary<string, string> PadMap { get; init; } = [];

    public static Settings Load(string? path = null)
    {
        try
        {
            path ??= DefaultPath;
            if (!File.Exists(path)) { return new Settings(); }
            var loaded = JsonSerializer.Deserialize<Settings>(
                File.ReadAllText(path), Json);
            // A JSON literal null deserialises to null, which also falls back to defaults.
            return loaded?.Sanitised() ?? new Settings();
        }
        catch (Exception) { return new Settings(); }
    }

    public bool Save(string? path = null)
    {
        try
        {
            path ??= DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // A write that fails partway only damages the sibling .tmp file, so the existing
            // settings file stays as it was.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Clamps values instead of rejecting the file: a scale of 12 becomes 8, a NaN volume becomes
    /// 1, an undefined enum number becomes the default, and null maps become empty.
    /// </summary>
    public Settings Sanitised() => this with
    {
        WindowScale = Math.Clamp(WindowScale, MinScale, MaxScale),
        Volume = float.IsNaN(Volume) ? 1 : Math.Clamp(Volume, 0, 1),
        Filter = Enum.IsDefined(Filter) ? Filter : default,
        AudioFilter = Enum.IsDefined(AudioFilter) ? AudioFilter : default,
        KeyMap = KeyMap ?? [],
        PadMap = PadMap ?? [],
    };
}
