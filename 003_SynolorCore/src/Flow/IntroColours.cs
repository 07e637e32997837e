using System.Collections.Generic;

namespace Synolor.Core.Flow;

/// <summary>
/// Record equality compares Colours by list reference, not by content.
/// </summary>
public sealed record IntroColours(bool Shown, int First, IReadOnlyList<ushort> Colours);
