using System.Collections.Generic;

namespace Synolor.Core.Flow;

/// <summary>
/// The initial display state for an intro background set-up.
/// Record equality compares Loads by list reference, not by element.
/// </summary>
/// <param name="Loads">Palette entries written when setting up this background.</param>
/// <param name="Main">Main screen.</param>
/// <param name="Sub">Subscreen.</param>
/// <param name="Math">Colour maths.</param>
public sealed record IntroScene(string Name, IReadOnlyList<IntroColours> Loads, int Mode, int Main, int Sub, int Math);
