/*
 * Walks a stage script, an ordered list of records, as BG1 travels, handling each record whose
 * position BG1's travelled distance has reached. Each Step first clears the per-step outputs. It
 * reads records only when the scroll's last step was play, and it stops at the first record still
 * ahead of the travelled distance. Non-command records go to the CreateObject callback. Command
 * records change the StageScroll, the side-view picture or the water directly, or are collected
 * into lists and settings that the caller reads after Step. A wait command can end the step early,
 * depending on loads queued earlier in the same step.
 */
namespace Synolor.Core.Stage;

using Synolor.Core.Objects;

/// <summary>
/// The scene record scan and the commands among its records. A scan stops at the first record whose position is
/// behind BG1's traveled distance.
/// </summary>
public sealed class ScriptReader
{
    /// <summary>
    /// These numbers are matched against ScriptRecord.Type of command records.
    /// </summary>
    public const int WaterRippleCommand = 11;
    public const int SetSpeeds = 0;
    public const int PaletteListCommand = 5;
    public const int TileLoadCommand = 8;
    public const int StageRoutineCommand = 9;   // bg_command_09
    public const int GroundLoadCommand = 10;    // bg_command_0A
    public const int RampBg1 = 24;     // bg_command_18
    public const int RampBg2 = 25;     // bg_command_19
    public const int PaletteRequestCommand = 26;
    public const int PaletteRequest0E = 27;
    public const int ColourCopyCommand = 38;
    public const int GradientCommand = 12;
    public const int BandCommand = 17;
    public const int BandEndCommand = 18;
    public const int StarsOffCommand = 22;
    public const int StopBg2Command = 20;
    public const int SoundSetCommand = 1;
    public const int SoundCommand = 2;
    public const int SoundCommandB = 3;
    public const int DataListCommand = 4;       // bg_command_04
    public const int VideoCopyCommand = 7;      // bg_command_07
    public const int WaitCommand = 14;
    public const int ArenaSetupCommand = 15;
    public const int HudMoveCommand = 19;
    public const int ArenaClearCommand = 21;
    public const int StopBg2FetchCommand = 33;
    public const int DecompressCommand = 6;
    public const int Set0602Command = 34;
    public const int BaseSwitchCommand = 16;
    public const int BaseMainOffCommand = 30;
    public const int BaseMainOnCommand = 31;
    public const int FadeGateCommand = 23;
    public const int SectionRequestCommand = 28;
    public const int ClearColoursCommand = 32;
    public const int Bg3ReloadCommand = 39;
    public const int BossPrepareCommand = 29;
    public const int ColourCopy23 = 35;
    public const int ColourCopy24 = 36;
    public const int ColourCopy25 = 37;
    /// <summary>
    /// Added to a running count, so command 07's loads land in TileLoads at 256 and up, apart from
    /// command 08's arguments, which are masked to 0..255.
    /// </summary>
    public const int VideoCopyLoad = 256;
    /// <summary>
    /// Step never resets this count, so it keeps rising across steps: the first video copy of the
    /// reader's life queues load 256, the second 257, and so on.
    /// </summary>
    private int _videoCopyCount;
    /// <summary>
    /// Set by the load and sound-set commands and read by WaitFor; cleared at the start of every
    /// Step, so a wait only sees loads dispatched earlier in the same step.
    /// </summary>
    private bool _soundSetPending, _decompressPending, _copyPending;
    private readonly IReadOnlyList<ScriptRecord> _records;

    /// <summary>
    /// When this is null, command 11 falls through to the Unhandled count.
    /// </summary>
    public Stage4Water? Water { get; set; }

    /// <summary>The count of scans that stopped at a wait command.</summary>
    public int Waits
    {
        get;
        private set;
    }
    /// <summary>Command 09's argument.</summary>
    public int StageRoutine
    {
        get;
        private set;
    }

    /// <summary>
    /// Step does not reset StageRoutine, so a value set here or by command 09 or 23 persists until
    /// overwritten.
    /// </summary>
    public void SetStageRoutine(int gate) => StageRoutine = gate;
    private readonly List<int> _colourCopyTables = [];
    /// <summary>The types of the colour copy commands 35-37 in the step.</summary>
    public IReadOnlyList<int> ColourCopyTables => _colourCopyTables;

