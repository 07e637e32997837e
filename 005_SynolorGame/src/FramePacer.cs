namespace Synolor.Game;

/// <summary>
/// Decides how many 60.0988 Hz steps to take for a frame that arrived dt seconds after the
/// last. Without vsync a frame is dt long, so over a second 60.0988 steps accumulate.
/// With vsync on a 60 Hz or 120 Hz display the refresh time is measured and the game locked
/// to it: one step per refresh at 60 Hz, one step per two refreshes at 120 Hz.
/// </summary>
public sealed class FramePacer
{
    public const double SnesRate = 60.0988;

    /// <summary>A pause or a slow frame, capped rather than stepped through.</summary>
    public const double MaxGap = 0.25;

    /// <summary>How close a measured refresh time must be to 1/60 s or 1/120 s to lock.</summary>
    private const double Tolerance = 0.005;
    private const int Samples = 120;
    private const int MinSamples = 60;

    private readonly double[] _gaps = new double[Samples];
    private readonly double[] _sorted = new double[Samples];
    private int _gapCount, _gapNext, _sinceMedian;

    private double _last = double.NaN;
    private double _free;
    private int _halfSteps;
    private bool _settled = true;

    /// <summary>
    /// How far the current step has progressed, as a fraction. Free-running this is the
    /// partial step left over; locked at 60 Hz it is 1; locked at 120 Hz it is 0.5 on the
    /// refresh halfway through a step and 1 otherwise. After a Reset it stays 1 until the
    /// next step is taken.
    /// </summary>
    public double TickFraction { get; private set; } = 1.0;

    /// <summary>Whether the monitor is measured and the game locked to it.</summary>
    public bool Locked => RefreshesPerStep > 0;

    public double RefreshSeconds { get; private set; }

    /// <summary>Refreshes per game step while locked: 1 at 60 Hz, 2 at 120 Hz, 0 free-running.</summary>
    public int RefreshesPerStep { get; private set; }

    /// <summary>The rate the game is being stepped at right now, for showing on the title bar.</summary>
    public double StepRate => Locked ? 1 / (RefreshSeconds * RefreshesPerStep) : SnesRate;

    /// <summary>Whether locking to the display is allowed; when off the game free-runs at SnesRate.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The number of steps to run for a frame arriving at the given time in seconds.
    /// </summary>
    public int Advance(double now, bool vsync)
    {
        // The first frame after construction or a Reset has gap 0 and takes no steps. A clock
        // going backwards counts as 0. A 2 s stall counts as 0.25 s, which is 15 steps
        // free-running.
        double gap = double.IsNaN(_last) ? 0 : Math.Clamp(now - _last, 0, MaxGap);
        _last = now;

        Measure(gap);

        // A change of mode clears both accumulators, so time left over from one mode makes no
        // steps in the other.
        int refreshesWanted = Enabled & vsync ? LockFor(RefreshSeconds) : 0;
        if (refreshesWanted != RefreshesPerStep)
        {
            RefreshesPerStep = refreshesWanted;
            _free = 0;
            _halfSteps = 0;
        }

        int steps;
        if (!Locked)
        {
            _free += gap;
            // At a steady 60 Hz without a lock each frame adds 1.0016 steps, so about one frame in
            // 607 runs two steps.
            steps = (int)(_free * SnesRate);
            _free -= steps / SnesRate;
            TickFraction = Math.Clamp(_free * SnesRate, 0, 1);
        }
        else
        {
            // The gap rounded to whole refreshes.
            int refreshes = (int)Math.Floor(gap / RefreshSeconds + 0.5);
            // This is one step per refresh, so the game runs at the display's measured rate rather
            // than SnesRate. A gap of 1.6 refreshes rounds to 2 steps.
            if (RefreshesPerStep == 1)
            {
                steps = refreshes;
                TickFraction = 1;
            }
            else
            {
                // Refreshes count as half steps. With one refresh per frame, frames alternate
                // between 0 steps with TickFraction 1 and 1 step with TickFraction 0.5.
                _halfSteps += refreshes;
                steps = _halfSteps / 2;
                _halfSteps -= steps * 2;
                TickFraction = _halfSteps == 0 ? 0.5 : 1;
            }
        }
        // A step ends the settled state a Reset leaves.
        if (steps > 0) _settled = false;

        // Settled: TickFraction stays 1 and draws what the last step made.
        if (_settled) TickFraction = 1;
        return steps;
    }

    /// <summary>
    /// The fraction of a step to draw a world at that only steps once every stepFrames ticks,
    /// ticksSinceStep ticks after its last step.
    /// </summary>
    public static double Spread(double tickFraction, int ticksSinceStep, int stepFrames)
        => stepFrames > 1 ? Math.Clamp((ticksSinceStep + tickFraction) / stepFrames, 0, 1) : tickFraction;

    /// <summary>For a save state load or a scene change: don't take the time since the last frame as a gap.</summary>
    public void Reset()
    {
        // The measured refresh time and gap samples are kept, so a lock survives a Reset.
        _last = double.NaN;
        _free = 0;
        _halfSteps = 0;
        _settled = true;
        TickFraction = 1;
    }

    /// <summary>How many refreshes a step takes to match this refresh time, 0 if none.</summary>
    public static int LockFor(double refreshSeconds)
    {
        // This is 0 before any measurement. The 0.5% tolerance locks from about 59.7 to 60.3 Hz
        // and from 119.4 to 120.6 Hz; a 144 Hz display free-runs.
        if (refreshSeconds <= 0) return 0;
        if (Math.Abs(refreshSeconds * 60 - 1) < Tolerance) return 1;
        if (Math.Abs(refreshSeconds * 120 - 1) < Tolerance) return 2;
        return 0;
    }

    /// <summary>
    /// Collects plausible frame gaps and takes their median as the refresh time, once enough
    /// samples are in.
    /// </summary>
    private void Measure(double gap)
    {
        // A gap under 2 ms or over 100 ms can't be a 60 or 120 Hz refresh and is skipped. Gaps are
        // measured even with vsync off or locking disabled.
        if (gap < 0.002 || gap > 0.1) return;
        _gaps[_gapNext] = gap;
        _gapNext = (_gapNext + 1) % Samples;
        if (_gapCount < Samples) _gapCount++;

        // Once a refresh time is known, the median is only taken again every 15 samples.
        if (_gapCount < MinSamples || ++_sinceMedian < 15 && RefreshSeconds > 0) return;
        _sinceMedian = 0;

        // Sorting a copy keeps the ring's order. The ring fills from slot 0, so the first
        // _gapCount slots are the filled ones.
        Array.Copy(_gaps, _sorted, _gapCount);
        Array.Sort(_sorted, 0, _gapCount);
        // For an even count this is the upper middle, index 60 of 120. Once set, RefreshSeconds
        // never returns to 0.
        RefreshSeconds = _sorted[_gapCount / 2];
    }
}
