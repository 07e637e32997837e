using Synolor.RomTools;

namespace Synolor.Tests;

/// <summary>The RomTools readers the converter calls, on made-up bytes (no ROM checks involved).</summary>
public class RomToolsTests
{
    // 32 LoROM banks of zeros; Put writes bytes at a bank:address.
    static byte[] NewImage() => new byte[0x20 * 0x8000];
    static void Put(byte[] image, int bank, int address, params byte[] bytes)
        => bytes.CopyTo(image, SnesRom.Offset(bank, address));

    [Fact]
    public void LzDecodesLiteralsAShortCopyAndTheEndMarker()
    {
        // Flags 1 1 | 0 0 1 1 (copy 5 from 2 back) | 0 1 with length 0 and byte 0: the end.
        var result = Lz.Decompress(new byte[] { 0xCD, 0x41, 0x42, 0xFE, 0x00, 0x00, 0x00 }, 0);
        Assert.Equal("ABABABA"u8.ToArray(), result.Data);
        Assert.Equal(7, result.CompressedLength);
    }

    [Fact]
    public void LzRefusesACopyFromBeforeItsStart()
    {
        var error = Assert.Throws<InvalidDataException>(() => Lz.Decompress(new byte[] { 0x00, 0xFF }, 0));
        Assert.Contains("copies from before its start", error.Message);
    }

    [Fact]
    public void PaletteListItemsLandAtTheirCgramEntries()
    {
        var image = NewImage();
        // List $01:9000: three skipped bytes, item $04:A000 to $2220, then the 0 source.
        Put(image, 1, 0x9000, 0, 0, 0, 0x00, 0xA0, 0x20, 0x22, 0x00, 0x00);
        // Count word 3 (four bytes): colours $001F and $03E0.
        Put(image, 4, 0xA000, 0x03, 0x00, 0x1F, 0x00, 0xE0, 0x03);
        var palette = new byte[512];
        Palettes.Apply(palette, Palettes.ReadList(new SnesRom(image), 0x9000));
        Assert.Equal(0x001F, Palettes.Colour(palette, 0x10));
        Assert.Equal(0x03E0, Palettes.Colour(palette, 0x11));
        Assert.Equal(0, Palettes.Colour(palette, 0x12));
    }

    [Fact]
    public void SpriteDefinitionsReadTheirPieces()
    {
        var image = NewImage();
        // Entry $01:9000: pieces at $9100, 1 piece, flag 5; attributes $C3: tile bit 8, palette 1, both flips.
        Put(image, 1, 0x9000, 0x00, 0x91, 1, 5);
        Put(image, 1, 0x9100, 0xF8, 0x04, 0x20, 0xC3);
        var definition = Metasprites.Read(new SnesRom(image), 0x9000);
        var piece = Assert.Single(definition.Pieces);
        Assert.Equal((5, -8, 4, 0x120, 1, true, true), (definition.Flag, (int)piece.Dy, (int)piece.Dx, piece.Tile, piece.Palette, piece.FlipX, piece.FlipY));
    }

    [Fact]
    public void ContinueSparkFramesCoverEverySetASparkUses()
    {
        var image = NewImage();
        // Spark 3's set word is 1, so two sets of 15 definitions are read from $04:EB37.
        Put(image, 5, 0x8882 + 8 * 3 + 4, 1, 0);
        // Definition 16 ($04:EB77): one piece at $04:C000, [dx, dy, word].
        Put(image, 4, 0xEB77, 0x00, 0xC0, 1);
        Put(image, 4, 0xC000, 0xFC, 0x02, 0x34, 0x12);
        var frames = ContinueScreen.Frames(new SnesRom(image));
        Assert.Equal(30, frames.Count);
        Assert.Equal(new[] { -4, 2, 0x1234 }, Assert.Single(frames[16]));
    }

    [Fact]
    public void TileLoadDataIsCutToTheEntrysByteCount()
    {
        var image = NewImage();
        // Entry 2 at $04:A87F: source $05:8000, buffer $7F:2000, VRAM word $6200, 3 bytes.
        Put(image, 4, 0xA863 + 20, 0x00, 0x80, 0x05, 0x00, 0x20, 0x7F, 0x00, 0x62, 0x03, 0x00);
        // Five literals, then the end.
        Put(image, 5, 0x8000, 0xFA, 1, 2, 3, 4, 5, 0x00, 0x00, 0x00);
        var rom = new SnesRom(image);
        var entry = TileLoads.Read(rom, 2);
        Assert.Equal(new TileLoadEntry(2, 0x058000, 0x7F2000, 0x6200, 3), entry);
        Assert.Equal(new byte[] { 1, 2, 3 }, TileLoads.Data(rom, entry));
    }

    [Fact]
    public void GroundLoadsKeepOnlyTheGroundTable()
    {
        var image = NewImage();
        // Entry 1 at $04:AD5F: source $05:8000 to $7E:FFFE, the table's last two tiles.
        Put(image, 4, 0xAD59 + 6, 0x00, 0x80, 0x05, 0xFE, 0xFF, 0x7E);
        Put(image, 5, 0x8000, 0xF4, 1, 2, 3, 4, 0x00, 0x00, 0x00);
        var rom = new SnesRom(image);
        var entry = GroundLoads.Read(rom, 1);
        Assert.Equal(1022, GroundLoads.FirstTile(entry));
        Assert.Equal(new byte[] { 1, 2 }, GroundLoads.Data(rom, entry, 1022));
        Assert.Null(GroundLoads.FirstTile(entry with { Destination = 0x7F0000 }));
    }

    [Fact]
    public void AScriptEndsWhereTheNextStageBegins()
    {
        var image = NewImage();
        // Stage 0 at $1C:9000, every other stage at $1C:900A: two records.
        Put(image, 1, 0x8704, 0x00, 0x90, 0x0A, 0x90, 0x0A, 0x90, 0x0A, 0x90, 0x0A, 0x90, 0x0A, 0x90);
        // Position $0123 at level flags 2, command 8 argument $1A; then an object of type 7.
        Put(image, 0x1C, 0x9000, 0x23, 0x81, 0xFF, 0x08, 0x1A, 0x40, 0x00, 0x07, 0x02, 0x00);
        var records = StageScript.Read(new SnesRom(image), 0);
        Assert.Equal(2, records.Count);
        Assert.Equal((0x123, 2, true, 8, 0x1A), (records[0].Position, records[0].LevelFlags, records[0].IsCommand, records[0].Command, records[0].CommandArgument));
        Assert.Equal((0x40, false, 7), (records[1].Position, records[1].IsCommand, records[1].Type));
    }

    [Fact]
    public void MenuTextRunsTakeTheCallersBaseUntilAPageIsSet()
    {
        var image = NewImage();
        // Run at word $5800: 'A', then page 3 with $41; a new run at $5820: 'B' (still page 3); the end.
        Put(image, 1, 0x9000, 0x00, 0x58, 0x41, 0xFD, 0x03, 0x41, 0xFE, 0x20, 0x58, 0x42, 0xFF);
        var runs = MenuText.Read(new SnesRom(image), 0x019000);
        Assert.Equal(new[] { 0x5800, 0x5820 }, runs.Select(r => r.Word));
        Assert.Equal(new[] { 0x2041, 0x0341 }, runs[0].Entries.Select(c => MenuText.Entry(c, 0x2000)));
        Assert.Equal(0x0342, MenuText.Entry(runs[1].Entries.Single(), 0x2000));
    }
}
