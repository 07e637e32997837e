namespace Synolor.Core.Flow;

/// <summary>
/// One boss fight of the rush: the boss type, the song loaded for it (if any)
/// and the push value that starts it.
/// </summary>
public sealed record RushFight(int Type, int? Song = null, int Start = 0);

/// <summary>
/// Drives the boss rush: skips the stage ahead to each fight's boss, fades the
/// screen between fights and replays the boss music cue.
/// </summary>
public sealed class BossRush
{
    /// <summary>The Options stage slot.</summary>
    public const int OptionsStage = 4;

    /// <summary>Upper bound of the steps a single skip may run.</summary>
    public const int MaxSkipSteps = 40_000;

    /// <summary>Steps per brightness level during the fades.</summary>
    public const int FadeStepsPerLevel = 2;

    /// <summary>Steps the boss must be absent before its fight counts as over.</summary>
    public const int GoneSteps = 4;

    /// <summary>Steps between the last fight and the closing fade.</summary>
    public const int EndDelaySteps = 60;

    /// <summary>The push that fades the current music out.</summary>
    public const int MusicFade = 0x74;

    /// <summary>The cue step at which the fades begin.</summary>
    public const int FadeAt = 0;

    /// <summary>The cue step of the song load.</summary>
    public const int LoadAt = 40;

    /// <summary>The cue step of the start push.</summary>
    public const int StartAt = 140;

    /// <summary>The ship's blink timer after a skip.</summary>
    public const ushort BlinkAfterSkip = 0x80;

    private Phase _phase;
    /// <summary>
    /// _phaseSteps counts steps within the current phase, and _cueClock counts steps since the last
    /// StartCue.
    /// </summary>
    private int _fight;
    private int _phaseSteps;
    private int _cueClock;

    public BossRush()
    {
    }

    /// <summary>
    /// The fights of stage <paramref name="stageIndex"/>, in order.
    /// </summary>
    public static IReadOnlyList<RushFight> Fights(int stageIndex) => stageIndex switch
    {
        0 => [new(0x2B), new(0x3A, 0x8132, 0x56)],
        1 => [new(0x71, 0x813B, 0x57)],
        2 => [new(0x92), new(0x41, 0x8144, 0x58)],
        3 => [new(0x7E, 0x814D, 0x59)],
        4 => [new(0x5B, 0x8156, 0x5A)],
        5 => [new(0x24, 0x80BD, 0x54), new(0xBA)],
        _ => [],
    };

    /// <summary>The boss types of the stage's fights.</summary>
    public static IReadOnlyList<int> Targets(int stageIndex) =>
        [.. Fights(stageIndex).Select(f => f.Type)];

    /// <summary>
    /// The screen's brightness while a fade holds it: <c>null</c> while the
    /// runtime shows its own value; 0..15 while the rush owns it.
    /// </summary>
    public int? Brightness { get; private set; }

    /// <summary>
    /// Unlike NewRun, Reset also zeroes the FightsReached tally, which otherwise accumulates across
    /// runs.
    /// </summary>
    public void Reset()
    {
        FightsReached = 0;
        NewRun();
    }

    /// <summary>
    /// Arms a fresh run starting from the stage's first fight.
    /// </summary>
    public void NewRun()
    {
        _phase = Phase.Seek;
        _fight = 0;
        _phaseSteps = 0;
        _cue.Clear();
        // Brightness starts at 0 so the screen stays black until the first skip has run and the
        // fade-in begins.
        Brightness = 0;
    }

    /// <summary>
    /// The number of skips that ended with the boss present.
    /// </summary>
    public int FightsReached { get; private set; }

    /// <summary>The step count of the last skip.</summary>
    public int LastSkip { get; private set; }

