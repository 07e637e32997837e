using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Synolor.Convert;

namespace Synolor.Game;

/// <summary>
/// A clean download has no pack, and the game cannot make one without the user's own ROM.
/// This screen finds the ROM and builds the pack inside the window.
/// </summary>
public sealed class FirstRunSetup
{
    /// <summary>
    /// The width the rows are wrapped to; ToastOverlay's panel is at least this many columns wide.
    /// </summary>
    public const int Columns = 56;
    public const double ReadySeconds = 2;

    private readonly IReadOnlyList<string> _folders;
    private readonly Func<IReadOnlyList<string>, RomSearchResult> _search;
    private readonly Action<string, Action<string>> _build;
    private readonly Func<Action, Task> _run;
    private Task? _task;

    /// <summary>Rejected ROMs, kept for the next check.</summary>
    public IReadOnlyList<string> Rejected { get; private set; } = Array.Empty<string>();

    /// <summary>Why the last build failed, shown on the failed screen.</summary>
    private string? _error;

    /// <param name="run">How the work is started; tests pass a synchronous runner.</param>
    public FirstRunSetup(IReadOnlyList<string> folders,
        Func<IReadOnlyList<string>, RomSearchResult> search, Action<string, Action<string>> build,
        Func<Action, Task>? run = null)
    {
        _folders = folders;
        _search = search;
        _build = build;
        // By default the build runs on the thread pool, off the game loop.
        _run = run ?? Task.Run;
    }

    public Phase State { get; private set; }
    public string? Rom { get; private set; }

    // Written by the build's worker thread, read by this one.
    private readonly object _lock = new();
    private readonly List<string> _log = new();

    /// <summary>True once the ready line has been on screen long enough to be read.</summary>
    public bool Finished(double now) => State == Phase.Ready && _readyAt >= 0 && now - _readyAt >= ReadySeconds;
    /// <summary>
    /// A value of -1 means not yet set, so Finished stays false until Poll has seen the build
    /// succeed.
    /// </summary>
    private double _startedAt = -1, _readyAt = -1;

    public void CheckAgain(double now)
    {
        // This guard keeps a second build from starting while one is running or has succeeded.
        if (State is Phase.Building or Phase.Ready) return; // nothing is checked once the build is running
        var found = _search(_folders);
        Rejected = found.Rejected;
        // The old error is cleared so a later failure screen never shows a stale message.
        if (found.Found is null) { State = Phase.NeedRom; _error = null; return; }
        StartBuild(found.Found, now);
    }

    public void StartBuild(string rom, double now)
    {
        Rom = rom;
        State = Phase.Building;
        _error = null;
        _startedAt = now;
        _readyAt = -1;
        lock (_lock) _log.Clear();
        // The log callback runs on the worker thread. Each line is added under the same lock that
        // Rows reads under.
        _task = _run(() => _build(rom, line => { lock (_lock) _log.Add(line); }));
    }

    public void Poll(double now)
    {
        // Only a completed task changes the phase, so calling this every frame is cheap while the
        // build runs.
        if (State != Phase.Building || _task is not { IsCompleted: true } task) return;
        if (task.IsCompletedSuccessfully) { State = Phase.Ready; _readyAt = now; }
        else
        {
            // GetBaseException unwraps the AggregateException. A PackSetupException message is
            // shown as it is, and any other exception is prefixed with its type name.
            var cause = task.Exception?.GetBaseException();
            _error = cause is PackSetupException pse ? pse.Message : $"{cause?.GetType().Name}: {cause?.Message}";
            State = Phase.Failed;
        }
    }

