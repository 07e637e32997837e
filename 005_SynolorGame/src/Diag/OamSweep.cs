/*
 * Compares, frame by frame, the sprites a reference capture lists with the sprites the port draws,
 * keyed by each sprite's 16-bit word. Capture and Port turn both sources into the same (X, Y,
 * Word) tuples and drop off-screen entries. Compare adds each frame to running totals kept in
 * word-keyed dictionaries: counts on each side, missing and extra surpluses, exact and near
 * placement, and which kinds were present when a word fell short. Report reads only those totals,
 * so it reflects every Compare call made before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Synolor.Core.Objects;

namespace Synolor.Game.Diag;

/// <summary>Compares the sprites a reference capture shows each frame with the
/// sprites the port draws, word by word: how many the port leaves out, how many
/// it adds, and of the words both show, how many sit at the same place or within
/// a few pixels of it.
///
/// Switches: `SYNOLOR_OAM_SWEEP=1` turns the sweep on. `SYNOLOR_OAM_SWEEP_PAIR=1`
/// compares this frame and the last together. `SYNOLOR_OAM_SWEEP_NEAR` sets the
/// distance in pixels that still counts as near. `SYNOLOR_OAM_SWEEP_WORD` and
/// `SYNOLOR_OAM_SWEEP_PLACE` (hex) watch one word's count and place.
/// `SYNOLOR_OAM_SWEEP_DUMP=N` prints both lists at frame N.
/// `SYNOLOR_OAM_SWEEP_FROM=N` reports the watched word from frame N on.
/// `SYNOLOR_OAM_SWEEP_SHIFT` overrides the shift.</summary>
internal sealed class OamSweep
{
    /// <summary>
    /// Used as the near distance when SYNOLOR_OAM_SWEEP_NEAR is unset or does not parse as an
    /// integer.
    /// </summary>
    public const int Near = 2;
    private readonly bool pair;
    private readonly int near;
    private readonly int? watched;
    private readonly int? placeWatched;
    private readonly int? dumpAt;
    private readonly int listFrom;
    /// <summary>
    /// watchedShown and placeShown each cap their console lines at 40; steps counts Compare calls.
    /// </summary>
    private int watchedShown, placeShown, steps;
    /// <summary>
    /// Previous frame's own lists, read and replaced only when pairing is on.
    /// </summary>
    private List<(int X, int Y, int Word)> lastTheirs = new(), lastMine = new();
    private readonly Dictionary<int, int> theirsTotal = new(), mineTotal = new();
    private readonly Dictionary<int, int> matchedTotal = new(), exactTotal = new(), nearTotal = new();
    /// <summary>
    /// Count sums the surplus sprites, Frames counts the frames that had a surplus, and First and
    /// Last are the first and latest such frame numbers.
    /// </summary>
    private readonly Dictionary<int, (int Count, int Frames, int First, int Last)> missing = new();
    private readonly Dictionary<int, (int Count, int Frames, int First, int Last)> extra = new();
    private readonly Dictionary<int, (int Count, int Frames, int First, int Last)> misplaced = new();
    /// <summary>
    /// alive counts, per kind, the Compare calls it appeared in; with maps word to kind to the
    /// number of frames where the capture showed more of that word while the kind was present.
    /// </summary>
    private readonly Dictionary<int, int> alive = new();
    private readonly Dictionary<int, Dictionary<int, int>> with = new();
    /// <summary>
    /// Latches once mode 11 is seen and is never cleared.
    /// </summary>
    private bool ended;

    public int Shift { get; }

    /// <summary>The default shift for a stage.</summary>
    public static int DefaultShift(string stage) => stage switch
    {
        "stage2" or "stage6" => 3,
        "stage4" => 4,
        _ => 1,
    };

    public OamSweep(int shift = 1)
    {
        pair = Environment.GetEnvironmentVariable("SYNOLOR_OAM_SWEEP_PAIR") == "1";
        near = int.TryParse(Environment.GetEnvironmentVariable("SYNOLOR_OAM_SWEEP_NEAR"), out var n) ? n : Near;
        // An unset or empty variable leaves the word unwatched; otherwise the text is read as hex.
        watched = Environment.GetEnvironmentVariable("SYNOLOR_OAM_SWEEP_WORD") is { Length: > 0 } w
            ? System.Convert.ToInt32(w, 16) : null;
        placeWatched = Environment.GetEnvironmentVariable("SYNOLOR_OAM_SWEEP_PLACE") is { Length: > 0 } wp
            ? System.Convert.ToInt32(wp, 16) : null;
        dumpAt = int.TryParse(Environment.GetEnvironmentVariable("SYNOLOR_OAM_SWEEP_DUMP"), out var d) ? d : null;
        listFrom = int.TryParse(Environment.GetEnvironmentVariable("SYNOLOR_OAM_SWEEP_FROM"), out var f) ? f : 0;
        // An explicit SYNOLOR_OAM_SWEEP_SHIFT takes precedence over the constructor argument.
        Shift = int.TryParse(Environment.GetEnvironmentVariable("SYNOLOR_OAM_SWEEP_SHIFT"), out var s) ? s : shift;
    }

    /// <summary>Whether a frame in this game mode counts: only mode 6 does,
    /// and mode 11 ends the sweep for good.</summary>
    public bool Counts(int mode)
    {
        // Set before the check, so the mode 11 frame itself and every later mode 6 frame return
        // false.
        if (mode == 11) ended = true;
        return !ended && mode == 6;
    }

    /// <summary>A sweep when <c>SYNOLOR_OAM_SWEEP=1</c>, otherwise null.</summary>
    public static OamSweep? FromEnvironment()
        => Environment.GetEnvironmentVariable("SYNOLOR_OAM_SWEEP") == "1" ? new OamSweep() : null;

    /// <summary>A capture row's two hex columns joined: 128 sprites when the
    /// buffer holds 544 bytes, 16 otherwise, four bytes each, with the X high
    /// bits packed after them. Off-screen entries are out of the sweep.</summary>
    public static List<(int X, int Y, int Word)> Capture(string[] row)
    {
        // Columns 2 and 3 are joined before decoding, so the buffer is their bytes back to back.
        var buffer = System.Convert.FromHexString(row[2] + row[3]);
        // 544 bytes is 128 four-byte entries plus 32 bytes of high bits; the high-bit table starts
        // right after the entries, at count * 4.
        int count = buffer.Length >= 544 ? 128 : 16;
        var list = new List<(int X, int Y, int Word)>();
        for (int i = 0; i < count; i++)
        {
            // Each entry is X low byte, Y, then the word in little-endian order.
            int y = buffer[i * 4 + 1];
            if (y is >= 224 and <= 240) continue;
            // One high-bit byte serves four sprites, two bits each; for i = 5 it reads byte count
            // * 4 + 1 shifted right by 2, and only the low bit, X bit 8, is used.
            int extension = buffer[count * 4 + i / 4] >> (2 * (i % 4));
            int x = buffer[i * 4] | ((extension & 1) << 8);
            // X from 497 to 511 is kept, and WrapDistance counts it as close to X 0.
            if (x is >= 256 and <= 496) continue;
            list.Add((x, y, buffer[i * 4 + 2] | (buffer[i * 4 + 3] << 8)));
        }
        return list;
    }

    /// <summary>The port's sprites in the same shape, off-screen entries cut as
    /// <see cref="Capture"/> cuts them.</summary>
    public static List<(int X, int Y, int Word)> Port(IEnumerable<OamEntry>? sprites)
        => (sprites ?? Array.Empty<OamEntry>())
            .Where(s => { int y = s.Y & 255; if (y is >= 224 and <= 240) return false; int x = s.X & 511; return !(x is >= 256 and <= 496); })
            .Select(s => (X: s.X & 511, Y: s.Y & 255, Word: (int)s.Word))
            .ToList();

    /// <summary>Compares one frame's capture list with the port's. With pairing
    /// on, each side also holds the previous frame's list.</summary>
    public void Compare(int frame, List<(int X, int Y, int Word)> theirsList,
                        List<(int X, int Y, int Word)> mineList,
                        IReadOnlyList<int> kinds, Func<string> note)
    {
        steps++;
        if (pair)
        {
            // The stored lists are this frame's alone, taken before the merge, so pairs never grow
            // beyond two frames; on the first call the previous lists are empty.
            var (prev, prevMine) = (lastTheirs, lastMine);
            (lastTheirs, lastMine) = (theirsList, mineList);
            theirsList = theirsList.Concat(prev).ToList();
            mineList = mineList.Concat(prevMine).ToList();
        }
        // The dump reads watchedShown but does not raise it; the increment happens in the word
        // check below.
        if (dumpAt == frame || (watched is int wd && frame >= listFrom && watchedShown < 40 &&
            theirsList.Count(q => q.Word == wd) != mineList.Count(q => q.Word == wd)))
        {
            var onlyCapture = theirsList.ToList();
            var onlyPort = mineList.ToList();
            // A multiset difference: each capture sprite removes one equal tuple from the port
            // copy, and only if one was found is it dropped from the capture copy; two capture
            // (10,20,W) against one port (10,20,W) leaves one in onlyCapture.
            foreach (var s in theirsList) if (onlyPort.Remove(s)) onlyCapture.Remove(s);
            Console.WriteLine($"dump {frame}: capture {theirsList.Count}, port {mineList.Count}; " +
                $"only the capture: {string.Join(" ", onlyCapture.Select(q => $"{q.X},{q.Y},{q.Word:X4}"))}; " +
                $"only the port: {string.Join(" ", onlyPort.Select(q => $"{q.X},{q.Y},{q.Word:X4}"))}; {note()}");
        }
        var tCounts = theirsList.GroupBy(s => s.Word).ToDictionary(g => g.Key, g => g.Count());
        var mCounts = mineList.GroupBy(s => s.Word).ToDictionary(g => g.Key, g => g.Count());
        // Short-circuiting raises watchedShown only when the counts differ, and the post-increment
        // allows exactly 40 lines.
        if (watched is int wd0 && frame >= listFrom &&
            tCounts.GetValueOrDefault(wd0) != mCounts.GetValueOrDefault(wd0) && watchedShown++ < 40)
            Console.WriteLine($"word {wd0:X4} at {frame}: capture {tCounts.GetValueOrDefault(wd0)} port {mCounts.GetValueOrDefault(wd0)}; {note()}");
        foreach (var (word, c) in tCounts)
            theirsTotal[word] = theirsTotal.GetValueOrDefault(word) + c;
        foreach (var (word, c) in mCounts)
            mineTotal[word] = mineTotal.GetValueOrDefault(word) + c;
        // A kind listed twice in kinds is counted twice.
        foreach (int kind in kinds)
            alive[kind] = alive.GetValueOrDefault(kind) + 1;
        // Only words the port shows fewer of record companion kinds.
        foreach (var (word, count) in tCounts)
        {
            int shortfall = count - mCounts.GetValueOrDefault(word);
            if (shortfall <= 0) continue;
            if (!with.TryGetValue(word, out var map)) with[word] = map = new();
            foreach (int kind in kinds) map[kind] = map.GetValueOrDefault(kind) + 1;
        }
        foreach (var (word, count) in tCounts)
        {
            int me = mCounts.GetValueOrDefault(word);
            if (count > me) Tally(missing, word, count - me, frame);
        }
        foreach (var (word, count) in mCounts)
        {
            if (count > tCounts.GetValueOrDefault(word)) Tally(extra, word, count - tCounts.GetValueOrDefault(word), frame);
        }
        foreach (var (word, count) in tCounts)
        {
            // m is how many sprites of this word both sides show, the most that can be placed.
            int m = Math.Min(count, mCounts.GetValueOrDefault(word));
            if (m == 0) continue;
            var t = theirsList.Where(s => s.Word == word).ToList();
            var my = mineList.Where(s => s.Word == word).ToList();
            int exactCount = 0;
            // The exact pass runs first so a sprite sitting exactly in place is not taken by
            // another sprite's near match; walking backward keeps RemoveAt(a) from shifting
            // entries not yet visited, and FindIndex takes the first port sprite that fits.
            for (int a = t.Count - 1; a >= 0; a--)
            {
                int at = my.FindIndex(q => q.X == t[a].X && q.Y == t[a].Y);
                if (at < 0) continue;
                exactCount++;
                my.RemoveAt(at);
                t.RemoveAt(a);
            }
            // Starting from exactCount makes near totals include exact matches.
            int nearCount = exactCount;
            for (int a = t.Count - 1; a >= 0; a--)
            {
                // Each axis wraps on its own: capture X 510 against port X 1 gives |−509| % 512 =
                // 509, min(509, 3) = 3.
                int at = my.FindIndex(q => WrapDistance(q.X - t[a].X, 512) <= near && WrapDistance(q.Y - t[a].Y, 256) <= near);
                if (at < 0) continue;
                nearCount++;
                my.RemoveAt(at);
                t.RemoveAt(a);
            }
            matchedTotal[word] = matchedTotal.GetValueOrDefault(word) + m;
            exactTotal[word] = exactTotal.GetValueOrDefault(word) + Math.Min(exactCount, m);
            nearTotal[word] = nearTotal.GetValueOrDefault(word) + Math.Min(nearCount, m);
            // t and my now hold only the unplaced leftovers, which the place line prints.
            if (nearCount < m)
            {
                Tally(misplaced, word, m - nearCount, frame);
                if (placeWatched is int placeWord && placeWord == word && placeShown++ < 40)
                    Console.WriteLine($"place {word:X4} at {frame}: capture {string.Join(" ", t.Select(q => $"{q.X},{q.Y}"))} " +
                        $"port {string.Join(" ", my.Select(q => $"{q.X},{q.Y}"))}; {note()}");
            }
        }
    }

    /// <summary>A word's most common companion kind, written as a code.</summary>
    private string KindOf(int word)
    {
        // "-" means the word never fell short in any frame.
        if (!with.TryGetValue(word, out var map) || map.Count == 0) return "-";
        int key = map.OrderByDescending(k => k.Value).First().Key;
        // 0x1A3 becomes "AA3" and 0x42 becomes "B42".
        return (key >= 0x100 ? "A" : "B") + (key & 255).ToString("X2");
    }

    /// <summary>Prints the sweep's totals.</summary>
    public void Report()
    {
        // Missing words, leaving out 0 and 0xF0F0, are grouped under their most frequent companion
        // kind, with ties going to the kind seen alive fewest times, and groups are ordered by
        // total missing sprites.
        foreach (var g in missing
            .Where(p => p.Key != 0xF0F0 && p.Key != 0 && with.ContainsKey(p.Key) && with[p.Key].Count > 0)
            .GroupBy(p => with[p.Key].OrderByDescending(k => k.Value).ThenBy(k => alive[k.Key]).First().Key)
            .OrderByDescending(g => g.Sum(p => p.Value.Count)))
        {
            Console.WriteLine($"kind {(g.Key >= 0x100 ? "A" : "B")}{g.Key & 255:X2} alive {alive[g.Key]} missing {g.Sum(p => p.Value.Count)}: " + string.Join(" ",
                g.OrderByDescending(p => p.Value.Count).Take(14).Select(p => $"{p.Key:X4}x{p.Value.Frames}@{p.Value.First}-{p.Value.Last}")));
        }
        // Each tally lists its 120 words with the largest surplus.
        foreach (var (name, tally) in new[] { ("only the capture", missing), ("only the port", extra) })
        {
            Console.WriteLine($"{name}: {tally.Count} words, word total steps first-last");
            foreach (var (word, d) in tally.OrderByDescending(p => p.Value.Count).Take(120))
                Console.WriteLine($"  {word:X4} {d.Count} {d.Frames} {d.First}-{d.Last}");
        }
        Console.WriteLine("net (capture total, port total) per word, capture ahead by 10 % or more:");
        // A word is listed when its lead is greater than max(8, capture total / 10): capture 200
        // with port 170 leads by 30 > 20 and is listed; with port 185 it leads by 15 and is not.
        foreach (var (word, c) in theirsTotal
            .Where(p => p.Key is not (0 or 0xF0F0) && p.Value - mineTotal.GetValueOrDefault(p.Key) > Math.Max(8, p.Value / 10))
            .OrderByDescending(p => p.Value - mineTotal.GetValueOrDefault(p.Key))
            .Take(150))
            Console.WriteLine($"  {word:X4} {c} {mineTotal.GetValueOrDefault(word)} kind {KindOf(word)}");
        Console.WriteLine("net (port total, capture total) per word, port ahead by 10 % or more:");
        // Same test with the port's total as the base.
        foreach (var (word, c) in mineTotal
            .Where(p => p.Key is not (0 or 0xF0F0) && p.Value - theirsTotal.GetValueOrDefault(p.Key) > Math.Max(8, p.Value / 10))
            .OrderByDescending(p => p.Value - theirsTotal.GetValueOrDefault(p.Key))
            .Take(60))
            Console.WriteLine($"  {word:X4} {c} {theirsTotal.GetValueOrDefault(word)}");
        Console.WriteLine($"placed (both show the word, exact place, within {near} px) per word, misplaced by 10 % or more:");
        // nearTotal and matchedTotal always gain the same keys. A listed word has had nearCount < m in
        // some frame, so it always has a misplaced entry.
        foreach (var (word, c) in matchedTotal
            .Where(p => p.Key is not (0 or 0xF0F0) && p.Value - nearTotal[p.Key] > Math.Max(8, p.Value / 10))
            .OrderByDescending(p => p.Value - nearTotal[p.Key])
            .Take(80))
            Console.WriteLine($"  {word:X4} {c} {exactTotal[word]} {nearTotal[word]} kind {KindOf(word)} steps {misplaced[word].Frames} {misplaced[word].First}-{misplaced[word].Last}");
        // Summary totals leave out words 0 and 0xF0F0 as the lists do; Math.Max(1, …) keeps an
        // empty sweep from dividing by zero.
        int capTotal = theirsTotal.Where(p => p.Key is not (0 or 0xF0F0)).Sum(p => p.Value);
        int mineTotalN = mineTotal.Where(p => p.Key is not (0 or 0xF0F0)).Sum(p => p.Value);
        int same = matchedTotal.Where(p => p.Key is not (0 or 0xF0F0)).Sum(p => p.Value);
        int exact = exactTotal.Where(p => p.Key is not (0 or 0xF0F0)).Sum(p => p.Value);
        int neared = nearTotal.Where(p => p.Key is not (0 or 0xF0F0)).Sum(p => p.Value);
        Console.WriteLine($"sweep summary: {steps} steps, capture {capTotal} sprites, port {mineTotalN}, same word {same} ({100.0 * same / Math.Max(1, capTotal):F1} %), exact place {exact} ({100.0 * exact / Math.Max(1, same):F1} % of those), within {near} px {neared} ({100.0 * neared / Math.Max(1, same):F1} %)");
    }

    /// <summary>
    /// Frames rises by one per call, which Compare makes at most once per word per frame for each
    /// tally; First keeps the earliest frame and Last takes the newest.
    /// </summary>
    private static void Tally(Dictionary<int, (int Count, int Frames, int First, int Last)> tally,
                              int word, int c, int frame)
        => tally[word] = tally.TryGetValue(word, out var d)
            ? (d.Count + c, d.Frames + 1, d.First, frame)
            : (c, 1, frame, frame);

    /// <summary>
    /// Shortest distance around a circle of size mod: d = −300 with mod 256 gives 300 % 256 = 44,
    /// min(44, 212) = 44.
    /// </summary>
    internal static int WrapDistance(int d, int mod)
    {
        int a = Math.Abs(d) % mod;
        return Math.Min(a, mod - a);
    }
}
