using System.Globalization;
using System.Diagnostics;

namespace Synolor.Game;

/// <summary>
/// Measures the game loop. Enabled by SYNOLOR_FRAMELOG=path: every Update and Draw call gets a
/// row, and the log is saved when the game quits. Nothing is written otherwise, and the cost
/// of a disabled log is one branch per call.
/// SYNOLOR_FRAMELOG_SECONDS=n quits on its own after that long, for unattended measurement.
/// </summary>
public sealed class FrameLog
{
    // Preallocated: Update and Draw run at 60 Hz and an allocation mid-frame is the very
    // cost this instrument looks for. Half an hour is 108,000 frames.
    private readonly Row[] _rows = new Row[108000];
    private readonly string _path;
    public double QuitAfterSeconds { get; }
    private readonly Stopwatch _clock;
    private int _count;

    private FrameLog(string path, double quitAfter, Stopwatch clock)
    { _path = path; QuitAfterSeconds = quitAfter; _clock = clock; }

    /// <summary>
    /// Returns null when SYNOLOR_FRAMELOG is unset or empty. An unset or unparsable seconds value
    /// leaves QuitAfterSeconds at 0. The path is made absolute here, so a later change of working
    /// directory doesn't move the file.
    /// </summary>
    public static FrameLog? FromEnvironment(Stopwatch clock)
    {
        var path = Environment.GetEnvironmentVariable("SYNOLOR_FRAMELOG");
        if (string.IsNullOrEmpty(path)) return null;
        double.TryParse(Environment.GetEnvironmentVariable("SYNOLOR_FRAMELOG_SECONDS"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds);
        return new FrameLog(Path.GetFullPath(path), seconds, clock);
    }

    /// <summary>
    /// NaN means no update or draw has finished yet, so the first row's gap and present times are
    /// 0.
    /// </summary>
    private double _updateStart, _drawStart, _drawEnd = double.NaN, _last = double.NaN, _mark;
    private double Now => _clock.Elapsed.TotalMilliseconds;

    public void BeginUpdate() => _updateStart = Now;

    public void EndUpdate(int steps, double audioMs = 0, int audioDropped = 0)
    {
        // After 108,000 rows, further frames are dropped, so the earliest half hour is kept.
        if (_count == _rows.Length) return;
        var end = Now;
        // A row is filled by EndUpdate, the marks and EndDraw, and _count moves on only in
        // EndDraw. Update must therefore come before Draw each frame, and two updates without a
        // draw write the same row.
        ref var row = ref _rows[_count];
        row.Wall = _updateStart / 1000;
        row.Gap = double.IsNaN(_last) ? 0 : _updateStart - _last;
        // The time from the previous draw's end to this update's start.
        row.PresentMs = double.IsNaN(_drawEnd) ? 0 : _updateStart - _drawEnd;
        row.UpdateMs = end - _updateStart; row.Steps = steps;
        row.AudioMs = audioMs; row.AudioDropped = audioDropped;
        // These counters are totals since start; per-frame figures are the difference between
        // rows.
        row.Gc0 = GC.CollectionCount(0); row.Gc1 = GC.CollectionCount(1); row.Gc2 = GC.CollectionCount(2);
        row.Allocated = GC.GetAllocatedBytesForCurrentThread();
        _last = _updateStart;
    }

    /// <summary>
    /// Each mark measures from the previous mark, and the first from the start of the draw.
    /// </summary>
    public void BeginDraw() => _drawStart = _mark = Now;

    public void MarkView()
    { var now = Now; if (_count < _rows.Length) _rows[_count].ViewMs = now - _mark; _mark = now; }

    public void MarkUpload()
    { var now = Now; if (_count < _rows.Length) _rows[_count].UploadMs = now - _mark; _mark = now; }

    public void MarkCompose()
    { var now = Now; if (_count < _rows.Length) _rows[_count].ComposeMs = now - _mark; _mark = now; }

    public void EndDraw()
    {
        _drawEnd = Now;
        if (_count < _rows.Length) _rows[_count++].DrawMs = _drawEnd - _drawStart;
    }

    private struct Row
    {
        public double Wall, Gap, UpdateMs, DrawMs, PresentMs, ViewMs, UploadMs, ComposeMs, AudioMs;
        public int Steps, Gc0, Gc1, Gc2, AudioDropped; public long Allocated;
    }

    public void Write()
    {
        // Overwrites any existing file.
        using var writer = new StreamWriter(_path);
        writer.WriteLine("wall_s,gap_ms,steps,update_ms,draw_ms,view_ms,upload_ms,compose_ms,present_ms,gc0,gc1,gc2,alloc_bytes,audio_ms,audio_dropped");
        for (int i = 0; i < _count; i++)
        {
            var r = _rows[i];
            // Invariant culture keeps the decimal point a '.', so commas stay the only separators.
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{r.Wall:0.0000},{r.Gap:0.000}," +
                $"{r.Steps},{r.UpdateMs:0.000},{r.DrawMs:0.000},{r.ViewMs:0.000}," +
                $"{r.UploadMs:0.000},{r.ComposeMs:0.000},{r.PresentMs:0.000}," +
                $"{r.Gc0},{r.Gc1},{r.Gc2},{r.Allocated},{r.AudioMs:0.0},{r.AudioDropped}"));
        }
        Console.WriteLine($"frame log: {_count} updates written to {_path}" +
            $" (direct texture uploads: {TextureUpload.Direct})");
    }
}
