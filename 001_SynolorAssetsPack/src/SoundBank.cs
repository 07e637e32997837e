using System.Text.Json;

namespace Synolor.Assets.Pack;

/// <summary>
/// The sound in the pack: the piece images, the named sets that place
/// them in the sound memory, and the boot ROM.
///
/// A caller asks for a named set and writes the pieces the set names at
/// the addresses the set gives them.
/// </summary>
public sealed class SoundBank
{
    /// <summary>The length of the boot ROM in bytes.</summary>
    public const int BootRomLength = 64;

    /// <summary>The piece images, by name.</summary>
    private readonly Dictionary<string, byte[]> _pieces;

    public SoundFile File { get; }

    /// <summary>The boot ROM image.</summary>
    public byte[] BootRom { get; }

    private SoundBank(SoundFile file, Dictionary<string, byte[]> pieces, byte[] bootRom)
    {
        File = file;
        _pieces = pieces;
        BootRom = bootRom;
    }

    /// <summary>
    /// Checks the whole file before returning, so Set and WriteSet can look up sets and pieces
    /// without further checks. A missing boot ROM means an outdated pack; any other mismatch means
    /// invalid data.
    /// </summary>
    public static SoundBank Load(Pack pack)
    {
        var file = pack.ReadJson<SoundFile>("sound.json");

        if (file.BootRom == null || !pack.Manifest.Files.ContainsKey(file.BootRom))
        {
            throw new OutdatedPackException(
                "This asset pack has no sound boot ROM: it was built by an older version. "
                + "Rebuild your pack (delete it and let the game build it again from your ROM, "
                + "or run Synolor.Convert).");
        }

        var bootRom = System.IO.File.ReadAllBytes(pack.FullPath(file.BootRom));

        // The length must be exactly 64 bytes; a shorter or a longer image is rejected.
        if (bootRom.Length != BootRomLength)
        {
            throw new InvalidDataException(
                $"{file.BootRom}: {bootRom.Length} bytes, the boot ROM has {BootRomLength}.");
        }

        var pieces = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        foreach (var piece in file.Pieces)
        {
            var data = System.IO.File.ReadAllBytes(pack.FullPath(piece.File));

            if (data.Length != piece.Length)
            {
                throw new InvalidDataException(
                    $"{piece.File}: {data.Length} bytes, sound.json says {piece.Length}.");
            }

            // Names compare case-sensitively, and a repeated piece name makes Add throw
            // ArgumentException.
            pieces.Add(piece.Name, data);
        }

        foreach (var (set, entries) in file.Sets)
        {
            foreach (var entry in entries)
            {
                if (!pieces.TryGetValue(entry.Piece, out var data))
                {
                    throw new InvalidDataException(
                        $"sound set {set}: no piece {entry.Piece}.");
                }

                // A piece may end exactly at the top: 256 bytes at $FF00 pass, but at $FF01 they
                // fail. This keeps WriteSet inside a 64 KB memory.
                if (entry.Destination < 0 || entry.Destination + data.Length > 0x10000)
                {
                    throw new InvalidDataException(
                        $"sound set {set}: piece {entry.Piece} at ${entry.Destination:X4} "
                        + "runs past the 64 KB memory.");
                }
            }
        }

        if (!file.Sets.ContainsKey(file.BootSet))
        {
            throw new InvalidDataException(
                "sound.json: boot set " + file.BootSet + " is not a set.");
        }

        // Every set that a stage, script or song entry names must exist, so callers can pass those
        // names straight to Set.
        foreach (var name in file.Stages.Select(s => s.Set)
            .Concat(file.Script.Select(s => s.Set))
            .Concat(file.Songs.Select(s => s.Set)))
        {
            if (!file.Sets.ContainsKey(name))
            {
                throw new InvalidDataException(
                    "sound.json: a table names " + name + ", which is not a set.");
            }
        }

        return new SoundBank(file, pieces, bootRom);
    }

    /// <summary>Every set the pack has, by name.</summary>
    public IEnumerable<string> SetNames => File.Sets.Keys;

    public bool HasSet(string name) => File.Sets.ContainsKey(name);

    /// <summary>
    /// One block of a set: a piece's data and the address it goes to.
    /// </summary>
    public sealed record Block(int Destination, byte[] Data);

    public List<Block> Set(string name) =>
        File.Sets[name]
            .Select(entry => new Block(entry.Destination, _pieces[entry.Piece]))
            .ToList();

    /// <summary>
    /// Copies one set into the 64 KB sound memory, marking the bytes written
    /// when a mask is given.
    /// </summary>
    public void WriteSet(string name, byte[] memory, bool[]? written = null)
    {
        // Blocks are written in the set's order, so where two overlap, the later one wins.
        foreach (var block in Set(name))
        {
            block.Data.CopyTo(memory, block.Destination);

            if (written != null)
            {
                // The mask must be at least as long as the addresses written, or Array.Fill
                // throws.
                Array.Fill(written, true, block.Destination, block.Data.Length);
            }
        }
    }
}
