using System.Collections.Frozen;

namespace Synolor.Core.Objects;

/// <summary>
/// Lookup table for sprite pattern tables, keyed by ROM address.
/// </summary>
public sealed class SpriteDefinitions(IReadOnlyDictionary<int, IReadOnlyList<SpritePiece>> pieces)
{
    /// <summary>
    /// Keys follow Key: "$02:8000" becomes 0x028000, while "$01:8000" is just 0x8000.
    /// </summary>
    private readonly IReadOnlyDictionary<int, IReadOnlyList<SpritePiece>> _pieces = pieces;

    /// <summary>$bb:aaaa to the 24-bit key; bank $01 maps to the bare address.</summary>
    public static int Key(string address) =>
        (Convert.ToInt32(address[1..3], 16) is { } bank and not 0x01) ? bank << 16 | Convert.ToInt32(address[4..], 16)
        : Convert.ToInt32(address[4..], 16);

    /// <summary>
    /// The pieces recorded under a ROM address. Addresses observed in play but not
    /// yet extracted go in <see cref="Missing"/> so a diagnostic run can list them,
    /// and stand in as a one-piece table at slot zero.
    /// </summary>
    public IReadOnlyList<SpritePiece> this[int address] =>
        _pieces.TryGetValue(address, out var pattern) ? pattern
        : Missing.Add(address) ? Blank : Blank;

    /// <summary>
    /// A set, so an address missed on many frames is listed once, in ascending order.
    /// </summary>
    public SortedSet<int> Missing { get; } = [];

    private static readonly IReadOnlyList<SpritePiece> Blank = [new(0, 0, 0)];
}
