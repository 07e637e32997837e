namespace Synolor.Core.Flow;

/// <summary>One colour table copy in an <see cref="IntroScene"/> set-up.</summary>
/// <param name="First">The first palette entry.</param>
/// <param name="Colours">The colours, in order from <paramref name="First"/>.</param>
/// <param name="Shown">True writes to the on-screen buffer rather than the target buffer.</param>
public readonly record struct IntroColours(
    int First,
    IReadOnlyList<ushort> Colours,
    bool Shown);
