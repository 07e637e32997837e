using Synolor.Convert;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Synolor.Game;

public sealed record RomSearchResult(string? Found, IReadOnlyList<string> Rejected);

/// <summary>
/// Where the shell looks for the game's ROM.
///
/// It looks in three folders. The first is next to the program, or next to
/// the AppImage. The second is an Synolor folder, in Documents on Windows
/// and in the home folder elsewhere. The third is the user data folder.
/// Supported files are tried in ascending ordinal path order in every
/// folder. The first that verifies wins, and all rejections are returned.
/// </summary>
public static class RomSearch
{
    public const long MaxRomBytes = 8L << 20;    // 8 MiB

    /// <param name="programDir">AppContext.BaseDirectory.</param>
    /// <param name="appImage">the AppImage's own path, %APPIMAGE%: its
    /// folder is used instead of the program folder inside the mount.</param>
    /// <param name="home">%USERPROFILE% or $HOME.</param>
    /// <param name="documents">SpecialFolder.MyDocuments, used on Windows.</param>
    /// <param name="userDataDir">SpecialFolder.ApplicationData Synolor.</param>
    public static IReadOnlyList<string> Folders(
        string programDir, string? appImage, string home, string documents,
        string userDataDir, bool windows)
    {
        var list = new List<string>();
        void Add(string? dir)
        {
            // Null or blank entries, such as an unset variable or an empty folder path, drop that
            // folder.
            if (string.IsNullOrWhiteSpace(dir)) { return; }
            // Paths are normalised, so a trailing separator or a relative form counts as the same
            // folder.
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
            var comparison = windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // A duplicate keeps its first position, since list order is search priority.
            if (!list.Any(d => string.Equals(d, full, comparison))) { list.Add(full); }
        }
        // Inside an AppImage the program folder lies in the mount, so the image file's own folder
        // is searched instead.
        Add(!string.IsNullOrWhiteSpace(appImage)
            ? Path.GetDirectoryName(Path.GetFullPath(appImage))
            : programDir);
        Add(windows
            ? (string.IsNullOrWhiteSpace(documents) ? null : Path.Combine(documents, "Synolor"))
            : (string.IsNullOrWhiteSpace(home) ? null : Path.Combine(home, "Synolor")));
        Add(userDataDir);
        return list;
    }

    /// <summary>
    /// DoNotVerify returns paths even for folders that do not exist, and Find skips missing ones.
    /// </summary>
    public static IReadOnlyList<string> DefaultFolders() => Folders(
        AppContext.BaseDirectory,
        Environment.GetEnvironmentVariable("APPIMAGE"),
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolderOption.DoNotVerify),
        // Only used on Windows.
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolderOption.DoNotVerify),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "Synolor"),
        OperatingSystem.IsWindows());

    public static bool LooksLikeRom(string path)
    {
        // The match is case-insensitive, so "GAME.SFC" matches.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".sfc" or ".smc";
    }

    public static RomSearchResult Find(IEnumerable<string> folders)
    {
        var rejected = new List<string>();
        foreach (var folder in folders)
        {
            string[] files;
            try
            {
                // A missing folder yields no files. IO and permission errors skip the folder
                // without adding any rejection.
                files = Directory.Exists(folder) ? Directory.GetFiles(folder) : [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            // Within a folder, candidates are tried in ordinal path order.
            foreach (var path in files
                .Where(LooksLikeRom)
                .Order(StringComparer.Ordinal))
            {
                if (IsSupportedRom(path))
                {
                    // Rejected holds only the files tried before the winner.
                    return new RomSearchResult(path, rejected);
                }
                rejected.Add(path);
            }
        }
        return new RomSearchResult(null, rejected);
    }

    /// <summary>Size-bounded, then loaded through the reference ROM
    /// import, which verifies it. Any failure of the load rejects the
    /// file.</summary>
    public static bool IsSupportedRom(string path)
    {
        // Exception types not listed below are not caught and propagate out of Find.
        try
        {
            // Size is checked before loading, so oversized files are never read. A file that
            // vanished meanwhile throws and is rejected.
            if (new FileInfo(path).Length > MaxRomBytes)
            {
                return false;
            }
            PackSetup.LoadReferenceRom(path);
            return true;
        }
        catch (Exception ex) when (ex is PackSetupException or IOException
            or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            return false;
        }
    }
}
