namespace Synolor.Core.Stage;

/// <summary>
/// The screen's own scrolling: the flying in and the stop, which are the only
/// scrolling few stages have. The boss fight's is the swap array on top of this.
/// </summary>
/// <remarks>
/// Read from the arbiter's scroller, $FDB0 and $FDE8. Reads $43AE, $0FD6 and
/// $0FF6 on the fly-in stage, $0B0D to $0B4A on the first, and $0E84 to $0EE3
/// on the side view that follows the turn.
/// </remarks>
public sealed class StageScroll
{
    private readonly ScrollSetup _setup;
    /// <summary>
    /// Climbs one per play step up to Brightness times FadeStepsPerLevel, and never goes back down.
    /// </summary>
    private int _fadeCounter;
    /// <summary>
    /// Null until FadeOut takes a level. Nothing in this class clears it, so once set it decides
    /// Brightness from then on.
    /// </summary>
    private int? _fadeOut;
    /// <summary>
    /// The creep's 16.16 position: the whole step here, the fraction in the low 16 bits below.
    /// </summary>
    private int _creepWhole;
    private int _creepFraction;

    public ScrollLayer Bg1 { get; }
    public ScrollLayer Bg2 { get; }
    public bool SideView => _setup.SideView;
    public bool Bg2Reached { get; private set; }

    /// <summary>
    /// Set by the trigger. Only the base's turn clears it, which lets the base trigger fire again.
    /// </summary>
    public bool Triggered { get; private set; }
    public bool TablesBuilt { get; private set; }

    /// <summary>The offset to write this step: a level once a fade has begun,
    /// otherwise how far the stage's own fade counter has come.</summary>
    public int Brightness => _fadeOut ?? _fadeCounter / _setup.FadeStepsPerLevel;

    /// <summary>
    /// Begin the way down at a level. Only a level below the stage's own
    /// brightness is taken.
    /// </summary>
    public void FadeOut(int level)
    {
        // A later call below the stage's level replaces the earlier one, even one that was lower.
        if (level < _setup.Brightness)
            _fadeOut = level;
    }

    /// <summary>
    /// True once the counter has taken the full step, so the usual fade has
    /// written its last level.
    /// </summary>
    public bool FadeComplete => _fadeCounter >= _setup.Brightness * _setup.FadeStepsPerLevel;

    /// <summary>
    /// How far the flight had travelled when it stopped, the step $0B9E built the
    /// overworld's tables from.
    /// </summary>
    public int Bg1FetchedAtBase { get; private set; } = -1;

    public StageScroll(ScrollSetup setup)
    {
        _setup = setup;
        Bg1 = new ScrollLayer { SideView = setup.SideView };
        Bg2 = new ScrollLayer { SideView = setup.SideView };
        // Setup speeds are cut to 16 bits here.
        Bg1.Speed = (ushort)setup.StartSpeed;
        // Bg2 starts at the shared speed unless the setup gives it its own.
        Bg2.Speed = (ushort)(setup.Bg2StartSpeed ?? setup.StartSpeed);
    }

    /// <summary>
    /// Flying in, presentation, play. The flight is two of the usual passes a
    /// frame, so every speed reads twice as fast; the trigger can land between
    /// the two, with the second folding at the speed the first just replaced.
    /// </summary>
    public ScrollPhase Phase { get; private set; }
    public bool LastStepWasPlay { get; private set; }

    /// <summary>Advance one frame. The buffer positions move only here.</summary>
    public void Step()
    {
        // Read before the step can end the presentation, since the step that ends
        // it still draws the stopped frame.
        LastStepWasPlay = Phase == ScrollPhase.Play;

        switch (Phase)
        {
            case ScrollPhase.FlyIn:
                {
                    // Two advances a frame over the same split table, the second
                    // at the speeds the first may have just replaced.
                    ScrollPass();
                    ScrollPass();
                    // AfterTrigger lasts one Step with no scrolling, and then Play begins.
                    if (Triggered || Bg2Reached)
                        Phase = ScrollPhase.AfterTrigger;
                    break;
                }

            case ScrollPhase.AfterTrigger:
                Phase = ScrollPhase.Play;
                break;

            default:
                // The sweep keeps only the layers that are still moving.
                if (Bg1.Speed != 0)
                    Bg1.TablePosition = Bg1.Position;
                if (Bg2.Speed != 0)
                    Bg2.TablePosition = Bg2.Position;
                // Set on the first play step and never cleared.
                TablesBuilt = true;

                if (_setup.Stage6 is not null)
                    Stage6Pass();
                else
                    ScrollPass();

                Bg1.StepRamp();
                Bg2.StepRamp();

                // The counter only climbs in play. With Brightness 15 and 2 steps per level it
                // stops at 30, where Brightness reads 30 / 2 = 15.
                int fadeLimit = _setup.Brightness * _setup.FadeStepsPerLevel;
                if (_fadeCounter < fadeLimit)
                    _fadeCounter++;
                break;
        }
    }

