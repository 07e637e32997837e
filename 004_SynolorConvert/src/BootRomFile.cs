using System.Security.Cryptography;

namespace Synolor.Convert;

/// <summary>
/// The SNES sound chip's own boot ROM (the 64-byte code the chip runs at reset).
/// It ships in the repository (tools/boot-rom/spc-boot.bin); it can be dumped again
/// with tools/mesen/dump-spc-boot.lua.
/// </summary>
public static class BootRomFile
{
    public const string FileName = "spc-boot.bin";
    public const string EnvironmentVariable = "SYNOLOR_SPC_BOOT";
    public const int Length = 64;
    /// <summary>
    /// This must stay lowercase, because the check compares it exactly against ToHexStringLower.
    /// </summary>
    public const string Sha256 = "c95f88b299030d5afa55b1031e2b5ef2dff650c4b4e6bb6f8b1359436521278f";

    /// <summary>Where to look, most apt first: an explicit path, the environment variable,
    /// the ROM's folder (a bundled release), the current directory and the program's folder,
    /// walking up, and the per-user app data folder.</summary>
    public static IEnumerable<string> Candidates(string? explicitPath, string? romPath)
    {
        // The explicit and environment paths are yielded without checking that they exist. Load
        // skips missing ones.
        if (!string.IsNullOrWhiteSpace(explicitPath)) yield return explicitPath;
        var environment = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(environment)) yield return environment;
        if (!string.IsNullOrWhiteSpace(romPath))
            yield return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(romPath)) ?? ".", FileName);
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            // Each start is walked up to the filesystem root, with two spots per level. A
            // directory may be yielded twice when both starts coincide, and Load stops at the
            // first that exists.
            for (DirectoryInfo? dir = new(start); dir is not null; dir = dir.Parent)
            {
                yield return Path.Combine(dir.FullName, "tools", "boot-rom", FileName);
                yield return Path.Combine(dir.FullName, "Mesen", FileName);
            }
        }
        // DoNotVerify returns the path even when the folder does not exist yet.
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "Synolor", FileName);
    }

    /// <summary>The verified dump: the first candidate that exists must be the real one (a wrong
    /// file at the nearest candidate is an error, not a reason to keep looking elsewhere).</summary>
    public static byte[] Load(string? explicitPath = null, string? romPath = null)
    {
        string? first = null;
        foreach (var candidate in Candidates(explicitPath, romPath))
        {
            // The search stops at the first file that exists. A wrong file there fails in Check
            // instead of falling through to later candidates.
            if (!File.Exists(candidate)) continue;
            first = candidate;
            break;
        }
        if (first is null)
            throw new PackSetupException("The sound chip's boot ROM dump (spc-boot.bin, 64 bytes) was not found " +
                "(the repository ships it in tools/boot-rom/). If your copy lacks it, make it once with " +
                "tools/mesen/dump-spc-boot.lua in Mesen2, then put it next to your ROM, or give its path with " +
                "--spc-boot or " + EnvironmentVariable + ".");
        return Check(File.ReadAllBytes(first), first);
    }

    /// <summary>The bytes, when they are the chip's dump.</summary>
    public static byte[] Check(byte[] bytes, string name = "the boot ROM")
    {
        // Length is checked first, so a wrong size is reported as a size and not as a checksum.
        if (bytes.Length != Length)
            throw new PackSetupException($"{name}: {bytes.Length} bytes; the boot ROM dump has {Length}.");
        if (System.Convert.ToHexStringLower(SHA256.HashData(bytes)) != Sha256)
            throw new PackSetupException(name + " is not the SNES sound chip's boot ROM (checksum differs); " +
                "dump it again with tools/mesen/dump-spc-boot.lua.");
        return bytes;
    }
}
