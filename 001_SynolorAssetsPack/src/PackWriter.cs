/*
 * Writes pack files under a root directory while recording each relative path. Finish then hashes
 * every recorded file and writes manifest.json with those hashes and the skipped items in ordinal
 * order. The constructor leaves the root empty, and only files written through WriteBytes or its
 * JSON and PNG wrappers end up in the manifest, so Finish must be the last call.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Synolor.Assets.Png;

namespace Synolor.Assets.Pack;

/// <summary>
/// Builds a pack in its target directory, then writes a verified
/// manifest. Nothing is listed that isn't on disk.
/// </summary>
public sealed class PackWriter
{
    private readonly string _root;
    /// <summary>
    /// Holds paths in '/' form, in the order they were written. A path written twice appears twice
    /// here, but Finish keeps only one hash for it.
    /// </summary>
    private readonly List<string> _files = new();
    private readonly List<SkippedItem> _skipped = new();

    public PackWriter(string root)
    {
        _root = root;
        // An existing root is replaced only if it holds manifest.json or is empty.
        if (Directory.Exists(root))
        {
            // Never clear a directory that is not a pack: a mistyped
            // output path would otherwise delete it.
            if (!File.Exists(Path.Combine(root, "manifest.json"))
                && Directory.EnumerateFileSystemEntries(root).Any())
                throw new IOException(root + " exists and is not a pack (no manifest.json"
                                       + "); refusing to replace it.");
            // An existing pack, or an empty directory, is deleted recursively.
            Directory.Delete(root, true);
        }
        Directory.CreateDirectory(root);
    }

    /// <summary>
    /// The JSON gets '\n' line endings and a final newline, so the bytes, and their hash, do not
    /// depend on the platform's line endings.
    /// </summary>
    public void WriteJson<T>(string relative, T value)
        => WriteBytes(relative, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Pack.Json)
                                                                      .ReplaceLineEndings("\n") + "\n"));

    public void WritePng(string relative, PngImage image)
        => WriteBytes(relative, PngCodec.Encode(image));

    public void Skip(string item, string reason) => _skipped.Add(new SkippedItem(item, reason));

    public void WriteBytes(string relative, byte[] bytes)
    {
        // Rejects backslashes, ".." segments and rooted paths, so every written file stays under
        // _root and keeps the '/' form the manifest uses.
        if (relative.Contains('\\') || relative.Split('/').Contains("..") || Path.IsPathRooted(relative))
            throw new ArgumentException("Pack paths use '/' and stay inside the pack: " + relative);
        var full = Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
        _files.Add(relative);
    }

    public Manifest Finish(string generator, string sourceRomSha1)
    {
        // Ordinal ordering makes the manifest list files in the same order on every run and
        // culture.
        var hashes = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in _files)
            hashes[file] = Pack.Sha256(Path.Combine(_root, file.Replace('/', Path.DirectorySeparatorChar)));
        var manifest = new Manifest(
            "synolor-pack", Manifest.CurrentVersion, generator, sourceRomSha1, Rom: false, hashes,
            _skipped.OrderBy(s => s.Item, StringComparer.Ordinal).ToList());
        // The manifest is written after the hashes are computed, so it never lists itself.
        WriteManifest(manifest);
        return manifest;
    }

    private void WriteManifest(Manifest manifest)
    {
        var path = Path.Combine(_root, "manifest.json");
        File.WriteAllBytes(path, Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(manifest, Pack.Json).ReplaceLineEndings("\n") + "\n"));
    }
}
