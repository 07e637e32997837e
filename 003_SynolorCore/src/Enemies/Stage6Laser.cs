namespace Synolor.Core.Enemies;

/// <summary>
/// Stage 6's laser as its emitter ($33) leaves it each step. StageRun turns it into the view's
/// beam: the lines from MiddleLine + NegatedHalfWidth, LineCount of them, between the two lanes that Lanes holds.
/// </summary>
public sealed class Stage6Laser
{
    /// <summary>True while an emitter is alive and its beam is out.</summary>
    public bool On { get; internal set; }

    /// <summary>The low byte is the first lane (pixel), the high byte the last.</summary>
    public int Lanes { get; internal set; }

    /// <summary>The beam's middle line: the emitter's Y pixel.</summary>
    public int MiddleLine { get; internal set; }

    /// <summary>Minus half the beam's width, so MiddleLine plus it is the beam's first line.</summary>
    public int NegatedHalfWidth { get; internal set; }

    /// <summary>How many lines the beam covers; 0 while it is shut.</summary>
    public int LineCount { get; internal set; }

    internal void Off()
    {
        On = false;
        Lanes = MiddleLine = NegatedHalfWidth = LineCount = 0;
    }
}
