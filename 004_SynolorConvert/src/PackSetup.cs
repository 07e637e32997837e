using Synolor.Assets.Pack;
using Synolor.RomTools;

namespace Synolor.Convert;

/// <summary>
/// Everything a front end (the command-line tool, the player plugin) needs to put a ROM behind
/// the game: where asset packs live, which one is the reference build for the supported ROM,
/// and how one is built from a legally dumped ROM -- always a fresh build in a temporary folder
/// that replaces the old pack only after it validates, so a failed build never
/// leaves a half-written pack behind.
/// </summary>
public static class PackSetup
{
    /// <summary>The per-user default: where a build from a supported ROM goes, and what a front
    /// end looks at when no pack is found anywhere else. User-level (not install-level) so the
    /// plugin's install folder stays read-only.</summary>
    public static string DefaultUserPackDir => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Synolor", "pack");

    /// <summary>Whether the folder holds a pack (its manifest is there).</summary>
    public static bool IsPack(string? dir) => dir is not null && File.Exists(Path.Combine(dir, "manifest.json"));

    /// <summary>The first usable pack among this order: the front end's --pack, the per-user
    /// default, the reference build inside a source checkout (pack/). Null when there is none.</summary>
    public static string? Resolve(string? cliPack, string userPackDir, string? repoPack)
        => new[] { cliPack, userPackDir, repoPack }.FirstOrDefault(IsPack);

    /// <summary>Why a pack cannot drive the game right now, in the plain words a front end shows --
    /// null when it can: an older build, simply.</summary>
    public static string? OutdatedMessage(string packDir)
    {
        try
        {
            // Sound() reads past the manifest, which is where an outdated pack throws.
            Pack.Load(packDir).Sound();
            return null;
        }
        catch (OutdatedPackException error)
        {
            return error.Message + " (" + packDir + ")";
        }
        catch (InvalidDataException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>The supported game's ROM: an existing file whose contents are it. Rom hacks and
    /// other regions are not supported.</summary>
    public static SnesRom LoadReferenceRom(string romPath)
    {
        if (!File.Exists(romPath)) throw new PackSetupException("ROM file not found: " + romPath);
        SnesRom rom;
        try { rom = SnesRom.Load(romPath); }
        catch (InvalidDataException error) { throw new PackSetupException(romPath + ": " + error.Message); }

        return CheckReference(rom, romPath);
    }

    /// <summary>The reference build of an already-loaded ROM (LoadReferenceRom with the file
    /// reading already done, as a front end holds it in memory).</summary>
    public static SnesRom CheckReference(SnesRom rom, string name = "the ROM")
    {
        if (!rom.IsReference)
            throw new PackSetupException($"{name} is not the supported version of Synolor (SNES, USA). Its SHA-1 is {rom.Sha1}; " +
                "the game needs 5ef7d869547a47cfb73402151330140a83ffed45. Other regions and patched or hacked ROMs are not supported.");
        return rom;
    }

    /// <summary>Builds the pack from a supported ROM to <paramref name="packDir"/> -- never writing
    /// there directly, moving in only what was built and validated, so once this returns normally
    /// the folder holds a complete pack and a failing build leaves any existing one untouched.</summary>
    public static void Build(SnesRom rom, string packDir, Action<string>? log = null, byte[]? bootRom = null)
    {
        // Checked again because any loaded ROM can be passed to this public method.
        CheckReference(rom);
        var parent = Path.GetDirectoryName(Path.GetFullPath(packDir))!;
        Directory.CreateDirectory(parent);
        // Staging sits in the same parent so that the Directory.Move calls below stay on one
        // volume. Directory.Move throws across volumes. The GUID keeps it apart from leftover or
        // concurrent builds.
        var staging = Path.Combine(parent, ".pack-build-" + Guid.NewGuid().ToString("N"));
        try
        {
            log?.Invoke("Building the asset pack from your ROM (once)...");
            BasePackConverter.Convert(rom, staging, bootRom);
            log?.Invoke("Checking the new pack...");
            var problems = PackValidator.Validate(staging);
            if (problems.Count > 0)
                throw new PackSetupException("The built pack failed validation: " + string.Join("; ", problems.Take(3)));
            // The old pack is moved aside, not deleted, so it can be put back if the swap fails.
            var old = Directory.Exists(packDir) ? Path.Combine(parent, ".pack-old-" + Guid.NewGuid().ToString("N")) : null;
            if (old is not null)
                Directory.Move(packDir, old);
            try
            {
                Directory.Move(staging, packDir);
            }
            catch
            {
                // Restore the old pack, then rethrow the original error.
                if (old is not null)
                    Directory.Move(old, packDir);
                throw;
            }
            // The old copy is removed only once the new pack is in place.
            if (old is not null)
                Directory.Delete(old, true);
            log?.Invoke("Pack ready: " + packDir);
        }
        finally
        {
            // After a successful move staging no longer exists. On any failure the partial build
            // is removed here.
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
        }
    }
}

/// <summary>A plain, user-displayable reason the pack cannot be built here (and building it
/// again is the fix: front ends catch this and show the message as is).</summary>
public sealed class PackSetupException(string message) : Exception(message);