    /// <summary>Stage 6's side-view picture (null off stage 6).</summary>
    public SideViewPicture? Picture { get; set; }
    private readonly List<int> _soundSets = [];
    private readonly List<int> _sounds = [];
    private readonly List<int> _dataLists = [];
    private readonly List<int> _videoCopies = [];
    private readonly List<(int Table, ushort Value)> _colourWrites = [];
    /// <summary>Sound-set indices of command 01.</summary>
    public IReadOnlyList<int> SoundSets => _soundSets;
    /// <summary>Sound numbers of commands 02 and 03.</summary>
    public IReadOnlyList<int> Sounds => _sounds;
    /// <summary>File numbers of command 04.</summary>
    public IReadOnlyList<int> DataLists => _dataLists;
    /// <summary>Set indices of command 07.</summary>
    public IReadOnlyList<int> VideoCopies => _videoCopies;
    /// <summary>Commands 15 and 32 as <c>(colour table, value)</c> writes into the 256-colour palette.</summary>
    public IReadOnlyList<(int Table, ushort Value)> ColourWrites => _colourWrites;

    /// <summary>
    /// Step clears neither this list nor the decompressions, so both accumulate over the reader's
    /// life, unlike the per-step lists.
    /// </summary>
    public void AddTileLoad(int argument) => _tileLoads.Add(argument);
    private readonly List<int> _decompressions = [];
    private readonly List<int> _tileLoads = [];
    private readonly List<int> _paletteLists = [];
    /// <summary>Decompressions requested by command 06.</summary>
    public IReadOnlyList<int> Decompressions => _decompressions;
    /// <summary>Command 08's arguments and the loads of command 07.</summary>
    public IReadOnlyList<int> TileLoads => _tileLoads;

    /// <summary>The palette request the commands set.</summary>
    public int PaletteRequest
    {
        get;
        set;
    }
    /// <summary>Arguments of command 05 in the step.</summary>
    public IReadOnlyList<int> PaletteLists => _paletteLists;

    /// <summary>The record index whose wait command holds the scan.</summary>
    public int HoldWaitAt
    {
        get;
        set;
    } = -1;
    /// <summary>The dispatches of command 38 in the step.</summary>
    public int ColourCopies
    {
        get;
        private set;
    }
    /// <summary>The section mode the commands of the step set.</summary>
    public int? SectionMode
    {
        get;
        private set;
    }
    /// <summary>$0602 values of the step.</summary>
    public int? Register0602
    {
        get;
        private set;
    }
    /// <summary>Command 39 dispatches.</summary>
    public int Bg3Reloads
    {
        get;
        private set;
    }
    /// <summary>Set by command 28 with bit 0 clear in the step.</summary>
    public bool FreesType37
    {
        get;
        private set;
    }

    /// Command 27's value of the step.
    public int? MainScreen
    {
        get;
        private set;
    }

    /// <summary>
    /// The trigger word of the record the scan will read next, or 0 once every record has been
    /// read.
    /// </summary>
    public int FollowingTriggerWord => Next < _records.Count ? _records[Next].TriggerWord : 0;
    private readonly List<int> _groundLoads = [];
    /// <summary>Arguments of command 10.</summary>
    public IReadOnlyList<int> GroundLoads => _groundLoads;
    /// <summary>Records whose trigger word is at or above this are skipped.</summary>
    public int SkipFrom
    {
        get;
    }
    /// <summary>The index of the next record to read.</summary>
    public int Next
    {
        get;
        private set;
    }
    /// <summary>The loaded stage script.</summary>
    public IReadOnlyList<ScriptRecord> Records => this._records;
    /// <summary>Records that nothing handled.</summary>
    public int Unhandled
    {
        get;
        private set;
    }
    /// <summary>The caller's draw routine of the non-command records.</summary>
    public Action<ScriptRecord>? CreateObject
    {
        get;
        set;
    }

    /// <summary>
    /// With the default of 32767, only records whose trigger word is 32767 or more are skipped.
    /// </summary>
    public ScriptReader(IReadOnlyList<ScriptRecord> records, int skipFrom = 32767, int paletteRequest = 0)
    {
        this._records = records;
        this.SkipFrom = skipFrom;
        this.PaletteRequest = paletteRequest;
    }