    /// <summary>
    /// Every sim step, before the stage step: plays the pending music cues and
    /// advances the rush: skip to the boss, fade in, wait for the fight to end,
    /// fade out, and after the last fight, wait, fade out and run the stage out.
    /// </summary>
    public void BeforeStep(Synolor.Core.Stage.StageRun run, int stageIndex, Synolor.Core.Sound.SoundQueue sound)
    {
        IReadOnlyList<RushFight> fights = Fights(stageIndex);
        // While paused nothing advances, not even the cue clock, so the cue spacing is kept.
        if (run.Paused)
        {
            return;
        }
        // Cues play before the mode check, so a queued cue keeps playing even outside FlyIn and
        // Play.
        PlayCue(sound);
        if (run.Mode is not (Synolor.Core.Stage.StageMode.FlyIn or Synolor.Core.Stage.StageMode.Play))
        {
            return;
        }

        // _phaseSteps is bumped before the switch, so the first step of each phase sees
        // _phaseSteps = 1.
        _phaseSteps++;
        switch (_phase)
        {
            case Phase.Seek:
                // An empty fight list ends the rush at once and hands brightness back to the
                // runtime.
                if (_fight >= fights.Count)
                {
                    _phase = Phase.Done;
                    Brightness = null;
                    return;
                }
                // Skip runs the whole approach within this single step. Its sound goes to a
                // scratch queue, so StartCue replays the boss music to the real queue, starting
                // with the next PlayCue at cue step 0.
                Skip(run, fights[_fight]);
                StartCue(fights[_fight]);
                Brightness = 0;
                _phase = Phase.FadeIn;
                _phaseSteps = 0;
                break;

            case Phase.FadeIn:
                // With 2 steps per level, _phaseSteps 1 gives 0 and _phaseSteps 30 gives 15, so the
                // fade-in takes 30 steps.
                Brightness = Math.Min(15, _phaseSteps / FadeStepsPerLevel);
                if (Brightness == 15)
                {
                    _phase = Phase.Fight;
                    _phaseSteps = 0;
                    Brightness = null;
                }
                break;

            case Phase.Fight:
                // Once the ship is leaving, every remaining fight is dropped and the rush goes
                // straight to the end delay.
                if (run.Ship.Leaving)
                {
                    _fight = fights.Count;
                    _phase = Phase.EndDelay;
                    _phaseSteps = 0;
                }
                else if (Present(run, fights[_fight].Type))
                {
                    // Any step with the boss present restarts the count. The fight ends only after
                    // GoneSteps consecutive steps without the boss.
                    _phaseSteps = 0;          // still fighting
                }
                else if (_phaseSteps >= GoneSteps)
                {
                    _fight++;
                    if (_fight >= fights.Count)
                    {
                        _phase = Phase.EndDelay;
                        _phaseSteps = 0;
                    }
                    else
                    {
                        // Only between fights does the screen fade out. After the last fight there
                        // is a plain wait with brightness left to the runtime.
                        _phase = Phase.FadeOut;
                        _phaseSteps = 0;
                    }
                }
                break;

            case Phase.FadeOut:
                // _phaseSteps 1 gives 15 and _phaseSteps 30 gives 0, so the fade-out also takes 30
                // steps.
                Brightness = Math.Max(0, 15 - _phaseSteps / FadeStepsPerLevel);
                if (Brightness == 0)
                {
                    _phase = Phase.Seek;
                    _phaseSteps = 0;
                    // The next skip runs in the same step the fade reaches 0. FadeOut is entered
                    // only while a fight remains, so Seek does not finish the rush here.
                    goto case Phase.Seek;
                }
                break;

            case Phase.EndDelay:
                if (_phaseSteps >= EndDelaySteps)
                {
                    _phase = Phase.EndFadeOut;
                    _phaseSteps = 0;
                }
                break;

            case Phase.EndFadeOut:
                Brightness = Math.Max(0, 15 - _phaseSteps / FadeStepsPerLevel);
                if (Brightness == 0)
                {
                    // Pending cues are dropped and the stage is run out with no input. Brightness
                    // is left at 0 afterwards, unlike the Done path in Seek.
                    _cue.Clear();
                    _ = RunUntil(run, r => r.Mode is not (Synolor.Core.Stage.StageMode.FlyIn
                        or Synolor.Core.Stage.StageMode.Play));
                    _phase = Phase.Done;
                }
                break;
        }
        // This also applies on the step in which Fight switches to one of these phases.
        if (_phase is Phase.FadeOut or Phase.EndDelay or Phase.EndFadeOut)
        {
            run.Ship.HoldBlink();
        }
    }

    /// <summary>A live enemy of the fight's type in either spawned pool.</summary>
    private static bool Present(Synolor.Core.Stage.StageRun run, int type) =>
        run.Enemies.PoolA.Slots.Any(r => !r.IsFree && r.Kind == type)
        || run.Enemies.PoolB.Slots.Any(r => !r.IsFree && r.Kind == type);

