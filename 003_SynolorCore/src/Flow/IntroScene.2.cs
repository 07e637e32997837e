namespace Synolor.Core.Flow;

/// <summary>The initial display state for an intro background set-up.</summary>
/// <param name="Loads">Palette entries written when setting up this background.</param>
/// <param name="Main">Main screen.</param>
/// <param name="Sub">Subscreen.</param>
/// <param name="Math">Colour maths.</param>
public readonly record struct IntroScene(
    IReadOnlyList<IntroColours> Loads,
    int Main,
    int Sub,
    int Math);
