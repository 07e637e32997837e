using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Synolor.Assets.Pack;

/// <summary>
/// A resource pack on disk: <i>manifest.json</i> next to the files it names.
///
/// Every path in the manifest is resolved relative to the pack's own directory — a pack
/// never embeds a build-machine path, so the same files build the same pack anywhere.
/// </summary>
public sealed class Pack
{
    public string Root { get; }
    public Manifest Manifest { get; }

    private Pack(string root, Manifest manifest)
    {
        Root = root;
        Manifest = manifest;
    }

    public static Pack Load(string root)
    {
        // A directory without manifest.json is rejected before anything else is read.
        var manifestPath = Path.Combine(root, "manifest.json");
        if (!File.Exists(manifestPath)) throw new FileNotFoundException("No manifest.json in " + root + "; not a pack.", manifestPath);

        // JSON that is just null deserializes to null, and that is turned into an error here.
        var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath), Json) ?? throw new InvalidDataException("manifest.json is empty.");
        // Format is checked before version, so a file that is not a pack reports its format rather
        // than its version.
        if (manifest.Format != "synolor-pack") throw new InvalidDataException($"manifest.json format is '{manifest.Format}', expected 'synolor-pack'.");
        if (manifest.Version != Manifest.CurrentVersion) throw new InvalidDataException($"Pack version {manifest.Version} is not supported (this build reads 1).");
        return new Pack(root, manifest);
    }

    /// <summary>
    /// A manifest path, checked: it must be relative and stay inside the pack. Without this a hand-edited
    /// or compromised manifest could reach an arbitrary file on the build machine.
    /// </summary>
    public string FullPath(string relative)
    {
        // Splits on both separator styles, so a ".." segment is caught in either, e.g.
        // "stages/../../x" is refused.
        if (Path.IsPathRooted(relative) || relative.Split('/', '\\').Contains(".."))
            throw new InvalidDataException($"Pack path '{relative}' must be relative and stay inside the pack.");
        // Manifests use '/', which is converted for the host OS here.
        return Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Every reader below goes through FullPath, so stage names and manifest references put into
    /// paths are checked too.
    /// </summary>
    public T ReadJson<T>(string relative)
        => JsonSerializer.Deserialize<T>(File.ReadAllText(FullPath(relative)), Json)
            ?? throw new InvalidDataException($"{relative} is empty.");

    public Png.PngImage ReadPng(string relative) => Png.PngCodec.Load(FullPath(relative));

    // --- one stage's overlay ---------------------------------------------

    /// <summary>Every file is named relative to the stage's <i>directory</i>, not to the pack.</summary>
    public StageFile Stage(string name) => ReadJson<StageFile>($"stages/{name}/stage.json");

    /// <summary>Whether a stage has a stage.json.</summary>
    public bool StageExists(string name) => File.Exists(FullPath($"stages/{name}/stage.json"));

    /// <summary>A 3-plane stage's background. <see langword="null"/> when the stage has none.</summary>
    public ScrollFile? Scroll(string stage, StageFile file)
        => file.Scroll is not null && file.View != "side" ? ReadJson<ScrollFile>($"stages/{stage}/{file.Scroll}") : null;

    /// <summary>
    /// A side-view stage's whole background. <see langword="null"/> for a 3-plane stage — that one
    /// has no such file, and must not be read as if it did.
    /// </summary>
    public SideScrollFile? SideScroll(string stage, StageFile file)
        => file.Scroll is not null && file.View == "side" ? ReadJson<SideScrollFile>($"stages/{stage}/{file.Scroll}") : null;
    /// <summary>
    /// Null when the stage names no ground file.
    /// </summary>
    public GroundFile? Ground(string stage, StageFile file)
        => file.Ground is not null ? ReadJson<GroundFile>($"stages/{stage}/{file.Ground}") : null;

    /// <summary>A stage with no <c>sprites</c> reference uses the pack's own sprites.json.</summary>
    public SpritesFile Sprites(string stage, StageFile file)
        => ReadJson<SpritesFile>(file.Sprites is null ? "sprites.json" : $"stages/{stage}/{file.Sprites}");

    /// <summary>A stage's third plane. <see langword="null"/> when there is none.</summary>
    public Bg3File? Bg3(string stage, StageFile file)
        => file.Bg3 is not null ? ReadJson<Bg3File>($"stages/{stage}/{file.Bg3}") : null;

    /// <summary>
    /// Null when the pack has no table. A file that exists but does not parse is <i>not</i> simply absent — that
    /// throws, same as every other file here.
    /// </summary>
    public ObjectTablesFile? Tables() => File.Exists(FullPath("tables.json")) ? ReadJson<ObjectTablesFile>("tables.json") : null;

    /// <summary>Null for a pack with no foes.</summary>
    public EnemiesFile? Enemies() => File.Exists(FullPath("enemies.json")) ? ReadJson<EnemiesFile>("enemies.json") : null;
    /// <summary>
    /// Optional like Tables: null only when the file is missing.
    /// </summary>
    public HudFile? Hud() => File.Exists(FullPath("hud.json")) ? ReadJson<HudFile>("hud.json") : null;
    /// <summary>
    /// Unlike the optional files, these must exist; reading a missing one throws.
    /// </summary>
    public ScreenFile Screen(string name) => ReadJson<ScreenFile>($"screens/{name}/screen.json");
    public WeaponSelectionFile WeaponSelection() => ReadJson<WeaponSelectionFile>("screens/weapon/selection.json");
    public ContinueCountdownFile ContinueCountdown() => ReadJson<ContinueCountdownFile>("screens/continue/countdown.json");

    /// <summary>Null for a pack with no logo screen.</summary>
    public LogoFile? Logo() => File.Exists(FullPath("screens/logo/logo.json")) ? ReadJson<LogoFile>("screens/logo/logo.json") : null;
    /// <summary>
    /// Optional screens: a missing file gives null, a broken one throws.
    /// </summary>
    public TitleFlyInFile? TitleFlyIn() => File.Exists(FullPath("screens/title/flyin.json")) ? ReadJson<TitleFlyInFile>("screens/title/flyin.json") : null;
    public DemosFile? Demos() => File.Exists(FullPath("screens/demo/demos.json")) ? ReadJson<DemosFile>("screens/demo/demos.json") : null;
    public IntroFile? Intro() => File.Exists(FullPath("screens/intro/intro.json")) ? ReadJson<IntroFile>("screens/intro/intro.json") : null;
    public EndingFile? Ending() => File.Exists(FullPath("screens/ending/ending.json")) ? ReadJson<EndingFile>("screens/ending/ending.json") : null;

    /// <summary>Null when the pack has none.</summary>
    public TextsFile? Texts() => File.Exists(FullPath("texts.json")) ? ReadJson<TextsFile>("texts.json") : null;

    /// <summary>Null for a pack with no sound.</summary>
    public SoundBank? Sound() => File.Exists(FullPath("sound.json")) ? SoundBank.Load(this) : null;

    /// <summary>A stage layer: the grid built from its map and metatiles.</summary>
    public StageGrid Layer(string stage, StageLayerInfo layer)
        => StageGrid.From(ReadJson<TiledMap>($"stages/{stage}/{layer.Map}"), ReadJson<MetatileFile>($"stages/{stage}/{layer.Metatiles}"));

    /// <summary>
    /// Lower-case hex of the file's SHA-256, computed over the whole file read into memory.
    /// </summary>
    public static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>Camel-cased and indented.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
}