    /// <summary>One scan step.</summary>
    public void Step(StageScroll scroll)
    {
        // Resets only the per-step outputs. Waits, Unhandled, Bg3Reloads, StageRoutine,
        // PaletteRequest, TileLoads and Decompressions keep their values across steps.
        this._paletteLists.Clear();
        this.ColourCopies = 0;
        this.MainScreen = null;
        this._groundLoads.Clear();
        this._soundSets.Clear();
        this._sounds.Clear();
        this._dataLists.Clear();
        this._videoCopies.Clear();
        this._colourWrites.Clear();
        this._colourCopyTables.Clear();
        this.SectionMode = null;
        this.Register0602 = null;
        this.FreesType37 = false;
        this._soundSetPending = this._decompressPending = this._copyPending = false;
        // When the last step was not play, no record is read and the outputs stay empty for this
        // step.
        if (!scroll.LastStepWasPlay)
        {
            return;
        }
        // Read once, so a speed change dispatched during this scan does not change which records
        // it reaches.
        int travelled = scroll.Bg1.Travelled;

        while (this.Next < this._records.Count)
        {
            ScriptRecord record = this._records[this.Next];
            // Skipped records are consumed whatever their position, even when they lie ahead of
            // the travelled distance.
            if (record.TriggerWord >= this.SkipFrom)
            {
                this.Next++;
                continue;
            }
            // A record exactly at the travelled distance is dispatched. For example, with
            // travelled 100 and a record at 120, the loop breaks with Next unchanged, and that
            // record is read in a later step once travelled reaches 120.
            if (travelled < record.Position)
            {
                break;
            }
            // Next moves past the record before it is dispatched, so a wait that ends the step is
            // already consumed and the next step resumes after it.
            this.Next++;
            // A wait at HoldWaitAt ends the step whatever the pending flags are; the default of -1
            // never matches an index.
            if (this.Next - 1 == this.HoldWaitAt && record.IsCommand && record.Type == WaitCommand)
            {
                this.Waits++;
                return;
            }
            // Dispatch returns false only for a wait whose condition is not yet met.
            if (!this.Dispatch(record, scroll))
            {
                this.Waits++;
                return;
            }
        }
    }
    /// <summary>
    /// Argument 1 waits on a sound set, 2 on both a decompression and a copy, and 3 on a
    /// decompression alone; any other argument passes. For example, command 08 followed by a wait
    /// with argument 2 in the same step sets both flags, so the wait fails and the step ends.
    /// </summary>
    private bool WaitFor(int argument) => argument switch
    {
        1 => !this._soundSetPending,
        2 => !this._decompressPending && !this._copyPending,
        3 => !this._decompressPending,
        _ => true
    };


    /// <summary>
    /// Wait commands are decided here on the low byte of their argument. Every other record is
    /// dispatched and always lets the scan go on.
    /// </summary>
    private bool Dispatch(ScriptRecord record, StageScroll scroll)
    {
        if (record.IsCommand && record.Type == WaitCommand)
        {
            return this.WaitFor(record.Argument & 0xff);
        }
        this.DispatchOther(record, scroll);
        return true;
    }