    private void ScrollPass()
    {
        // CheckStop runs on every pass until the trigger fires, ahead of the distance test, so Bg2
        // can be marked reached before the trigger distance is.
        ScrollLayer trigger = _setup.TriggerOnBg1 ? Bg1 : Bg2;

        // 4971 compares the bytes: the pass to add is placed once the scroll has
        // moved the distance past it, so the advance that crosses the mark takes
        // the second speed itself. Signed, because the scroll may already be
        // past the distance by the time the word is read.
        if (!Triggered && CheckStop() &&
            (short)(trigger.Travelled - _setup.TriggerDistance) >= 0)
        {
            Triggered = true;

            // One write, both directions.
            Bg1.Speed = (ushort)_setup.Bg1SpeedAfterTrigger;
            Bg2.Speed = (ushort)_setup.Bg2SpeedAfterTrigger;
        }

        // Rows are fetched from the position before this pass's advance.
        FetchBg1Rows();
        FetchBg2Rows();
        Bg1.Advance();
        Bg2.Advance();
    }

    /// <summary>
    /// How far the base has ridden, once the sweep has opened $FDD8 for
    /// vertical movement. Plain $4BAE keeps it shut, and what was left from the
    /// last time it was open stays.
    /// </summary>
    public int BasePhase { get; private set; }

    /// <summary>Main's own speed, which the base's fold writes too.</summary>
    public void AdoptBg1(ushort speed, ushort stagePosition, ushort position)
    {
        Bg1.Speed = speed;
        // Only the accumulator's low byte survives. Position 0x0040 over 0x12AB gives 0x40AB.
        Bg1.Accumulator = ((uint)stagePosition << 8) | (Bg1.Accumulator & 0xFF);
        Bg1.SetPosition(position);
    }

    /// <summary>The gate's first step, when the gun chain is on its first round.</summary>
    /// <remarks>$FC2F writes $FEA7, which every fold reads.</remarks>
    public void StartBasePrelude() => BasePhase = 1;

    public void SetBaseMainSpeed(bool off)
    {
        // Valid only on a setup with Stage6 phases; any other setup throws on the null.
        Bg1.Speed = (ushort)(off ? _setup.Stage6!.MainOffSpeed : _setup.Stage6!.MainOnSpeed);
    }

    private void Stage6Pass()
    {
        // Nothing reaches the swap or the fetch until the first step of the gate
        // loads both speeds and sets $FEA1, and only the first run takes that
        // step. 4E7F reads $FEA1 under $FF25 and stops the main's rows there.
        Stage6Phases s = _setup.Stage6!;

        if (BasePhase == 2)
        {
            // 4EB8, against the position 4E7F keeps.
            if (!Triggered && (short)(Bg1.StagePosition - s.BaseTrigger) >= 0)
            {
                Triggered = true;
                Bg2.Speed = (ushort)s.BaseBg2SpeedAfter;
            }

            // In this phase a stopped main layer also halts Bg2's fetch and advance.
            if (Bg1.Speed == 0)
                return;

            FetchBg1Rows();
            FetchBg2Rows();
            Bg1.Advance();
            Bg2.Advance();
            return;
        }

        // The turn, against the position the fetch just reached and the
        // accumulator the advance has just wrapped. The prelude and the turn are
        // four frames apart and separated by a dissolve, so the split of the
        // frame they land in never shows both.
        bool turned = BasePhase == 1 && (short)(Bg1.StagePosition - s.BaseStart) >= 0;
        if (turned)
            BasePhase = 2;

        FetchBg1Rows();
        FetchBg2Rows();
        Bg1.Advance();
        Bg2.Advance();

        if (!turned)
            return;

        // The switch routine's 4E9A, $FEA3 and $FEA7 the tables its own
        // boundary produced.
        Bg1FetchedAtBase = Bg1Fetched;
        // The fetch position at the turn is kept before both pointers restart at 960.
        Bg1Fetched = Bg2Fetched = 960;
        // Bg2 takes main's accumulator, so both layers leave the turn level.
        Bg2.Accumulator = Bg1.Accumulator;
        Bg2.Speed = (ushort)s.BaseBg2Speed;
        Bg1.Speed = (ushort)s.BaseBg1Speed;

        // Cleared so the BaseTrigger test in phase 2 can fire.
        Triggered = false;
    }