    /// <summary>
    /// Runs the stage until the fight's boss is present and, for a fight with a
    /// song, the song has been loaded and then its start pushed. Counts the fight
    /// as reached when the boss is there and sets the ship blinking.
    /// </summary>
    private void Skip(Synolor.Core.Stage.StageRun run, RushFight fight)
    {
        // A fight without a song waits only for its boss.
        bool loaded = !fight.Song.HasValue;
        bool started = !fight.Song.HasValue;
        LastSkip = RunUntil(run, r => Present(r, fight.Type) && started, queue =>
        {
            foreach (Synolor.Core.Sound.SoundEvent effect in queue.Events)
            {
                // Only a load of this fight's song counts. The continue keeps a load event from
                // also counting as the start push.
                if (effect.Kind is Synolor.Core.Sound.SoundEventKind.Load
                        or Synolor.Core.Sound.SoundEventKind.LoadDeferred
                    && effect.Value == fight.Song)
                {
                    loaded = true;
                    continue;
                }
                // A start push seen before the load is ignored, so the load must come first.
                if (loaded && effect.Kind == Synolor.Core.Sound.SoundEventKind.Push && effect.Value == fight.Start)
                {
                    started = true;
                }
            }
        });
        // A skip that stops at the step cap or on a mode change without the boss is not counted.
        if (Present(run, fight.Type))
        {
            FightsReached++;
        }
        run.Ship.Blink(BlinkAfterSkip);
    }

    /// <summary>
    /// Steps the stage with no input, the ship held blinking and its sound routed
    /// to a scratch queue, until <paramref name="done"/> holds, the stage leaves
    /// play or <see cref="MaxSkipSteps"/> is reached; returns the step count.
    /// </summary>
    private static int RunUntil(Synolor.Core.Stage.StageRun run, Func<Synolor.Core.Stage.StageRun, bool> done,
        Action<Synolor.Core.Sound.SoundQueue>? watch = null)
    {
        // The real queue and OwnsSoundStep are saved and restored, so nothing from the skipped
        // steps reaches the caller's sound.
        Synolor.Core.Sound.SoundQueue? keep = run.Sound;
        bool owns = run.OwnsSoundStep;
        Synolor.Core.Sound.SoundQueue scratch = new();
        run.Sound = scratch;
        run.OwnsSoundStep = true;
        int steps = 0;
        // done is checked before each step, so a condition that already holds runs 0 steps.
        while (steps < MaxSkipSteps && run.Mode is Synolor.Core.Stage.StageMode.FlyIn
               or Synolor.Core.Stage.StageMode.Play && !done(run))
        {
            run.Ship.HoldBlink();
            run.Step(Synolor.Core.Player.Pad.None);
            watch?.Invoke(scratch);
            steps++;
        }
        run.Sound = keep;
        run.OwnsSoundStep = owns;
        return steps;
    }

    /// <summary>
    /// Queues the fight's music cue: the music fade at once, the song load at
    /// <see cref="LoadAt"/> and the start push at <see cref="StartAt"/>.
    /// </summary>
    private void StartCue(RushFight fight)
    {
        _cue.Clear();
        _cueClock = 0;
        // A fight without a song queues no cue, and the current music goes on.
        if (fight.Song is not { } song)
        {
            return;
        }
        _cue.Add((FadeAt, new(Synolor.Core.Sound.SoundEventKind.Push, MusicFade)));
        _cue.Add((LoadAt, new(Synolor.Core.Sound.SoundEventKind.LoadDeferred, song)));
        _cue.Add((StartAt, new(Synolor.Core.Sound.SoundEventKind.Push, fight.Start)));
    }

    /// <summary>Plays the cues due at the current cue step and advances it.</summary>
    private void PlayCue(Synolor.Core.Sound.SoundQueue sound)
    {
        if (_cue.Count == 0)
        {
            return;
        }
        // Cues due on the same step play in the order they were added.
        foreach ((int tick, Synolor.Core.Sound.SoundEvent effect) in _cue.Where(c => c.Tick == _cueClock))
        {
            if (effect.Kind == Synolor.Core.Sound.SoundEventKind.LoadDeferred)
            {
                sound.LoadDeferred(effect.Value);
            }
            else
            {
                sound.Push(effect.Value);
            }
        }
        // Past-due cues are removed along with current ones. Once the list is empty, PlayCue
        // returns early and the clock stops.
        _cue.RemoveAll(c => c.Tick <= _cueClock);
        _cueClock++;
    }

    private readonly List<(int Tick, Synolor.Core.Sound.SoundEvent Effect)> _cue = new();

    private enum Phase
    {
        Seek,
        FadeIn,
        Fight,
        FadeOut,
        EndDelay,
        EndFadeOut,
        Done,
    }
}
