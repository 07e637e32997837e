namespace Synolor.RomTools;

/// <summary>
/// Work RAM and video RAM images built up while running load routines.
/// </summary>
public sealed class LoadedMemory
{
    /// <summary>
    /// Only $7E and $7F are accepted; any other bank throws.
    /// </summary>
    public byte[] Wram(int bank) => bank switch
    {
        0x7E => Wram7E,
        0x7F => Wram7F,
        _ => throw new ArgumentOutOfRangeException(nameof(bank),
            $"${bank:X2} is not a work RAM bank"),
    };

    /// <summary>Work RAM $7E0000..$7EFFFF.</summary>
    public byte[] Wram7E { get; } = new byte[0x10000];
    /// <summary>Upper work RAM $7F0000..$7FFFFF.</summary>
    public byte[] Wram7F { get; } = new byte[0x10000];
    /// <summary>Video RAM image: $10000 bytes, low byte then high byte per word.</summary>
    public byte[] Vram { get; } = new byte[0x10000];
    /// <summary>One flag per Vram byte that marks it as written.</summary>
    public bool[] VramWritten { get; } = new bool[0x10000];
}

public static class IntroScreens
{
    public const int PilotListBlock = 0x07BED2;
    /// <summary>
    /// Offsets in upper work RAM. VRAM bytes taken from this window are zeroed and marked
    /// unwritten.
    /// </summary>
    public const int UnknownStart = 0xBD00, UnknownEnd = 0xC000;

    /// <summary>One pre-title scene: its load routine range, palette program, screen settings and frames to dump.</summary>
    public sealed record Scene(string Name, int Start, int End, int PaletteProgram,
        int Bg1Map, int Bg2Map, int Chr, int Main, int Sub, int MathControl,
        int Math, int[] DumpFrames);

    /// <summary>
    /// SetUp picks special handling by the names "clouds", "locket" and "pilot", so renaming one of
    /// these drops it.
    /// </summary>
    public static readonly Scene[] Scenes =
    [
        new("locket", 0x58311, 0x5840C, 0x0F76A, 0, 0x13, 0x42, 1, 0,  2, 0x21, [700, 960]),
        new("city",   0x5844B, 0x584F5, 0x0F773, 0, 0x13, 0x22, 1, 2,  2, 0xC1, [1200, 1440]),
        new("city2",  0x5853D, 0x585EB, 0x0F77C, 0, 0x13, 0x22, 3, 0,  0, 0x00, [1800, 2400]),
        new("planet", 0x586AA, 0x587CA, 0x0F785, 3, 0x13, 0x42, 1, 0x10, 2, 0x21, [2810, 3000, 3360, 4080]),
        new("hand",   0x589B5, 0x58A7D, 0x0F78E, 3, 0x13, 0x22, 0x13, 0, 0, 0x00, [4700, 4800]),
        new("pilot",  0x58AEA, 0x58BEC, 0x0F797, 3, 0x13, 0x42, 1, 0,  2, 0x21, [5100, 5760]),
        new("clouds", 0x58C34, 0x58CF4, 0x0F7A4, 3, 0x13, 0x42, 0x10, 1, 2, 0x70, [5990, 6240, 6480]),
    ];

    /// <summary>VRAM word ranges the locket scene clears before loading.</summary>
    public static readonly (int Start, int Count)[] LocketClears =
        [(0x0000, 0x2001), (0x5800, 0x801)];

    /// <summary>
    /// Logo-screen memory with all of VRAM marked written and the title's
    /// LZ blocks staged in upper work RAM at $8000.
    /// </summary>
    public static LoadedMemory StartMemory(SnesRom rom)
    {
        LoadedMemory memory = LogoScreen.Memory(rom);
        // Everything the logo screen left in VRAM counts as written.
        Array.Fill(memory.VramWritten, true);
        // Both blocks land at $7F8000, capped at $8000 bytes; where they overlap, the second
        // overwrites the first.
        foreach (int source in new[] { 0x1CCC21, 0x1CD6C8 }) {
            byte[] data = Lz.Decompress(rom, source >> 16, source & 0xFFFF).Data;
            Array.Copy(data, 0, memory.Wram7F, 0x8000, Math.Min(data.Length, 0x8000));
        }
        return memory;
    }

