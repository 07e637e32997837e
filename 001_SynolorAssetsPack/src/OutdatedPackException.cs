namespace Synolor.Assets.Pack;

/// <summary>
/// The pack on disk was made by an older build than the converter.
/// Rebuild it with the converter.
/// </summary>
public sealed class OutdatedPackException : Exception
{
    /// <summary>
    /// Carries only a message, with no inner exception.
    /// </summary>
    public OutdatedPackException(string message) : base(message) { }
}