    /// <summary>Every visible character is a grid cell, so the pictures' own column count is used.</summary>
    public IReadOnlyList<MenuRow> Rows(double now, bool pad)
    {
        var rows = new List<MenuRow>
        {
            new("SYNOLOR - FIRST RUN", MenuRowKind.Title),
            new("", MenuRowKind.Blank),
        };
        void Text(string text, MenuRowKind kind)
        {
            foreach (var line in Wrap(text, Columns)) rows.Add(new MenuRow(line, kind));
        }
        var check = pad ? "A: check again" : "Enter: check again";
        var quit = pad ? "B: quit" : "Esc: quit";
        switch (State)
        {
            case Phase.NeedRom:
                Text("The game builds its data once from your own copy of Synolor (SNES, USA). No ROM was found.", MenuRowKind.Item);
                rows.Add(new MenuRow("", MenuRowKind.Blank));
                Text("Put the ROM file (.sfc or .smc, no header) in one of these folders:", MenuRowKind.Item);
                foreach (var folder in _folders) Text("  " + folder, MenuRowKind.Selected);
                if (Rejected.Count > 0)
                {
                    rows.Add(new MenuRow("", MenuRowKind.Blank));
                    Text("Not the supported version (USA, no header):", MenuRowKind.Heading);
                    // At most three rejected files are named, to keep the screen short.
                    foreach (var file in Rejected.Take(3)) Text("  " + Path.GetFileName(file), MenuRowKind.Item);
                }
                rows.Add(new MenuRow("", MenuRowKind.Blank));
                rows.Add(new MenuRow(check + "    " + quit, MenuRowKind.Hint));
                break;
            case Phase.Building or Phase.Ready:
                Text("ROM: " + Rom, MenuRowKind.Item);
                rows.Add(new MenuRow("", MenuRowKind.Blank));
                lock (_lock) foreach (var line in _log) Text(line, MenuRowKind.Description);
                if (State == Phase.Building)
                {
                    var seconds = (int)Math.Max(0, now - _startedAt);
                    // The dots cycle through 1 to 3 and are padded to width 3, so the seconds do
                    // not shift. At 4 s this reads "Working..  4 s".
                    rows.Add(new MenuRow($"Working{new string('.', 1 + seconds % 3),-3} {seconds} s", MenuRowKind.Selected));
                }
                else
                    rows.Add(new MenuRow("Starting the game...", MenuRowKind.Selected));
                break;
            default: // Failed
                Text("ROM: " + Rom, MenuRowKind.Item);
                rows.Add(new MenuRow("", MenuRowKind.Blank));
                Text("The pack could not be built:", MenuRowKind.Heading);
                Text(_error ?? "", MenuRowKind.Item);
                rows.Add(new MenuRow("", MenuRowKind.Blank));
                rows.Add(new MenuRow(check + "    " + quit, MenuRowKind.Hint));
                break;
        }
        return rows;
    }

    /// <summary>
    /// Breaks at spaces. A long path keeps its indentation on its own lines (the folders the game
    /// looks in should be copyable), and a word longer than the width is cut rather than printed
    /// past the picture's last column - every displayed character is a grid cell.
    /// </summary>
    public static IEnumerable<string> Wrap(string text, int width)
    {
        // The indent is capped at half the width, so at least half of each line is left for text.
        // Width 56 allows at most 28 spaces.
        var indent = new string(' ', Math.Min(text.Length - text.TrimStart(' ').Length, width / 2));
        var line = indent;
        foreach (var raw in text.TrimStart(' ').Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var word = raw;
            // A line breaks only when it already holds a word, so no empty line is emitted before
            // the first word.
            if (line.Length > indent.Length && line.Length + 1 + word.Length > width)
            {
                yield return line;
                line = indent;
            }
            if (line.Length > indent.Length) line += " ";
            // An over-long word is cut into pieces that fill the rest of the line. For example, at
            // width 10 with indent 2, a 20-character word gives two lines of 8 characters, and the
            // last 4 stay on the current line.
            while (line.Length + word.Length > width)
            {
                var take = width - line.Length;
                yield return line + word[..take];
                line = indent;
                word = word[take..];
            }
            line += word;
        }
        // Empty or all-space text yields no lines.
        if (line.Length > indent.Length) yield return line;
    }

    public enum Phase { NeedRom, Building, Ready, Failed }
}