    /// <summary>
    /// Runs one scene's load routines on the loaded memory. The cloud scene
    /// builds its map and copies it straight into VRAM; the locket scene
    /// first clears its VRAM ranges; the pilot scene afterwards stages its
    /// list block in upper work RAM.
    /// </summary>
    public static void SetUp(SnesRom rom, Scene scene, LoadedMemory memory)
    {
        if (scene.Name == "clouds") {
            BuildCloudMap(memory);
            // Word i takes its high byte from $7F8000+i and its low byte from the map at
            // $7FC000+i, filling VRAM words 0..$3FFF.
            for (int i = 0; i < 0x4000; i++) {
                memory.Vram[2 * i + 1] = memory.Wram7F[0x8000 + i];
                memory.Vram[2 * i] = memory.Wram7F[0xC000 + i];
                memory.VramWritten[2 * i] = memory.VramWritten[2 * i + 1] = true;
                int source = 0x8000 + i;
                // Only words $3D00..$3FFF draw high bytes from this window.
                if (source is >= UnknownStart and < UnknownEnd)
                    memory.Vram[2 * i + 1] = 0x00;
                // Overrides the flag set above for those high bytes only.
                memory.VramWritten[2 * i + 1] = source is not (>= UnknownStart and < UnknownEnd);
            }
            // The cloud scene never runs its load routines.
            return;
        }
        // Cleared before the routines run, so their uploads overwrite the zeroes; (0, $2001)
        // covers words 0..$2000 inclusive.
        if (scene.Name == "locket")
            foreach (var (start, count) in LocketClears)
                for (int i = 0; i < count; i++) {
                    int address = (2 * (start + i)) & 0xFFFF;
                    memory.Vram[address] = 0x00;
                    memory.Vram[(address + 1) & 0xFFFF] = 0x00;
                    memory.VramWritten[address] =
                        memory.VramWritten[(address + 1) & 0xFFFF] = true;
                }
        var steps = LoadRoutines.Parse(rom, scene.Start, scene.End);
        LoadRoutines.Run(rom, steps, memory);
        // Bytes uploaded from the unknown $7FBD00..$7FBFFF window are left
        // cleared and unwritten.
        foreach (var upload in steps.OfType<LoadRoutines.Upload>()
                     .Where(upload => upload.SourceBank == 0x7F)) {
            for (int i = 0; i < upload.ByteCount; i++) {
                int source = upload.Source + i;
                if (source is >= UnknownStart and < UnknownEnd) {
                    // This pass runs after the routines, so it undoes their writes to these bytes;
                    // the address wraps at $10000.
                    int address = (upload.VramWord * 2 + i) & 0xFFFF;
                    memory.Vram[address] = 0x00;
                    memory.VramWritten[address] = false;
                }
            }
        }
        // Staged only after the routines ran, so their reads of $7F8000 still see the earlier
        // contents.
        if (scene.Name == "pilot") {
            byte[] list = RingLz.Decompress(rom, PilotListBlock >> 16,
                PilotListBlock & 0xFFFF).Data;
            Array.Copy(list, 0, memory.Wram7F, 0x8000, Math.Min(list.Length, 0x8000));
        }
    }

    /// <summary>
    /// Count little-endian words from a long address (bank in bits 16-23): the colour and matrix
    /// tables. $13:88E4 with 4 reads $88E4-$88EB.
    /// </summary>
    public static List<int> Words(SnesRom rom, int address, int count) =>
        Enumerable.Range(0, count).Select(i => rom.Word(address >> 16, (address & 0xFFFF) + 2 * i)).ToList();

    /// <summary>
    /// Builds the cloud scene's map in upper work RAM from the cell indices
    /// and cell graphics staged in work RAM $7E.
    /// </summary>
    public static void BuildCloudMap(LoadedMemory memory)
    {
        byte[] wram7E = memory.Wram7E;
        byte[] wram = memory.Wram7F;
        int source = 0;
        int firstRows = 0xC000;
        // Four bands of $1000 bytes fill $7FC000..$7FFFFF, the $4000 bytes the cloud scene copies
        // as VRAM low bytes. A map line is $80 bytes wide.
        for (int g = 0; g < 4; g++) {
            for (int p = 0; p < 4; p++) {
                int destination = firstRows + 0x20 * p;
                for (int r = 0; r < 8; r++) {
                    for (int q = 0; q < 8; q++) {
                        // Indices sit in every other byte; index 3 selects the graphic at $7EB060,
                        // whose even bytes form 4 rows of 4 map bytes.
                        int graphic = 0xB000 + 0x20 * wram7E[0x8000 + source];
                        for (int j = 0; j < 4; j++)
                            for (int i = 0; i < 4; i++)
                                wram[(destination + 0x80 * j + i) & 0xFFFF] =
                                    wram7E[(graphic + 2 * i + 8 * j) & 0xFFFF];
                        source += 2; destination += 4;
                    }
                    // With the 8 cells' 32 bytes this makes $200, four map lines, the height of
                    // one cell.
                    destination += 0x1E0;
                }
            }
            firstRows += 0x1000;
            // Each band reads $200 bytes of indices ($100 cells) and skips the next $200.
            source += 0x200;
        }
    }
}