    /// <summary>
    /// Commands that need Picture or Water break out of the switch when that object is null and
    /// count as Unhandled, as do types that no case matches.
    /// </summary>
    private void DispatchOther(ScriptRecord record, StageScroll scroll)
    {
        if (!record.IsCommand)
        {
            if (this.CreateObject != null)
            {
                this.CreateObject(record);
            }
            else
            {
                this.Unhandled++;
            }
            return;
        }
        switch (record.Type)
        {
            case SetSpeeds:
                scroll.SetSpeeds(record.Argument);
                return;
            case RampBg1:
                scroll.StartRamp(scroll.Bg1, record.Argument);
                return;
            case RampBg2:
                scroll.StartRamp(scroll.Bg2, record.Argument);
                return;
            case TileLoadCommand:
                this._tileLoads.Add(record.Argument & 0xff);
                // Sets both flags, so a later wait with argument 2 or 3 in this step holds.
                this._decompressPending = this._copyPending = true;
                return;
            case DecompressCommand:
                this._decompressions.Add(record.Argument & 0xff);
                this._decompressPending = true;
                return;
            case Set0602Command:
                this.Register0602 = 8; return;
            case BossPrepareCommand:
                this.PaletteRequest = 7;
                this.Register0602 = 0;
                return;
            case ColourCopy23: case ColourCopy24: case ColourCopy25:
                // The command's type, not its argument, is recorded.
                this._colourCopyTables.Add(record.Type);
                return;
            case PaletteListCommand:
                this._paletteLists.Add(record.Argument & 0xff);
                return;
            case ColourCopyCommand:
                this.ColourCopies = this.ColourCopies + 1; return;
            case GroundLoadCommand:
                this._groundLoads.Add(record.Argument & 0xff);
                this._decompressPending = true;
                return;
            case SoundSetCommand:
                this._soundSets.Add(record.Argument & 0xff);
                this._soundSetPending = true;
                return;
            case SoundCommand:
            case SoundCommandB:
                this._sounds.Add(record.Argument & 0xff);
                return;
            case DataListCommand:
                this._dataLists.Add(record.Argument & 0xff);
                return;
            case VideoCopyCommand:
                this._videoCopies.Add(record.Argument & 0xff);
                // The set index goes to VideoCopies, and a numbered load goes to TileLoads, for
                // example 256 for the first copy and 257 for the next.
                this._tileLoads.Add(VideoCopyLoad + this._videoCopyCount++);
                this._copyPending = true;
                return;
            case StopBg2FetchCommand:
                scroll.Bg2FetchStopped = true; return;
            case ArenaSetupCommand:
                if (this.Picture != null)
                {
                    this.Picture.Arena |= ArenaSetup.Prepared;
                    // Besides marking the arena prepared, queues a write to colour table 0.
                    this._colourWrites.Add((0, 0x10c6));
                    return;
                }
                break;
            case HudMoveCommand:
                if (this.Picture != null)
                {
                    this.Picture.Arena |= ArenaSetup.HudMoved;
                    return;
                }
                break;
            case ArenaClearCommand:
                if (this.Picture != null)
                {
                    this.Picture.Arena |= ArenaSetup.BufferCleared;
                    return;
                }
                break;
            case StageRoutineCommand:
                this.StageRoutine = record.Argument & 0xff;
                return;
            case WaterRippleCommand:
                if (this.Water != null)
                {
                    this.Water.TurnRippleOn(scroll.Bg2.Position);
                    return;
                }
                break;
            case PaletteRequestCommand:
                this.PaletteRequest = record.Argument & 0xff;
                return;
            case PaletteRequest0E:
                // Request 14 and main screen 30.
                this.PaletteRequest = 14;
                this.MainScreen = 30;
                return;
            case GradientCommand:
                if (this.Picture != null)
                {
                    this.Picture.Gradient = true;
                    return;
                }
                break;
            case BandCommand:
                if (this.Picture != null)
                {
                    this.Picture.SplitWord = record.Argument & 0xff;
                    // With the mode-2 request, Frame builds the mode-2 BG1 band, ending at this
                    // SplitWord.
                    this.PaletteRequest = SideViewPicture.Mode2Request;
                    return;
                }
                break;
            case BandEndCommand:
                if (this.Picture != null)
                {
                    // Only a low byte of 0 turns the stars on and sets section mode 0; any
                    // argument resets the palette request.
                    if ((record.Argument & 0xff) == 0) { this.Picture.StarsShown = true; this.SectionMode = 0; }
                    this.PaletteRequest = 0;
                    return;
                }
                break;
            case StarsOffCommand:
                if (this.Picture != null)
                {
                    this.Picture.StarsShown = false;
                    this.SectionMode = 165;
                    return;
                }
                break;
            case StopBg2Command:
                scroll.Bg2.Speed = 0; return;
            case BaseSwitchCommand:
                scroll.StartBasePrelude(); return;
            case BaseMainOffCommand: case BaseMainOnCommand:
                // The off command passes true and the on command passes false.
                scroll.SetBaseMainSpeed(record.Type == BaseMainOffCommand); return;
            case FadeGateCommand:
                // The stage routine becomes 5 whatever the argument. Argument bit 0 then selects
                // between section mode 116 with $0602 cleared and section mode 0.
                this.StageRoutine = 5;
                if ((record.Argument & 1) == 0)
                {
                    this.SectionMode = 116; this.Register0602 = 0;
                }
                else
                {
                    this.SectionMode = 0;
                }
                return;
            case SectionRequestCommand:
                // Bit 0 set chooses the stage 6 hull request. Bit 0 clear resets the request and
                // section mode and sets FreesType37.
                if ((record.Argument & 1) != 0)
                {
                    this.PaletteRequest = StageRun.Stage6HullRequest; this.SectionMode = 149; return;
                }
                this.PaletteRequest = 0; this.SectionMode = 0; this.FreesType37 = true;
                return;
            case ClearColoursCommand:
                this._colourWrites.Add((126, 0x0000));
                this._colourWrites.Add((127, 0x0000));
                return;
            case Bg3ReloadCommand:
                this.Bg3Reloads++;
                return;
        }
        // Reached by the Picture- and Water-dependent commands when their object is null, and by
        // any type the switch does not list.
        this.Unhandled++;
    }
}
