/*
 * Declares a public generator identifier string on the converter class.
 */
using System.Security.Cryptography;
using Synolor.Assets;
using Synolor.RomTools;

namespace Synolor.Convert;

public static partial class BasePackConverter
{
    /// <summary>
    /// Being const, its value is copied into callers at compile time.
    /// </summary>
    public const string Generator = "Synolor.Convert 1";
}
