
namespace Synolor.Game;

/// <summary>
/// Display labels for <see cref="AudioFilter"/>, as the menu shows them.
/// </summary>
public static class AudioFilters
{
    /// <summary>
    /// Values outside the three named modes fall back to their enum name rather than throwing.
    /// </summary>
    public static string Label(AudioFilter f) => f switch
    {
        AudioFilter.Off => "off (original)",
        AudioFilter.Clear => "clear (treble lift)",
        AudioFilter.Wide => "wide (clear + stereo room)",
        _ => f.ToString()
    };

    /// <summary>The next mode, wrapping; Left and Right both move one step.</summary>
    public static AudioFilter Next(AudioFilter f, int step) =>
        (AudioFilter)(((int)f + step + 3) % 3);
}

/// <summary>
/// The post stage between the mixer and the device (emulation/output-filters.md):
/// a high shelf on each side lifts the treble, and Wide adds a small stereo
/// room behind the dry signal. Fixed filters and delay lines, so the cost is a
/// fixed number of multiplies per frame. Off passes the array through untouched.
/// </summary>
public sealed class OutputStage
{
    /// <summary>
    /// A change to Mode takes effect at the next Process call. The filter and room state are kept
    /// across the switch.
    /// </summary>
    public AudioFilter Mode { get; set; }

    /// <summary>
    /// The shelf corner and the room delays are computed for this rate. At another device rate both
    /// would shift in frequency and time.
    /// </summary>
    public const int SampleRate = 32000;

    /// <summary>
    /// Each side has its own shelf because the shelf keeps its sample history. A shared one would
    /// mix left and right state.
    /// </summary>
    readonly Shelf _shelfL = new(SampleRate, 3000, 4.5);
    readonly Shelf _shelfR = new(SampleRate, 3000, 4.5);
    // Reverberator delays, in samples at 32 kHz; the right side's are a little
    // longer, so the two tails differ.
    readonly Room _roomL = new([1117, 1277, 1423, 1553], [225, 556]);
    readonly Room _roomR = new([1151, 1303, 1459, 1597], [241, 579]);

    /// <summary>
    /// Filters interleaved left/right samples into a new array.
    /// Off returns the same array, so the mixer's GetSamples array reaches the
    /// device as before.
    /// </summary>
    public short[] Process(short[] input)
    {
        // This returns the caller's array itself, not a copy. While Off, the filters are not
        // stepped, so their old history is still there when the filter is turned back on.
        if (Mode == AudioFilter.Off) return input;
        var output = new short[input.Length];
        // Input is read in left/right pairs. A trailing odd sample stays zero in the output.
        for (var i = 0; i + 1 < input.Length; i += 2)
        {
            var l = _shelfL.Next(input[i]);
            var r = _shelfR.Next(input[i + 1]);
            if (Mode == AudioFilter.Wide)
            {
                // Mid/side: the side part is widened, then a room fed from the
                // mid signal is mixed in behind the slightly lowered dry signal.
                double mid = (l + r) * 0.5, side = (l - r) * 0.5 * 1.35;
                l = mid + side;
                r = mid - side;
                var room = (l + r) * 0.5;
                var wetL = _roomL.Next(room);
                var wetR = _roomR.Next(room);
                // The dry signal keeps 0.88 of its level and each room adds 0.24 (0.12 × 2).
                l = l * 0.88 + wetL * 0.12 * 2;
                r = r * 0.88 + wetR * 0.12 * 2;
            }
            output[i] = Limit(l);
            output[i + 1] = Limit(r);
        }
        return output;
    }

    // Quiet signals pass through unchanged; only peaks above three quarters of
    // full scale bend toward the limit, and nothing can leave short range.
    static short Limit(double x)
    {
        var a = Math.Abs(x);
        // Above 24000 the excess is soft-clipped. Because tanh stays below 1, the result stays
        // below 24000 + 8767 = 32767. Example: a = 32000 gives 24000 + 8767 × tanh(0.9125) ≈
        // 30332.
        if (a > 24000) a = 24000 + 8767 * Math.Tanh((a - 24000) / 8767);
        return (short)Math.Round(Math.CopySign(a, x));
    }

    /// <summary>A high shelf as a biquad (RBJ cookbook, slope 1).</summary>
    sealed class Shelf
    {
        readonly double _b0, _b1, _b2, _a1, _a2;
        double _x1, _x2, _y1, _y2;

        public Shelf(double rate, double freq, double gainDb)
        {
            // For a 4.5 dB lift, A = 10^(4.5 / 40) ≈ 1.296. The full treble lift is A² in
            // amplitude.
            var a = Math.Pow(10, gainDb / 40);
            var w = 2 * Math.PI * freq / rate;
            var cos = Math.Cos(w);
            var al = Math.Sin(w) / 2 * Math.Sqrt(2);
            var sq = 2 * Math.Sqrt(a) * al;
            // This is the cookbook a0. Every coefficient is divided by it, so the recursion below
            // runs with a0 = 1.
            var n = a + 1 - (a - 1) * cos + sq;
            _b0 = a * (a + 1 + (a - 1) * cos + sq) / n;
            _b1 = -2 * a * (a - 1 + (a + 1) * cos) / n;
            _b2 = a * (a + 1 + (a - 1) * cos - sq) / n;
            _a1 = 2 * (a - 1 - (a + 1) * cos) / n;
            _a2 = (a + 1 - (a - 1) * cos - sq) / n;
        }

        public double Next(double x)
        {
            var y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            (_x2, _x1) = (_x1, x);
            (_y2, _y1) = (_y1, y);
            return y;
        }
    }

    /// <summary>
    /// A small Schroeder reverberator: damped feedback comb filters in parallel,
    /// a short allpass stack in series, so it reads as width rather than as an echo.
    /// </summary>
    sealed class Room
    {
        readonly double[][] _comb;
        readonly double[] _damp;
        readonly int[] _pos;
        readonly double[][] _all;
        readonly int[] _allPos;

        public Room(int[] combs, int[] allpass)
        {
            _comb = combs.Select(n => new double[n]).ToArray();
            _damp = new double[combs.Length];
            _pos = new int[combs.Length];
            _all = allpass.Select(n => new double[n]).ToArray();
            _allPos = new int[allpass.Length];
        }

        public double Next(double x)
        {
            double sum = 0;
            // Each comb: one delay step, damped feedback, store input plus damped
            // feedback. The damping is what keeps the tail short and distant.
            for (var i = 0; i < _comb.Length; i++)
            {
                var c = _comb[i];
                var delayed = c[_pos[i]];
                // The feedback goes through a one-pole low-pass whose weights sum to 1. Multiplied
                // by 0.72, the loop gain stays below 1, which keeps each comb stable.
                _damp[i] = delayed * 0.7 + _damp[i] * 0.3;
                c[_pos[i]] = x + _damp[i] * 0.72;
                if (++_pos[i] == c.Length) _pos[i] = 0;
                sum += delayed;
            }
            // Averages the combs, so 0.25 assumes exactly four of them.
            sum *= 0.25;
            for (var i = 0; i < _all.Length; i++)
            {
                // Allpass stage, feedback 0.5: smears the tail in time, so the
                // stack thickens it.
                var b = _all[i];
                var delayed = b[_allPos[i]];
                var output = delayed - sum * 0.5;
                b[_allPos[i]] = sum + delayed * 0.5;
                if (++_allPos[i] == b.Length) _allPos[i] = 0;
                sum = output;
            }
            return sum;
        }
    }
}
