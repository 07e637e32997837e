/*
 * Checks the Lz and RingLz decoders and SnesRom's LoROM mapping on hand-made bytes, failures
 * included: streams that run short, an image $200 bytes past a whole bank, and an address below
 * $8000.
 */
using Synolor.RomTools;

namespace Synolor.Tests;

public class RomReaderTests
{
    [Fact]
    public void LzRefusesAStreamThatRunsPastTheData()
    {
        Assert.Throws<InvalidDataException>(() => Lz.Decompress(new byte[] { 0xFF }, 0));
    }

    [Fact]
    public void RingLzGivesLiteralsFillsAndRingCopies()
    {
        // Length 8; two literals; three zeros; two bytes copied from ring slot 0.
        var result = RingLz.Decompress(new byte[] { 0x08, 0x00, 0x82, 0x78, 0x79, 0xE1, 0x03, 0xDF }, 0);
        Assert.Equal(new byte[] { 0x78, 0x79, 0, 0, 0, 0x78, 0x79 }, result.Data);
        Assert.ThrowsAny<IndexOutOfRangeException>(() => RingLz.Decompress(new byte[] { 0x08, 0x00, 0x82 }, 0));
    }

    [Fact]
    public void SnesRomRefusesACopierHeaderAndMapsLoRomAddresses()
    {
        Assert.Throws<InvalidDataException>(() => new SnesRom(new byte[0x8200]));
        // Bank $81 lands where bank 1 does: 1 × $8000 + ($DCBF − $8000) = $DCBF, and CpuAddress
        // turns that offset back into $01:DCBF.
        Assert.Equal(0xDCBF, SnesRom.Offset(0x81, 0xDCBF));
        Assert.Equal(0x01DCBF, SnesRom.CpuAddress(0xDCBF));
        Assert.Throws<ArgumentOutOfRangeException>(() => SnesRom.Offset(1, 0x7FFF));
    }
}
