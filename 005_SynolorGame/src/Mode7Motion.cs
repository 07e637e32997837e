namespace Synolor.Game;

/// <summary>The sub-frame correction of the mode-7 plane: the matrix elements' differences
/// and the moves of the centre and the scroll.</summary>
public readonly record struct Mode7Motion(float A, float B, float C, float D,
    float CentreX, float CentreY, float ScrollX, float ScrollY)
{
    /// <summary>Whether it moves nothing.</summary>
    public bool IsZero => this == default;
}