    /// <summary>4FCC, which the fold calls when $FEA1 has gone negative. Not once
    /// a pass: the count decrements inside 5010's double refetch, so the pair
    /// settles out and they creep one fetch apart.</summary>
    public void Stage6Routine(int gate)
    {
        // Gates below 2, and setups without Stage6 phases, leave the layer alone.
        if (_setup.Stage6 is null || gate < 2)
            return;

        Stage6Phases s = _setup.Stage6;
        int position = Bg2.StagePosition;
        if (position < s.Bg2StopPosition)
            return;

        if (position == s.Bg2StopPosition)
        {
            // This is one whole step, since AdoptBg1 packs the position above the low byte. The
            // reread then meets the StopPosition + 1 test on this same call.
            Bg2.Accumulator += 0x100;
            Bg2.Speed = 0;

            // The shadow the fetch reads. 5010's near branch reads the one the
            // table sweep keeps; on this machine the two move apart from here.
            position = Bg2.StagePosition;
            _creepWhole = position;
            _creepFraction = 0;
        }

        // The creep runs only at exactly one past the stop position.
        if (position != s.Bg2StopPosition + 1)
            return;

        // Carry out of the 16-bit fraction moves the whole step. A creep of 0x4000 advances one
        // step every fourth call.
        int creep = _creepFraction + s.Bg2Creep;
        _creepFraction = creep & 0xFFFF;
        _creepWhole = (_creepWhole + (creep >> 16)) & 0xFFFF;
        Bg2.SetPosition((ushort)_creepWhole);
    }

    private bool CheckStop()
    {
        // A zero stop distance means no stop. The trigger then waits on distance alone, and
        // Bg2Reached stays false.
        if (_setup.Bg2StopDistance == 0)
            return true;
        if ((short)(Bg2.Travelled - _setup.Bg2StopDistance) < 0)
            return false;

        Bg2Reached = true;
        // Once reached, Bg2's side-view fetch stops. This class never clears the flag, but its
        // setter is public.
        Bg2FetchStopped = true;
        return true;
    }

    // Fetch pointers, not scroll values, so they wrap the same way the word
    // compares do.
    public int Bg1Fetched { get; private set; }
    public int Bg1FetchPosition { get; private set; }
    public int Bg2Fetched { get; private set; }
    public bool Bg2FetchStopped { get; set; }

    private int FetchSideView(ScrollLayer layer, int fetched)
    {
        // Main's fetch reads under the creep's own shift, by $FF25; the sweep
        // below keeps the shift with the phase.
        int shift = _setup.Stage6 is null
            ? _setup.FetchShift
            : BasePhase == 2 ? 2 : 1;

        int shifted = layer.StagePosition >> shift;
        // The gap is 14 bits under the single shift and 16 bits otherwise.
        int distance = (shifted - fetched) & (shift == 1 ? 0x3FFF : 0xFFFF);
        // Each pass adds only the gap's low four bits, wrapping at 0x4000. Fetched 100 against 120
        // becomes 104.
        return distance == 0 ? fetched : (fetched + (distance & 0xF)) & 0x3FFF;
    }

    private void FetchBg2Rows()
    {
        if (SideView)
        {
            if (!Bg2FetchStopped)
                Bg2Fetched = FetchSideView(Bg2, Bg2Fetched);
            return;
        }

        // Downward, at half the columns of the first layer.
        int whole = (ushort)-Bg2.StagePosition >> 2;
        int distance = (whole - Bg2Fetched) & 0xFFFF;
        if (distance == 0)
            return;

        Bg2Fetched = (Bg2Fetched + (distance & 0xF)) & 0x3FFF;
    }

    private void FetchBg1Rows()
    {
        if (SideView)
        {
            Bg1Fetched = FetchSideView(Bg1, Bg1Fetched);
            // Only the side view records the fetch position.
            Bg1FetchPosition = Bg1.StagePosition;
            return;
        }
        int whole = (ushort)-Bg1.StagePosition >> 1;
        int distance = (whole - Bg1Fetched) & 0xFFFF;
        if (distance == 0)
            return;

        Bg1Fetched = (Bg1Fetched + (distance & 0xF)) & 0x3FFF;
    }

    /// <summary>
    /// Speeds by number rather than by value: the low nibble is the first
    /// layer's speed and the high nibble the second's, each in whole steps.
    /// </summary>
    public void SetSpeeds(int argument)
    {
        // An argument of 0x31 gives the first layer 0x100 and the second 0x300.
        Bg1.Speed = (ushort)((argument & 0x0F) << 8);
        Bg2.Speed = (ushort)(((argument >> 4) & 0x0F) << 8);
    }

    /// <summary>
    /// Start a layer on one of the setup's speed ramps: a target and a step.
    /// Which layer runs which is the cue's.
    /// </summary>
    public void StartRamp(ScrollLayer layer, int entry)
    {
        // The entry must lie inside the setup's ramps.
        SpeedRamp ramp = _setup.Ramps[entry];
        layer.RampTarget = (ushort)ramp.Target;
        layer.RampStep = (ushort)ramp.Step;
    }

    /// <summary>
    /// The vertical split: the sky lines keep their own scroll, and only the
    /// lines below them read the curve shifted by the table position.
    /// </summary>
    public static int VerticalScroll(IReadOnlyList<int> curve, int skyLines, int skyScroll, ushort tablePosition, int line) =>
        line >= skyLines ? curve[line] + (tablePosition & 0x1FF) & 0xFFFF : skyScroll;
}
