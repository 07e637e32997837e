using System.Collections.Generic;

namespace Synolor.Core.Flow;

/// <summary>
/// Record equality compares Loads by list reference, not by element.
/// </summary>
public sealed record IntroScene(string Name, IReadOnlyList<IntroColours> Loads, int Mode, int Main, int Sub, int Math);
