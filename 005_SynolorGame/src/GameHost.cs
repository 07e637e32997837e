using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Synolor.Core.Flow;
using Synolor.Core.Player;
using Synolor.Core.Stage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Synolor.Game;

/// <summary>
/// The host: step pacing, key handling, audio, renderer selection,
/// and saving a single requested picture.
/// </summary>
public sealed class GameHost : Microsoft.Xna.Framework.Game
{
    public GameHost(StageSession? session, ShotRequest? shot = null,
        bool mute = false, Settings? settings = null)
        : this(session, null, null, shot, mute, settings)
    { }

    public GameHost(FirstRunSetup setup, System.Func<StageSession> startGame,
        bool mute = false) : this(null, setup, startGame, null, mute, null)
    { }

    private GameHost(StageSession? session, FirstRunSetup? setup,
        System.Func<StageSession>? startGame, ShotRequest? shot,
        bool mute, Settings? settings)
    {
        _session = session;
        _setup = setup;
        _startGame = startGame;
        _mute = mute;
        _shot = shot;
        // Settings handed in win. Otherwise a picture request starts from defaults rather than the
        // saved file, so saved preferences never change a requested picture.
        _settings = settings ?? (shot is null ? Settings.Load() : new Settings());
        _saved = _settings;
        // SYNOLOR_FILTER and SYNOLOR_AUDIO override the saved filters for this run.
        if (Enum.TryParse<DisplayFilter>(Environment.GetEnvironmentVariable("SYNOLOR_FILTER"), true, out var filter))
            _settings = _settings with { Filter = filter };
        if (Enum.TryParse<AudioFilter>(Environment.GetEnvironmentVariable("SYNOLOR_AUDIO"), true, out var audioFilter))
            _settings = _settings with { AudioFilter = audioFilter };
        _controls = ControlMap.FromSettings(_settings);
        // The frame log, like audio below, belongs only to an interactive run. Audio also needs a
        // session: on first run it is created in SetupStep once the session exists.
        _log = shot is null ? FrameLog.FromEnvironment(_clock) : null;
        _audio = shot is null && !mute && session is not null ? GameAudio.TryCreate(session.Pack) : null;
        ApplyAudioSettings();
        _graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = _settings.Fullscreen
                ? GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width
                : Width * _settings.WindowScale,
            PreferredBackBufferHeight = _settings.Fullscreen
                ? GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height
                : Height * _settings.WindowScale,
            SynchronizeWithVerticalRetrace = _settings.Vsync,
            HardwareModeSwitch = false,
            IsFullScreen = _settings.Fullscreen,
            GraphicsProfile = GraphicsProfile.HiDef,
        };
        // Update runs once per display frame and FramePacer decides how many game steps that frame
        // owes. A zero InactiveSleepTime keeps the game running at full rate when the window loses
        // focus.
        IsFixedTimeStep = false;
        InactiveSleepTime = TimeSpan.Zero;
        Window.AllowUserResizing = true;
        Window.Title = "Synolor";
    }

    public const int Width = 256;
    public const int Height = 224;

    private readonly GraphicsDeviceManager _graphics;
    private StageSession? _session;
    private FirstRunSetup? _setup;
    private readonly System.Func<StageSession>? _startGame;
    private readonly bool _mute;
    private readonly ShotRequest? _shot;
    private readonly FramePacer _pacer = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly FrameLog? _log;
    private GameAudio? _audio;
    private IStageRenderer? _renderer;
    private MenuRenderer? _menu;
    private WeaponSelectPicture? _weaponPicture;
    private ContinuePicture? _continuePicture;
    private TitlePicture? _titlePicture;
    private SetupPicture? _setupPicture;
    private LogoPicture? _logoPicture;
    private IntroPicture? _introPicture;
    private IntroPicture? _endingPicture;
    private FlowMode _lastScreen;
    /// <summary>
    /// -1 matches no StageVersion, so the first NewRenderer call always builds one.
    /// </summary>
    private int _rendererStage = -1;
    private int _holdFrames;
    private KeyboardState _previousKeys;
    private bool _paused;
    private bool _reference;
    private bool _saveShot;
    private bool _holdEnter;
    private string _toast = "";
    // The settings this run was given, else what the player last saved.
    private Settings _settings;
    // What the file holds: _settings without this run's SYNOLOR_FILTER and SYNOLOR_AUDIO.
    private Settings _saved;
    // The keys and pad buttons the 12 buttons are read from. The defaults
    // until the player changes one, and then what they changed.
    private ControlMap _controls = ControlMap.Default();
    // The button being rebound now, -1 when not.
    private int _rebind = -1;
    // A short status message, shown until _flashUntil.
    private string _flash = "";
    /// <summary>
    /// In _clock seconds. _flash is blanked once the clock passes this.
    /// </summary>
    private double _flashUntil;
    // The pad as of the last step, and whether the setup screen sees a pad.
    private GamePadState _previousPad;
    private bool _setupPad;
    // The option screen. Emulator behaviour, nothing the game does, so it
    // is one overlay here rather than a place on each flow screen.
    private bool _menuOpen;
    private readonly MenuState _menuState = new();
    // The pressed buttons written back this step, so a game that only
    // reads them once a step sees each new press.
    private PadHold _padHold;
    // Video filters. The scene draws into an offscreen target and the
    // picture is stretched across the window through shaders.
    private PostFilter? _post;
    private bool _postActive;
    // SYNOLOR_RECORD=DIR saves frames into DIR: with SYNOLOR_RECORD_FULL=1
    // every 60th frame at the full window size as f<step>-<n>.png, otherwise
    // every frame at a third of the window size as r<step>-<n>.png.
    private readonly string? _record = Environment.GetEnvironmentVariable("SYNOLOR_RECORD");
    private int _recorded;
    private readonly bool _recordFull =
        Environment.GetEnvironmentVariable("SYNOLOR_RECORD_FULL") == "1";
    private int _draws;
    private ToastOverlay? _overlay;
    // SYNOLOR_MOTION overrides the saved motion setting for this run:
    // 1 blends between views, 0 does not, unset uses Settings.
    private readonly bool? _motionOverride = Environment.GetEnvironmentVariable("SYNOLOR_MOTION") switch
    {
        "1" => true,
        "0" => false,
        _ => null,
    };
    // The last few views drawn (with the state each belonged to), so
    // the most recent one has a predecessor to blend against.
    // Never longer than three.
    private readonly System.Collections.Generic.List<(StageFrameView View, long Step, (int, FlowMode, bool, bool) Version)> _motionViews = [];
    // Display frames a flow step covers, read by the motion blend below.
    private int _stepFrames = 1;

    private void KeepMotionView()
    {
        // Views are dropped whenever motion is off or no stage shows, so blending never starts
        // from a stale picture.
        if (!Motion || !_session!.ShowsStage)
        {
            _motionViews.Clear();
            return;
        }
        var version = (_session.StageVersion, _session.Flow.Mode, _session.SideView, _session.Run.Water is not null);
        // A different stage, screen or renderer is a different picture:
        // blending across the change would fade through a state that
        // never existed.
        if (_motionViews.Count > 0 && _motionViews[^1].Version != version)
            _motionViews.Clear();
        _motionViews.Add((_session.View(), _session.Steps, version));
        // ViewMotion.Build uses at most three views: the newest, the one before, and the one
        // before that.
        if (_motionViews.Count > 3)
            _motionViews.RemoveAt(0);
    }

    public bool Motion => _motionOverride ?? _settings.SmoothMotion;

    // The view blended partway between the last two, for this frame. No
    // motion means the one in hand, shown the way it always was.
    private ViewMotion CurrentMotion()
    {
        // Blend only while the newest kept view belongs to the current step. After a step that
        // kept no view, or while paused, the plain view is shown.
        if (!Motion || _paused || _motionViews.Count < 2
            || _motionViews[^1].Step != _session!.Steps)
            return ViewMotion.None;
        // The frame's index within the step. With StepFrames 3, _holdFrames reads 2, 1, 0 on the
        // three frames, giving indices 0, 1 and 2 of 3.
        var fraction = FramePacer.Spread(_pacer.TickFraction, _stepFrames - 1 - _holdFrames, _stepFrames);
        return ViewMotion.Build(
            _motionViews.Count >= 3 ? _motionViews[^3].View : null,
            _motionViews[^2].View,
            _motionViews[^1].View,
            fraction);
    }

    protected override void Initialize()
    {
        if (_setup is not null)
            _setup.CheckAgain(_clock.Elapsed.TotalSeconds);
        else
            PrepareSession();
        base.Initialize();
    }

    private void PrepareSession()
    {
        // ModeOverride beats the saved mode.
        _session!.Flow.SelectedMode = ModeOverride ?? _settings.GameMode;
        // A session that skips ahead or starts a new game at a stage was already built in its own
        // play mode. It restarts so its first run plays in the selected mode. A picture request
        // keeps the session as given.
        if (_shot is null && (_session.SkipToBoss || _session.SkipSteps > 0 || _session.Flow.Mode == FlowMode.NewGame)
            && _session.Flow.PlayMode != _session.Flow.SelectedMode)
            _session.Restart();
    }

    private void SetupStep()
    {
        var setup = _setup!;
        var seconds = _clock.Elapsed.TotalSeconds;
        var keys = Keyboard.GetState();
        var pad = GamePad.GetState(PlayerIndex.One);
        // Both local checks are edges: true only on the step a key or button goes down.
        bool Key(Keys k) => keys.IsKeyDown(k) && !_previousKeys.IsKeyDown(k);
        bool Button(Buttons b) => pad.IsButtonDown(b) && !_previousPad.IsButtonDown(b);
        var alt = keys.IsKeyDown(Keys.LeftAlt) || keys.IsKeyDown(Keys.RightAlt);
        if (Key(Keys.F11) || (alt && Key(Keys.Enter))) ToggleFullscreen();
        // Enter, Space, Start or A checks again.
        else if (Key(Keys.Enter) || Key(Keys.Space) || Button(Buttons.Start) || Button(Buttons.A))
            setup.CheckAgain(seconds);
        // While the setup is building, Esc, Back and B do nothing, so the build is not left
        // halfway.
        if (setup.State is not FirstRunSetup.Phase.Building && (Key(Keys.Escape)
            || Button(Buttons.Back) || Button(Buttons.B)))
            Exit();
        _previousKeys = keys;
        _previousPad = pad;
        _setupPad = pad.IsConnected;
        setup.Poll(seconds);
        // Time spent here is not owed to the game as steps once it starts.
        _pacer.Reset();
        Window.Title = "Synolor - first run";
        if (!setup.Finished(seconds)) return;
        _session = _startGame!();
        // With _setup null, Update and Draw take the game path from the next frame on.
        _setup = null;
        _audio = _mute ? null : GameAudio.TryCreate(_session.Pack);
        ApplyAudioSettings();
        PrepareSession();
        // The run went ahead with Enter or Start, a step before now, so the
        // hold reads them pressed from this frame on already.
        _holdEnter = true;
    }

    protected override void LoadContent() => NewRenderer();

    private void NewRenderer()
    {
        // The && binds first: the renderer is rebuilt when none exists or when the stage version
        // has changed since it was built.
        if (_session is null || !_session.HasRun || _rendererStage == _session.StageVersion
            && _renderer is not null) return;
        _renderer?.Dispose();
        // Water wins over side view, and side view over the top-view renderer.
        _renderer = _session.Run.Water is not null
            ? new FloodedViewRenderer(GraphicsDevice, _session,
                Path.Combine(AppContext.BaseDirectory, "Flooded.mgfxo"))
            : _session.SideView
            ? new SideViewRenderer(GraphicsDevice, _session,
                Path.Combine(AppContext.BaseDirectory, "SideView.mgfxo"))
            : new StageRenderer(GraphicsDevice, _session,
                Path.Combine(AppContext.BaseDirectory, "Stage.mgfxo"));
        _rendererStage = _session.StageVersion;
    }

    protected override void UnloadContent()
    {
        _renderer?.Dispose();
        _post?.Dispose();
        _menu?.Dispose();
        _overlay?.Dispose();
        _audio?.Dispose();
        _log?.Write();
    }

    protected override void Update(GameTime gameTime)
    {
        // A picture request reads no input and runs no steps. Draw renders the one picture and
        // exits.
        if (_shot is not null)
        {
            base.Update(gameTime);
            return;
        }
        if (_setup is not null)
        {
            SetupStep();
            base.Update(gameTime);
            return;
        }
        _log?.BeginUpdate();
        var keys = Keyboard.GetState();
        var before = _previousKeys;
        bool Pressed(Keys k) => HostKeys.Pressed(k, keys, before, Dev);
        var pad = GamePad.GetState(PlayerIndex.One);
        if (_rebind >= 0)
        {
            RebindStep(keys, _previousKeys, pad);
            _pacer.Reset();
            // When rebinding ends this step, the buttons pressed now are held so the game sees
            // them as new presses.
            if (_rebind < 0)
                HoldPressedButtons();
            if (_rebind < 0 && !_paused)
                _audio?.Freeze(false);
            _previousKeys = keys;
            // _rebind may have just become -1, and Math.Max keeps the index inside Buttons12.
            Window.Title = $"Synolor - REBIND: press a key (or gamepad button) for {ControlMap.Buttons12[Math.Max(_rebind, 0)]} ({_rebind + 1}/12), D-pad skips, Esc cancels{_flash}";
            base.Update(gameTime);
            return;
        }
        if (_menuOpen)
        {
            MenuStep(keys, _previousKeys, pad, _previousPad);
            _previousPad = pad;
            _pacer.Reset();      // time in the menu is not frames to run
            _previousKeys = keys;
            Window.Title = "Synolor - OPTIONS";
            base.Update(gameTime);
            return;
        }
        var padBefore = _previousPad;
        // The pad state is taken before the menu check, so the button that opens the menu is not
        // seen as a new press next frame.
        _previousPad = pad;
        if (Pressed(Keys.F1) || MenuInput.Opens(pad, padBefore))
        {
            OpenMenu();
            _previousKeys = keys;
            base.Update(gameTime);
            return;
        }
        if (Pressed(Keys.OemPlus) || Pressed(Keys.Add)) ChangeScale(1);
        if (Pressed(Keys.OemMinus) || Pressed(Keys.Subtract)) ChangeScale(-1);
        if (Pressed(Keys.Escape)) Exit();
        if (Pressed(Keys.P))
        {
            _paused = !_paused;
            _pacer.Reset();
            _audio?.Freeze(_paused);
        }
        if (Pressed(Keys.F5)) _session!.Restart();
        if (Pressed(Keys.F2)) _reference = !_reference;
        if (Pressed(Keys.F3))
        {
            _rebind = 0;
            _audio?.Freeze(true);
            // A pad button already down when F3 goes down is not bound as the first button.
            _previousPad = GamePad.GetState(PlayerIndex.One);
            _previousKeys = keys;
            _flash = "";
            base.Update(gameTime);
            return;
        }
        if (Pressed(Keys.F4)) ResetControls();
        if (Pressed(Keys.F12)) _saveShot = true;
        var fullscreenCombo = (keys.IsKeyDown(Keys.LeftAlt) || keys.IsKeyDown(Keys.RightAlt))
            && Pressed(Keys.Enter);
        if (Pressed(Keys.F11) || fullscreenCombo) ToggleFullscreen();
        if (Pressed(Keys.F10)) ToggleIntegerScale();
        if (Pressed(Keys.F9)) ToggleBend();
        if (Pressed(Keys.F8)) ToggleVsync();
        if (Pressed(Keys.F6)) ToggleGameMode();
        // Display filters: F7 to change. Renderers and post shaders read
        // the value every frame, so this is a single step.
        if (Pressed(Keys.F7)) CycleFilter(1);
        _previousKeys = keys;
        // HoldEnter updates whether Enter is held. GameKeys then uses that to build the keys the
        // game reads.
        _holdEnter = HostKeys.HoldEnter(_holdEnter, fullscreenCombo, keys);
        var gameKeys = HostKeys.GameKeys(keys, _holdEnter);
        // The steps the clock owes the game.
        var steps = _pacer.Advance(_clock.Elapsed.TotalSeconds, _graphics.SynchronizeWithVerticalRetrace);
        // Paused, the clock owes nothing. N advances exactly one step per press.
        if (_paused) steps = Pressed(Keys.N) ? 1 : 0;
        // The pad is read once per display frame, and every step run this frame sees the same
        // buttons.
        var padWord = _padHold.Apply(Controls.Read(gameKeys, pad, _controls));
        for (var i = 0; i < steps; i++)
        {
            // A step that spans several display frames is followed by StepFrames - 1 frames with
            // no game step. Audio is still fed an empty list each frame so its timing keeps up.
            if (_holdFrames > 0)
            {
                _holdFrames--;     // a step that covers more than one frame
                _audio?.Frame([]);
            }
            else
            {
                _session!.Step(padWord);
                var events = _session.TakeSoundEvents();
                _audio?.Frame(events);
                // Read after Step, since the step may change the flow and its StepFrames.
                _holdFrames = _session.Flow.StepFrames - 1;
                _stepFrames = _session.Flow.StepFrames;
                KeepMotionView();
            }
        }
        _audio?.Update();
        // QuitAfterSeconds at 0 or below never quits.
        if (_log is not null && _log.QuitAfterSeconds > 0
            && _clock.Elapsed.TotalSeconds > _log.QuitAfterSeconds) Exit();
        if (_clock.Elapsed.TotalSeconds > _flashUntil) _flash = "";
        Window.Title = _session!.ShowsStage
            ? PlayTitle()
            : $"Synolor - {FlowName()} - step {_session.Steps}{(_paused ? " frozen" : "")}{_toast}{_flash}";
        _log?.EndUpdate(steps, _audio?.QueuedMs ?? 0, _audio?.Dropped ?? 0);
        base.Update(gameTime);
    }

    // A flow screen has nothing to show as a stage; say where the game is
    // and which buttons it takes there.
    private string FlowName()
    {
        var flow = _session!.Flow;
        return flow.Mode switch
        {
            FlowMode.WeaponSelect when flow.Sub == 4 => $"WEAPON SELECT stage {flow.Progress.StageIndex + 1}: Left/Right choose, fire or Start confirm slot {Math.Min(flow.Slot + 1, 3)} of 3, Y/X back",
            FlowMode.Continue when flow.Sub == 8 => flow.Progress.Continues > 0 ? $"CONTINUE {(flow.Timer >> 8) - 1}: Start (continues left {flow.Progress.Continues})" : "GAME OVER",
            FlowMode.Title => "TITLE: Up/Down choose, Start",
            FlowMode.Options => "SET UP: Up/Down line, Left/Right value, a button on a button line, Start back",
            FlowMode.Logo => "KONAMI: Start skips",
            FlowMode.Intro => "INTRO: any button skips",
            FlowMode.Ending => $"ENDING {flow.Sub}",
            _ => flow.InDemo ? "DEMO: any button to the title" : $"{flow.Mode} {flow.Sub}",
        };
    }

    private string PlayTitle()
    {
        var scroll = _session!.Scroll;
        var run = _session.Run;
        return $"Synolor - {_session.Name} {(_paused ? "frozen " : "")}{(run.Paused ? "PAUSE " : "")}step {_session.Steps} {scroll.Phase} " +
            $"weapon {run.Weapons.Slots[run.Ship.Slot] & 0x7F}{(run.Weapons.Slots.IsLost(run.Ship.Slot) ? " (lost)" : "")} " +
            $"BG1 {scroll.Bg1.Travelled} px ({scroll.Bg1.Speed / 256.0:0.###}/step) BG2 {scroll.Bg2.Travelled} px ({scroll.Bg2.Speed / 256.0:0.###}/step) " +
            $"- {(_reference ? "reference 256x224" : "native")} - {_pacer.StepRate:0.###} steps/s{(_pacer.Locked ? " (locked to the screen)" : "")}{(Motion ? " - smooth motion" : "")}{_toast}{_flash}";
    }

    /// <summary>
    /// Rebinds one of the 12 buttons to the next key to go down, or to the
    /// next pad button. Esc cancels instead.
    /// </summary>
    private void RebindStep(KeyboardState keys, KeyboardState before, GamePadState pad)
    {
        // The pad state is taken here too, because a pad press must only count on the step it goes
        // down.
        var padBefore = _previousPad;
        _previousPad = pad;
        var target = ControlMap.Buttons12[_rebind];
        var bound = false;
        // A pressed Esc cancels, and does not bind the button to Esc.
        if (keys.IsKeyDown(Keys.Escape) && !before.IsKeyDown(Keys.Escape))
        {
            _rebind = -1;
            ChangeSetting(_controls.ToSettings(_settings), "rebinding cancelled (kept what was set)");
            return;
        }
        // The first newly pressed key that Bind accepts takes the button. A refused key lets the
        // next one be tried.
        foreach (var key in keys.GetPressedKeys())
            if (!before.IsKeyDown(key) && _controls.Bind(target, key))
            {
                bound = true;
                break;
            }
        // A direction on the pad skips this button.
        if (!bound && MenuInput.DirectionPressed(pad, padBefore))
            bound = true;
        // A pad button counts only on the step it goes down, and only for
        // the buttons a pad button can stand for.
        if (!bound && pad.IsConnected && ControlMap.PadRebindable.Contains(target))
            foreach (var button in PadChoices)
                if (pad.IsButtonDown(button) && !padBefore.IsButtonDown(button)
                    && _controls.Bind(target, button))
                {
                    bound = true;
                    break;
                }
        if (!bound) return;
        // Any bind or skip moves on to the next button. After the twelfth, rebinding ends and the
        // map is saved.
        if (++_rebind >= ControlMap.Buttons12.Length)
        {
            _rebind = -1;
            ChangeSetting(_controls.ToSettings(_settings), "controls saved");
        }
    }

    /// <summary>Every pad button that can be the one a button is rebound to.</summary>
    private static readonly Buttons[] PadChoices =
    [
        Buttons.A, Buttons.B, Buttons.X, Buttons.Y,
        Buttons.LeftShoulder, Buttons.RightShoulder, Buttons.LeftTrigger, Buttons.RightTrigger,
        Buttons.Start, Buttons.Back,
    ];

    /// <summary>Keeps a changed setting and writes it to the file that owns it.</summary>
    private void ChangeSetting(Settings next, string message)
    {
        // A filter set by the environment is written only once the player changes that filter.
        _saved = next with
        {
            Filter = next.Filter != _settings.Filter ? next.Filter : _saved.Filter,
            AudioFilter = next.AudioFilter != _settings.AudioFilter ? next.AudioFilter : _saved.AudioFilter,
        };
        _settings = next;
        // The " - " prefix is stripped again in Draw. If saving fails, the setting still holds for
        // this run and the message says it was not saved.
        _flash = " - " + message + (_saved.Save() ? "" : " (not saved)");
        _flashUntil = _clock.Elapsed.TotalSeconds + 4;
    }

    private void ApplyDisplay()
    {
        // Fullscreen takes the desktop's current size and ignores WindowScale. The scale applies
        // again when windowed.
        if (_graphics.IsFullScreen)
        {
            var mode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
            _graphics.PreferredBackBufferWidth = mode.Width;
            _graphics.PreferredBackBufferHeight = mode.Height;
        }
        else
        {
            _graphics.PreferredBackBufferWidth = Width * _settings.WindowScale;
            _graphics.PreferredBackBufferHeight = Height * _settings.WindowScale;
        }
        _graphics.ApplyChanges();
    }

    private void ToggleFullscreen()
    {
        var setting = OptionsMenu.Change(MenuItemId.Fullscreen, _settings, 1);
        var wanted = setting.Fullscreen;
        // Set before ApplyDisplay, which reads IsFullScreen to choose the size.
        _graphics.IsFullScreen = wanted;
        ApplyDisplay();
        _pacer.Reset();
        ChangeSetting(setting, wanted ? "fullscreen" : "windowed");
    }

    /// <summary>
    /// Picks the game mode, over the saved setting. Null (the default)
    /// uses the saved setting.
    /// </summary>
    public GameMode? ModeOverride { get; init; }

    /// <summary>
    /// Development mode, handed to the host key checks.
    /// </summary>
    public bool Dev { get; init; }

    private void ToggleGameMode()
    {
        // Outside the title and set-up screens the mode stays as it is, and only a message is
        // shown.
        if (_session!.Flow.Mode != FlowMode.Title && _session.Flow.Mode != FlowMode.Options)
        {
            _flash = " - game mode can be changed on the title or set-up screen";
            _flashUntil = _clock.Elapsed.TotalSeconds + 4;
            return;
        }
        var next = _session.Flow.SelectedMode == GameMode.Classic ? GameMode.New : GameMode.Classic;
        _session.Flow.SelectedMode = next;
        ChangeSetting(_settings with { GameMode = next }, "game mode: " + next.ToString().ToLowerInvariant());
    }

    private System.Collections.Generic.IReadOnlyList<MenuRow> MenuRows()
    {
        var mode = _session!.Flow.Mode;
        var context = new MenuContext(_audio is not null, mode is FlowMode.Title or FlowMode.Options,
            GamePad.GetState(PlayerIndex.One).IsConnected, _menuState.QuitArmed);
        // The mode line shows the flow's mode, which --mode may have set over the saved one.
        return OptionsMenu.Rows(_settings with { GameMode = _session.Flow.SelectedMode }, context, _menuState.Item);
    }

    private void OpenMenu()
    {
        _menuOpen = true;
        _menuState.Reset();
        _audio?.Freeze(true);
        _pacer.Reset();
    }

    private void CloseMenu()
    {
        _menuOpen = false;
        _menuState.Reset();
        HoldPressedButtons();
        if (!_paused) _audio?.Freeze(false);
        _pacer.Reset();
    }

    /// <summary>
    /// The pressed buttons written back this step: an option screen can
    /// stand over the game for more than one frame, and a game that only
    /// reads the pad once per step would otherwise see a press it has
    /// already gone through and not the ones since.
    /// </summary>
    private void HoldPressedButtons()
    {
        // Enter hold is passed as false, so only keys actually down now are held.
        _padHold.Hold(Controls.Read(HostKeys.GameKeys(Keyboard.GetState(), false), GamePad.GetState(PlayerIndex.One), _controls));
    }

    private void ApplyAudioSettings()
    {
        if (_audio is null) return;
        // Muting sets the output to 0 but keeps the stored Volume, so unmuting brings it back.
        _audio.Volume = _settings.Mute ? 0f : _settings.Volume;
        _audio.Filter = _settings.AudioFilter;
    }

    private void MenuStep(KeyboardState keys, KeyboardState before,
        GamePadState pad, GamePadState padBefore)
    {
        foreach (var command in MenuInput.Commands(keys, before, pad, padBefore))
        {
            var action = _menuState.Apply(command);
            if (action.Kind == MenuActionKind.Close) { CloseMenu(); return; }
            if (action.Kind == MenuActionKind.Quit) { Exit(); return; }
            if (action.Kind == MenuActionKind.Change) ChangeItem(action.Item, action.Step);
            // A change can close the menu, as rebinding does, and the commands after it are then
            // dropped.
            if (!_menuOpen) return;
        }
    }

    /// <summary>
    /// Moves one menu item one click.
    /// </summary>
    private void ChangeItem(MenuItemId id, int step)
    {
        switch (id)
        {
            // Toggles and cycles.
            case MenuItemId.Fullscreen: ToggleFullscreen(); break;
            case MenuItemId.WindowScale: ChangeScale(step); break;
            case MenuItemId.IntegerScale: ToggleIntegerScale(); break;
            case MenuItemId.Vsync: ToggleVsync(); break;
            case MenuItemId.SmoothBend: ToggleBend(); break;
            case MenuItemId.SmoothMotion:
            {
                var changed = OptionsMenu.Change(id, _settings, 1);
                ChangeSetting(
                    changed,
                    "smooth motion: " + (changed.SmoothMotion ? "on" : "off")
                    + (_motionOverride is not null ? " (SYNOLOR_MOTION decides this run)" : ""));
                break;
            }
            case MenuItemId.DisplayFilter: CycleFilter(step); break;
            case MenuItemId.Mute:
            {
                var changed = OptionsMenu.Change(id, _settings, step);
                // The message is built before ChangeSetting replaces _settings, so it reads the
                // old state: muted before means sound on now.
                ChangeSetting(changed, _settings.Mute ? "sound on" : "sound muted");
                ApplyAudioSettings();
                break;
            }
            case MenuItemId.Volume:
            {
                var changed = OptionsMenu.Change(id, _settings, step);
                ChangeSetting(changed, "volume");
                ApplyAudioSettings();
                break;
            }
            case MenuItemId.AudioFilter:
            {
                var changed = OptionsMenu.Change(id, _settings, step);
                ChangeSetting(changed, "audio: " + AudioFilters.Label(changed.AudioFilter));
                ApplyAudioSettings();
                break;
            }
            case MenuItemId.GameMode: ToggleGameMode(); break;
            // Actions that leave the screen or run once.
            case MenuItemId.RebindControls:
                // CloseMenu resets the pacer and may unfreeze audio, so the freeze below has to
                // come after it.
                CloseMenu();
                _rebind = 0;
                _audio?.Freeze(true);
                // The pad button that chose this item is not bound as the first button. The keys
                // are taken after MenuStep returns.
                _previousPad = GamePad.GetState(PlayerIndex.One);
                _flash = "";
                break;
            case MenuItemId.ResetControls: ResetControls(); break;
        }
    }

    private void ChangeScale(int step)
    {
        var changed = OptionsMenu.Change(MenuItemId.WindowScale, _settings, step);
        var next = changed.WindowScale;
        // At either end of the scale range nothing changes, so there is no message or resize.
        if (next == _settings.WindowScale) return;
        ChangeSetting(changed, $"window scale {next}x");
        // In fullscreen only the setting is kept, and the window takes the new scale when it is
        // next windowed.
        if (!_graphics.IsFullScreen)
        {
            ApplyDisplay();
            _pacer.Reset();
        }
    }

    private void CycleFilter(int step)
    {
        var changed = OptionsMenu.Change(MenuItemId.DisplayFilter, _settings, step);
        ChangeSetting(changed, "filter: " + DisplayFilters.Label(changed.Filter));
    }

    private void BeginPost()
    {
        _postActive = false;
        // Filters never touch a requested picture, and None draws straight to the window.
        if (_settings.Filter == DisplayFilter.Off || _shot is not null) return;
        // Built once at the game's 256x224 and reused across filter changes.
        _post ??= new PostFilter(GraphicsDevice, Path.Combine(AppContext.BaseDirectory, "Post.mgfxo"),
            Width, Height);
        _post.Begin();
        _postActive = true;
    }

    private void EndPost()
    {
        if (!_postActive) return;
        // Cleared before Fit is called, so Fit returns the window area rather than the target's
        // own area, and the filtered picture is stretched into the window.
        _postActive = false;
        var bb = GraphicsDevice.PresentationParameters;
        _post!.End(_settings.Filter, Fit(bb.BackBufferWidth, bb.BackBufferHeight), Width, Height);
    }

    private void ToggleBend()
    {
        var setting = OptionsMenu.Change(MenuItemId.SmoothBend, _settings, 1);
        var on = setting.SmoothBend;
        var note = _renderer is StageRenderer || !_session!.ShowsStage ? "" : " (only top-view stages bend)";
        ChangeSetting(setting, (on ? "bend: smooth" : "bend: original lines") + note);
    }

    private void ToggleIntegerScale()
    {
        var setting = OptionsMenu.Change(MenuItemId.IntegerScale, _settings, 1);
        ChangeSetting(setting, "integer scale " + (setting.IntegerScale ? "on" : "off"));
    }

    private void ResetControls()
    {
        _controls = ControlMap.Default();
        ChangeSetting(OptionsMenu.Change(MenuItemId.ResetControls, _settings, 1), "controls reset to defaults");
    }

    private void ToggleVsync()
    {
        var setting = OptionsMenu.Change(MenuItemId.Vsync, _settings, 1);
        var wanted = setting.Vsync;
        _graphics.SynchronizeWithVerticalRetrace = wanted;
        ApplyDisplay();
        _pacer.Reset();
        ChangeSetting(setting, wanted ? "vsync on" : "vsync off (steps by the clock)");
    }

    // The back buffer still holds what was drawn, untouched.
    protected override void EndDraw()
    {
        var step = _session?.Steps ?? 0;
        if (_record is not null && _recordFull)
        {
            // _draws counts every draw, so frames 60, 120, 180 and so on are saved, twenty in all.
            if (_draws++ % 60 == 59 && _recorded < 20)  // one a second, twenty at most
            {
                var w = GraphicsDevice.PresentationParameters.BackBufferWidth;
                var h = GraphicsDevice.PresentationParameters.BackBufferHeight;
                var pixels = new Color[w * h];
                GraphicsDevice.GetBackBufferData(pixels);
                using var shot = new Texture2D(GraphicsDevice, w, h);
                shot.SetData(pixels);
                Directory.CreateDirectory(_record);
                using var stream = File.Create(Path.Combine(_record, $"f{step:D6}-{_recorded++:D4}.png"));
                shot.SaveAsPng(stream, w, h);
            }
        }
        else if (_record is not null && _recorded < 2000)
        {
            // Every frame the game draws, up to 2000.
            var w = GraphicsDevice.PresentationParameters.BackBufferWidth;
            var h = GraphicsDevice.PresentationParameters.BackBufferHeight;
            var pixels = new Color[w * h];
            GraphicsDevice.GetBackBufferData(pixels);
            // One window pixel per three, from the middle of each block:
            // the game's own pixels when the window is three times its
            // 256x224, so the frame is what was drawn, not a blur of it.
            var gw = w / 3;
            var gh = h / 3;
            var game = new Color[gw * gh];
            for (var gy = 0; gy < gh; gy++)
                for (var gx = 0; gx < gw; gx++)
                    game[gy * gw + gx] = pixels[(gy * 3 + 1) * w + gx * 3 + 1];
            using var shot = new Texture2D(GraphicsDevice, gw, gh);
            shot.SetData(game);
            Directory.CreateDirectory(_record);
            using var stream = File.Create(Path.Combine(_record, $"r{step:D6}-{_recorded++:D4}.png"));
            shot.SaveAsPng(stream, gw, gh);
        }
        base.EndDraw();
    }

    protected override void Draw(GameTime gameTime)
    {
        if (_setup is not null)
        {
            GraphicsDevice.Clear(Color.Black);
            _overlay ??= new ToastOverlay(GraphicsDevice);
            _overlay.DrawMenu(_setup.Rows(_clock.Elapsed.TotalSeconds, _setupPad),
                GraphicsDevice.PresentationParameters.BackBufferWidth,
                GraphicsDevice.PresentationParameters.BackBufferHeight, large: true);
            base.Draw(gameTime);
            return;
        }
        DrawScene(gameTime);
        // The toast draws after the post filter, so its text stays crisp.
        var band = _rebind >= 0
            ? $"REBIND: PRESS A KEY OR PAD BUTTON FOR {ControlMap.Buttons12[Math.Max(_rebind, 0)]} ({_rebind + 1}/12), D-PAD SKIPS, ESC CANCELS"
            : _flash.Length > 3 && _clock.Elapsed.TotalSeconds <= _flashUntil ? _flash[3..] : "";
        // The open menu replaces the status band, and both are skipped for a requested picture.
        if (_menuOpen && _shot is null)
        {
            _overlay ??= new ToastOverlay(GraphicsDevice);
            _overlay.DrawMenu(MenuRows(),
                GraphicsDevice.PresentationParameters.BackBufferWidth,
                GraphicsDevice.PresentationParameters.BackBufferHeight);
        }
        else if (band.Length > 0 && _shot is null)
        {
            _overlay ??= new ToastOverlay(GraphicsDevice);
            _overlay.Draw(band,
                GraphicsDevice.PresentationParameters.BackBufferWidth,
                GraphicsDevice.PresentationParameters.BackBufferHeight);
        }
    }

    private void DrawScene(GameTime gameTime)
    {
        NewRenderer();
        if (_shot is not null)
        {
            // The picture is the requested view, rendered fresh.
            _renderer!.Update(_shot.View, null);
            if (_shot.NativeSize is var (sw, sh))
            {
                using var picture = _renderer.RenderNative(sw, sh);
                SavePng(picture, _shot.OutputPath);
            }
            else
                SavePng(_renderer.RenderReference(), _shot.OutputPath);
            Console.WriteLine("picture written to " + _shot.OutputPath);
            Exit();
            return;
        }
        _log?.BeginDraw();
        // Steps that blank the screen show black on their held frames instead of a repeated
        // picture.
        if (_holdFrames > 0 && _session!.Flow.StepBlanks)
        {
            GraphicsDevice.Clear(Color.Black);
            base.Draw(gameTime);
            _log?.EndDraw();
            return;
        }
        var menu = _session!.ShowsStage ? null : MenuPicture();
        if (menu is not null)
        {
            _menu ??= new MenuRenderer(GraphicsDevice);
            _menu.Update(menu);
            // The screenshot is a reference render taken before the post filter, so filters never
            // show in saved files.
            if (_saveShot) { _saveShot = false; using var shot = _menu.RenderReference(); SaveReference(shot); }
            BeginPost();
            GraphicsDevice.Clear(Color.Black);
            _menu.Draw(Fit(GraphicsDevice.PresentationParameters.BackBufferWidth,
                GraphicsDevice.PresentationParameters.BackBufferHeight));
            EndPost();
            base.Draw(gameTime);
            _log?.EndDraw();
            return;
        }
        if (_renderer is null || !_session.ShowsStage)
        {
            GraphicsDevice.Clear(Color.Black);
            base.Draw(gameTime);
            _log?.EndDraw();
            return;
        }
        var view = _session.View();
        _log?.MarkView();
        _renderer.Update(view, CurrentMotion());
        _log?.MarkUpload();
        if (_saveShot)
        {
            _saveShot = false;
            SaveReference(_renderer.RenderReference());
        }
        BeginPost();
        GraphicsDevice.Clear(Color.Black);
        // Set every frame, since the setting can change at any time and the renderer can be
        // rebuilt.
        if (_renderer is StageRenderer stageRenderer) stageRenderer.Smooth = _settings.SmoothBend;
        _renderer.Draw(Fit(GraphicsDevice.PresentationParameters.BackBufferWidth,
            GraphicsDevice.PresentationParameters.BackBufferHeight), _reference);
        // The fade down before the Continue screen.
        if (_session.Flow.Mode == FlowMode.Continue && _session.Flow.Sub == 3)
        {
            // FadeFactor runs to 256. At 128 the cover is half opaque. With Brightness 15 its grey
            // level is also 0.5, and at Brightness 0 it is black.
            var black = 1f - _session.Flow.ContinueScreen.FadeFactor / 256f;
            var k = view.Brightness / 15f * black;
            _menu ??= new MenuRenderer(GraphicsDevice);
            _menu.Cover(Fit(GraphicsDevice.PresentationParameters.BackBufferWidth,
                GraphicsDevice.PresentationParameters.BackBufferHeight), new Color(k, k, k, black));
        }
        // A paused stage dimmed to the flow's brightness, as a black cover
        // over the scene.
        if (_session.Run?.Paused == true && view.Brightness > 0)
        {
            // The cover's opacity makes up the gap between the flow's brightness and the view's.
            // Flow 5 against view 15 gives 2/3. The check above keeps the divisor above 0.
            var f = 1f - Math.Clamp(_session.Flow.Brightness / (float)view.Brightness, 0f, 1f);
            _menu ??= new MenuRenderer(GraphicsDevice);
            _menu.Cover(Fit(GraphicsDevice.PresentationParameters.BackBufferWidth,
                GraphicsDevice.PresentationParameters.BackBufferHeight), new Color(0, 0, 0, f));
        }
        EndPost();
        _log?.MarkCompose();
        base.Draw(gameTime);
        _log?.EndDraw();
    }

    private void SaveReference(RenderTarget2D picture)
    {
        var path = Path.Combine(Environment.CurrentDirectory,
            $"synolor-{DateTime.Now:yyyyMMdd-HHmmss}-step{_session!.Steps}.png");
        // The stage renderers own the target they return (the menu's caller disposes its own).
        SavePng(picture, path);
        _toast = " - saved " + Path.GetFileName(path);
    }

    // The picture of the flow screen showing now, or null where the
    // screen has none of its own.
    private Color[]? MenuPicture()
    {
        var flow = _session!.Flow;
        // In the demo the weapon select and prepare screens draw no picture of their own.
        if (!flow.InDemo && (flow.Mode == FlowMode.WeaponSelect && flow.Sub >= 1
            || flow.Mode == FlowMode.StageSetup && flow.Sub >= 4))
        {
            _weaponPicture ??= new WeaponSelectPicture(_session.Pack);
            _weaponPicture.Paint(flow.WeaponSelect);
            return _weaponPicture.Picture.Texels;
        }
        if (flow.Mode == FlowMode.Continue && flow.Sub >= 4)
        {
            _continuePicture ??= new ContinuePicture(_session.Pack);
            _continuePicture.Paint(flow.ContinueScreen);
            _lastScreen = FlowMode.Continue;
            return _continuePicture.Picture.Texels;
        }
        if (flow.Mode == FlowMode.Title && flow.Title is { } title)
        {
            _titlePicture ??= new TitlePicture(_session.Pack);
            _titlePicture.Paint(title, false);
            _lastScreen = FlowMode.Title;
            return _titlePicture.Picture.Texels;
        }
        if (flow.Mode == FlowMode.Logo && flow.Sub >= 1 && !flow.StepBlanks)
        {
            _logoPicture ??= new LogoPicture(_session.Pack);
            _logoPicture.Paint(flow.Logo);
            _lastScreen = FlowMode.Logo;
            return _logoPicture.Picture.Texels;
        }
        if (flow.Mode == FlowMode.Options)
        {
            _setupPicture ??= new SetupPicture(_session.Pack);
            _setupPicture.Paint(flow.Setup);
            _lastScreen = FlowMode.Options;
            return _setupPicture.Picture.Texels;
        }
        if (flow.Mode == FlowMode.Ending && flow.Ending is { } ending)
        {
            _endingPicture ??= new IntroPicture(_session.Pack, true);
            _endingPicture.Paint(ending);
            _lastScreen = FlowMode.Ending;
            return _endingPicture.Texels;
        }
        if (flow.Mode == FlowMode.Intro && flow.Intro is { } intro)
        {
            _introPicture ??= new IntroPicture(_session.Pack, false);
            _introPicture.Paint(intro);
            _lastScreen = FlowMode.Intro;
            return _introPicture.Texels;
        }
        _lastScreen = flow.Mode;
        return null;
    }

    // The part of the window the 256x224 picture is drawn into: as large
    // as fits, whole multiples only when integer scale is on.
    private Rectangle Fit(int windowWidth, int windowHeight)
    {
        if (_postActive) return _post!.TargetArea;
        var scale = Math.Min(windowWidth / (double)Width, windowHeight / (double)Height);
        // Whole multiples are used only at 1x or more. A window 600x500 gives 2.23, floored to 2,
        // so the picture is 512x448 at (44,26). Without integer scale it would be 571x500 at
        // (14,0).
        if (_settings.IntegerScale && scale >= 1) scale = Math.Floor(scale);
        var width = (int)Math.Round(Width * scale);
        var height = (int)Math.Round(Height * scale);
        return new Rectangle((windowWidth - width) / 2, (windowHeight - height) / 2, width, height);
    }

    private static void SavePng(RenderTarget2D picture, string path)
    {
        using var stream = File.Create(path);
        picture.SaveAsPng(stream, picture.Width, picture.Height);
    }
}
