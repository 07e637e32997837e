using System.Collections.Generic;

namespace Synolor.Core.Flow;

/// <summary>
/// One colour table copy in an <see cref="IntroScene"/> set-up.
/// Record equality compares Colours by list reference, not by content.
/// </summary>
/// <param name="Shown">True writes to the on-screen buffer rather than the target buffer.</param>
/// <param name="First">The first palette entry.</param>
/// <param name="Colours">The colours, in order from <paramref name="First"/>.</param>
public sealed record IntroColours(bool Shown, int First, IReadOnlyList<ushort> Colours);
