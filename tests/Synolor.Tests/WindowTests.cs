/*
 * Most tests call the host's settings, menu, filter, key and pad helpers directly. The last runs
 * the game through GameRun and reads back the frames and frame log it wrote. Settings are compared
 * through their JSON so every property counts, and ControlMap carries bindings into and out of
 * Settings. Each file test works in its own new temp folder.
 */
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Synolor.Assets.Png;
using Synolor.Core.Flow;
using Synolor.Core.Player;
using Synolor.Game;

namespace Synolor.Tests;

/// <summary>The window's own jobs: the settings file, the options menu, the control map,
/// the display filters, and the frame recording and frame log of a window run.</summary>
public class WindowTests
{
    private static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        var map = ControlMap.Default();
        map.Bind(Pad.Start, Keys.K);
        var saved = map.ToSettings(new Settings
        {
            WindowScale = 5, Vsync = false, Mute = true, GameMode = GameMode.New,
            Filter = DisplayFilter.CrtLight, AudioFilter = AudioFilter.Wide, Volume = 0.3f,
        });
        var path = Temp("settings.json");
        Assert.True(saved.Save(path));
        // The display filter is stored by its name, not its number.
        Assert.Contains("\"CrtLight\"", File.ReadAllText(path));
        var loaded = Settings.Load(path);
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));
        Assert.Equal(Keys.K, ControlMap.FromSettings(loaded).KeyFor(Pad.Start));
    }

    [Fact]
    public void ABadSettingsFileGivesDefaultsOrSaneValues()
    {
        var path = Temp("settings.json");
        // Scale 12 and volume 1.5 come back as 8 and 1; Up bound to Escape is not taken, so Up
        // keeps its default key Up.
        File.WriteAllText(path, "{ \"WindowScale\": 12, \"Volume\": 1.5, \"KeyMap\": { \"Up\": \"Escape\" } }");
        var loaded = Settings.Load(path);
        Assert.Equal((8, 1f), (loaded.WindowScale, loaded.Volume));
        Assert.Equal(Keys.Up, ControlMap.FromSettings(loaded).KeyFor(Pad.Up));
        // The closing brace is missing, so nothing of the file is kept: Load gives new Settings().
        File.WriteAllText(path, "{ \"Filter\": \"NoSuchFilter\" ");
        Assert.Equal(JsonSerializer.Serialize(new Settings()), JsonSerializer.Serialize(Settings.Load(path)));
    }

    [Fact]
    public void EveryOptionsItemChangesItsSettingAndTheMenuShowsIt()
    {
        // Up on Q and volume 0.5 keep start off the range ends and off the default controls, so
        // every item's Change, ResetControls included, yields a different setting.
        var start = ControlMap.FromSettings(new Settings { KeyMap = new() { ["Up"] = "Q" } }).ToSettings(new Settings { Volume = 0.5f });
        var context = new MenuContext(HasAudio: true, CanChangeGameMode: true);
        for (var i = 0; i < OptionsMenu.Items.Count; i++)
        {
            var id = OptionsMenu.Items[i].Id;
            if (id is MenuItemId.Close or MenuItemId.Quit or MenuItemId.RebindControls) continue;
            var changed = OptionsMenu.Change(id, start, 1);
            Assert.NotEqual(JsonSerializer.Serialize(start), JsonSerializer.Serialize(changed));
            // With the cursor on item i exactly one row is Selected, and its text ends with that
            // item's Line.
            var row = OptionsMenu.Rows(changed, context, i).Single(r => r.Kind == MenuRowKind.Selected);
            Assert.EndsWith(OptionsMenu.Line(id, changed, context), row.Text);
        }
        // The ends of the ranges hold.
        Assert.Equal(8, OptionsMenu.Change(MenuItemId.WindowScale, new Settings { WindowScale = 8 }, 1).WindowScale);
        Assert.Equal(0f, OptionsMenu.Change(MenuItemId.Volume, new Settings { Volume = 0f }, -1).Volume);
        Assert.True(ControlMap.FromSettings(OptionsMenu.Change(MenuItemId.ResetControls, start, 1)).IsDefault);
    }

    [Fact]
    public void TheDisplayFilterCyclesThroughEveryFilterBothWays()
    {
        var seen = new HashSet<DisplayFilter>();
        var filter = DisplayFilter.Off;
        // Nine steps forward from Off meet nine different filters and land on Off again; one step
        // back from Off wraps to CrtHeavy.
        for (var i = 0; i < 9; i++) seen.Add(filter = DisplayFilters.Next(filter, 1));
        Assert.Equal((9, DisplayFilter.Off), (seen.Count, filter));
        Assert.Equal(DisplayFilter.CrtHeavy, DisplayFilters.Next(DisplayFilter.Off, -1));
    }

    [Fact]
    public void QuitNeedsTwoChoosesAndMovingDisarmsIt()
    {
        var state = new MenuState();
        state.Apply(MenuCommand.Up);                // wraps to Quit, the last item
        Assert.Equal(MenuActionKind.None, state.Apply(MenuCommand.Choose).Kind);
        // Moving off Quit and back disarms it, so the next Choose only arms it again and the one
        // after quits.
        state.Apply(MenuCommand.Up);
        state.Apply(MenuCommand.Down);
        Assert.Equal(MenuActionKind.None, state.Apply(MenuCommand.Choose).Kind);
        Assert.Equal(MenuActionKind.Quit, state.Apply(MenuCommand.Choose).Kind);
        state.Apply(MenuCommand.Up);                // Close
        Assert.Equal(MenuActionKind.Close, state.Apply(MenuCommand.Choose).Kind);
    }

    [Fact]
    public void DevKeysCountOnlyUnderDevAndAltEnterNeverReachesTheGame()
    {
        KeyboardState none = new(), p = new(Keys.P), altEnter = new(Keys.LeftAlt, Keys.Enter), enter = new(Keys.Enter);
        // P counts only with dev on, F1 either way, and with Alt down the chord's Enter is hidden
        // from the game.
        Assert.False(HostKeys.Pressed(Keys.P, p, none, dev: false));
        Assert.True(HostKeys.Pressed(Keys.P, p, none, dev: true));
        Assert.True(HostKeys.Pressed(Keys.F1, new KeyboardState(Keys.F1), none, dev: false));
        Assert.False(HostKeys.GameKeys(altEnter).IsKeyDown(Keys.Enter));
        // Alt let go before Enter: the chord's Enter stays held from the game.
        var hold = HostKeys.HoldEnter(false, altEnter: true, altEnter);
        Assert.False(HostKeys.GameKeys(enter, HostKeys.HoldEnter(hold, false, enter)).IsKeyDown(Keys.Enter));
        // Without the held flag, a plain Enter does reach the game.
        Assert.True(HostKeys.GameKeys(enter, HostKeys.HoldEnter(false, false, enter)).IsKeyDown(Keys.Enter));
    }

    [Fact]
    public void ThePadOpensTheMenuOnceWhenBackAndStartMeet()
    {
        GamePadState Pad(params Buttons[] buttons) => new(Vector2.Zero, Vector2.Zero, 0, 0, buttons);
        // Opens fires on the step Start joins a held Back, not while both stay down; B and A map
        // to Back and Choose.
        Assert.True(MenuInput.Opens(Pad(Buttons.Back, Buttons.Start), Pad(Buttons.Back)));
        Assert.False(MenuInput.Opens(Pad(Buttons.Back, Buttons.Start), Pad(Buttons.Back, Buttons.Start)));
        Assert.Equal([MenuCommand.Back, MenuCommand.Choose],
            MenuInput.Commands(new(), new(), Pad(Buttons.B, Buttons.A), Pad()));
    }

    [Fact]
    public void RebindingSwapsKeysAndRefusesWhatTheHostKeeps()
    {
        var map = ControlMap.Default();
        // Giving Up B's key X swaps them, so B takes Up's old key Up. F1 for Down and pad A for
        // Left are refused, and A for Start moves B onto Start's old button.
        Assert.True(map.Bind(Pad.Up, map.KeyFor(Pad.B)));
        Assert.Equal((Keys.X, Keys.Up), (map.KeyFor(Pad.Up), map.KeyFor(Pad.B)));
        Assert.False(map.Bind(Pad.Down, Keys.F1));
        Assert.False(map.Bind(Pad.Left, Buttons.A));
        Assert.True(map.Bind(Pad.Start, Buttons.A));
        Assert.Equal(Buttons.Start, map.PadButtonFor(Pad.B));
    }

    [Fact]
    public void AWindowRunRecordsFramesThroughAFilterAndWritesItsFrameLog()
    {
        var record = Temp("frames");
        var log = Temp("frames.csv");
        // The run is set up only by these variables: record frames, log frames for 3 seconds,
        // heavy CRT filter.
        var (code, output, error) = GameRun.Start(new Dictionary<string, string>
        {
            ["SYNOLOR_RECORD"] = record, ["SYNOLOR_FRAMELOG"] = log, ["SYNOLOR_FRAMELOG_SECONDS"] = "3",
            ["SYNOLOR_FILTER"] = "crtheavy",
        }, GameRun.Pack.Value);
        Assert.True(code == 0, error);
        Assert.Contains("frame log:", output);
        var rows = File.ReadAllLines(log);
        Assert.StartsWith("wall_s,gap_ms,steps,", rows[0]);
        Assert.True(rows.Length > 2);
        var frames = Directory.GetFiles(record, "r*.png");
        Assert.NotEmpty(frames);
        // The greatest-named r*.png frame must be 256 × 224 with at least one pixel not black in
        // its low 24 bits, so a filtered picture was recorded.
        var last = PngCodec.Load(frames.Max()!);
        Assert.Equal((256, 224), (last.Width, last.Height));
        Assert.Contains(last.Argb!, argb => (argb & 0xFFFFFF) != 0);
    }
}
