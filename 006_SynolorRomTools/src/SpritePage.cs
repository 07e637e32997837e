namespace Synolor.RomTools;

/// The 8 KB page of sprite tiles a stage builds from several compressed
/// blocks: the player ship, every equipped weapon's tile set from the weapon
/// table of its view, the shared runs, the explosion and the current enemy
/// frame. A weapon slot that is not equipped is never touched.
public static class SpritePage
{
    /// The two weapon tables: the top view and the side view.
    public const int TopViewWeaponTable = 0x18760;
    public const int SideViewWeaponTable = 0x1873F;

    public const int WeaponIds = 12;
    /// <summary>
    /// Used both as tiles per weapon and as bytes per tile, so slot n's set starts at byte (n + 1)
    /// × 32 × 32: slot 0 at 0x400, slot 2 at 0xC00.
    /// </summary>
    public const int TilesPerWeapon = 32;      // $0400 bytes

    /// The explosion tiles: a compressed block whose first 30 tiles land at
    /// tile 226 of the page.
    public const int ExplosionTilesBlock = 0xA8C6A;
    public const int ExplosionTilesFirst = 226;
    public const int ExplosionTilesCount = 30;

    /// One weapon's tile set, decompressed from the block its table entry
    /// points at. Empty when the entry is 0.
    public static byte[] WeaponTiles(SnesRom rom, int id, bool sideView = false)
    {
        int block = WeaponBlock(rom, id, sideView);
        return block == 0 ? [] : Lz.Decompress(rom, block >> 16, block & 0xFFFF).Data;
    }

    /// The 24-bit block address in one weapon's entry of the top- or
    /// side-view table; 0 on an entry without graphics.
    public static int WeaponBlock(SnesRom rom, int id, bool sideView = false)
    {
        // Only the low 16 bits are kept, and the table is always read from bank 1.
        int entry = (sideView ? SideViewWeaponTable : TopViewWeaponTable) & 0xFFFF;
        // Entries are three little-endian bytes and ids start at 1, so id 3 reads entry + 6, + 7
        // and + 8.
        return rom.Byte(1, entry + 3 * (id - 1))
             | rom.Byte(1, entry + 3 * (id - 1) + 1) << 8
             | rom.Byte(1, entry + 3 * (id - 1) + 2) << 16;
    }

    /// The two tile runs copied out of the shared block after the weapons:
    /// source offset, destination tile and tile count.
    public static readonly (int Source, int Dest, int Tiles)[] Stage1Uploads =
    [
        (0x1000, 0x80, 8),
        (0x1200, 0x90, 8),
    ];

    /// Stage 1: the player ship, each equipped weapon, the shared runs, the
    /// explosion and the enemy frame.
    public static byte[] Stage1(SnesRom rom, IReadOnlyList<int> loadout,
                                int shipFrame, int enemyFrame = 0)
    {
        byte[] page = new byte[0x2000];

        byte[] source = ShipGraphics.Stage1Source(rom);
        int[] frames = ShipGraphics.FrameOffsets(rom);
        byte[] parts = ShipGraphics.Tiles(source, frames, 1);
        ShipGraphics.Tiles(source, frames, shipFrame, parts)
            .CopyTo(page, 0);
        for (int slot = 0; slot < 3; slot++)
            if (loadout[slot] != 0)
                WeaponTiles(rom, loadout[slot])
                    .CopyTo(page, (slot + 1) * TilesPerWeapon * TilesPerWeapon);

        byte[] run = Lz.Decompress(rom, 0x0C, 0xEC88).Data;
        foreach (var (source0, destination, tiles) in Stage1Uploads)
            run.AsSpan(source0, tiles * TilesPerWeapon)
               .CopyTo(page.AsSpan(destination * TilesPerWeapon));
        // This is ExplosionTilesBlock: 960 bytes are 30 tiles of 32 bytes, and 0x1C40 is tile 226.
        Lz.Decompress(rom, 0x0A, 0x8C6A).Data.AsSpan(0, 960)
           .CopyTo(page.AsSpan(0x1C40));

        // Each frame is 1152 bytes. The first 1088 end at 0x1C40, where the explosion starts. The
        // last 64 land on tiles 240 and 241, inside the explosion's range, so this copy must come
        // after it.
        Span<byte> enemy = EnemyGraphics.Stage1Cycle(rom).AsSpan(enemyFrame * EnemyGraphics.FrameBytes, EnemyGraphics.FrameBytes);
        enemy[..1088].CopyTo(page.AsSpan(0x1800));
        enemy[1088..].CopyTo(page.AsSpan(0x1E00));
        return page;
    }

    /// Stage 2, side view: the stage 1 page with the side-view ship, the
    /// side-view weapons and the shared runs from its own block.
    public static byte[] Stage2(SnesRom rom, IReadOnlyList<int> loadout,
                                int shipFrame, int enemyFrame = 0)
    {
        // Starts from the stage 1 page with no weapons and ship frame 0, which keeps its explosion
        // and enemy frame. The ship, weapons and shared runs are then written over it.
        byte[] page = Stage1(rom, new int[3], 0, enemyFrame);
        byte[] ships = ShipGraphics.Stage2Source(rom);
        int[] frames = ShipGraphics.FrameOffsets(rom);
        byte[] parts = ShipGraphics.Tiles(ships, frames, 1);
        ShipGraphics.Tiles(ships, frames, shipFrame, parts)
            .CopyTo(page, 0);
        for (int slot = 0; slot < 3; slot++)
            if (loadout[slot] != 0)
                WeaponTiles(rom, loadout[slot], sideView: true)
                    .CopyTo(page, (slot + 1) * TilesPerWeapon * TilesPerWeapon);
        byte[] run = Lz.Decompress(rom, 0x0A, 0xF65A).Data;
        foreach (var (source, destination, tiles) in Stage1Uploads)
            run.AsSpan(source, tiles * TilesPerWeapon)
                   .CopyTo(page.AsSpan(destination * TilesPerWeapon));
        return page;
    }
}
