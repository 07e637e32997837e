using Synolor.Core.Stage;

namespace Synolor.Core.Flow;

/// <summary>
/// The run's progress kept between stages, the save record of <see cref="StageStart"/>: the
/// stage, the continues, the score with its next extend, the hi score and the lives a cleared
/// stage hands on. A stage run takes them at <see cref="Start"/> and gives them back at
/// <see cref="EndRun"/>.
/// </summary>
public sealed class GameProgress(int continues, int stageIndex)
{
    /// <summary>Continues at the start of a game, by level 0 to 2.</summary>
    private static readonly int[] ContinuesByLevel = [5, 4, 3];

    /// <summary>The continues left; each game over takes one.</summary>
    public int Continues { get; private set; } = continues;

    /// <summary>The stage, 0-based; 6 once the sixth stage is cleared.</summary>
    public int StageIndex { get; private set; } = stageIndex;

    /// <summary>The score, six BCD digits.</summary>
    public uint Score { get; private set; }

    /// <summary>The hi score, six BCD digits.</summary>
    public uint HiScore { get; set; }

    private uint _nextExtend = new Score().NextExtend;
    private ushort? _lives;

    public static int StartingContinues(int level) => ContinuesByLevel[level];

    /// <summary>Hands the score, the next extend and the hi score to a new run, and the lives
    /// the last cleared stage ended with, if any.</summary>
    public void Start(StageRun run)
    {
        (run.Score.Value, run.Score.HiScore, run.Score.NextExtend) = (Score, HiScore, _nextExtend);
        if (_lives is not { } lives) return;
        run.Ship.Lives = lives;
        run.Ship.DrawLives();
    }

    /// <summary>Takes the score, the next extend, the hi score and the lives back from a run
    /// that has ended.</summary>
    public void EndRun(StageRun run)
    {
        (Score, _nextExtend, _lives) = (run.Score.Value, run.Score.NextExtend, run.Ship.Lives);
        HiScore = Math.Max(HiScore, run.Score.HiScore);
    }

    /// <summary>Spends one continue at a game over; none left stays none.</summary>
    public void TakeContinue()
    {
        if (Continues > 0) Continues--;
    }

    /// <summary>Restarts the stage with a fresh score and a fresh ship's lives.</summary>
    public void Continue() => (Score, _nextExtend, _lives) = (0, new Score().NextExtend, null);

    public void NextStage() => StageIndex++;

    /// <summary>Back to the first stage for the next loop; score and lives go on.</summary>
    public void NextLoop() => StageIndex = 0;

    public void RestoreScore(uint score) => Score = score;
}
