namespace Synolor.RomTools;

/// <summary>
/// The ending's screens (mode $0C, $04:9589), the counterpart of IntroScreens: the same Scene
/// record, each scene's set-up replayed on one shared memory.
/// </summary>
public static class EndingScreens
{
    /// <summary>
    /// The earth scene's BG1 maps as VRAM words: the first is the scene's own, the others are the
    /// ones the logic turns to (the game draws them as the layers "bg1-0C00" and on).
    /// </summary>
    public static readonly int[] EarthMaps = [0x0800, 0x0C00, 0x1000, 0x1400, 0x1800];

    /// <summary>
    /// The ending's scenes in set-up order (sub-steps 0, 5, 8 and 12 of the logic). The table of
    /// their load-routine ranges, palette programs and screen words is not read yet (no note in
    /// the code gives it), so the list is empty and the converter leaves the ending out.
    /// </summary>
    public static IReadOnlyList<IntroScreens.Scene> Scenes { get; } = [];

    /// <summary>
    /// Only the ship scene is drawn in mode 7 (its map built at $7F:C000 by $05:9089); the logic
    /// patches the ship's map there.
    /// </summary>
    public static bool IsMode7(IntroScreens.Scene scene) => scene.Name == "ship";

    /// <summary>
    /// Runs one scene's load routines on the shared memory, as IntroScreens.SetUp does for the
    /// intro's ordinary scenes.
    /// </summary>
    public static void SetUp(SnesRom rom, IntroScreens.Scene scene, LoadedMemory memory) =>
        LoadRoutines.Run(rom, LoadRoutines.Parse(rom, scene.Start, scene.End), memory);

    /// <summary>
    /// The ship's map patches as [entry, tile] pairs (patches 0/1 alternate by $0575, 2/3 by
    /// $05CC). Where they lie after the ship's set-up is not read yet, so this stops the
    /// conversion rather than write a guess.
    /// </summary>
    public static List<List<int[]>> ShipPatches(LoadedMemory memory) =>
        throw new InvalidDataException("the ending's ship patches are not read yet");
}
