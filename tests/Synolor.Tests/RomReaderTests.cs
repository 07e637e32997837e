using Synolor.RomTools;

namespace Synolor.Tests;

public class RomReaderTests
{
    [Fact]
    public void LzGivesLiteralsAndBackCopiesUpToTheEndMark()
    {
        // Flags 1,1 (literals A, B), 0,0,0,0 (a copy of 2 from 2 back), 0,1 with length byte 0: the end.
        var result = Lz.Decompress(new byte[] { 0xC1, 0x41, 0x42, 0xFE, 0x00, 0x00, 0x00 }, 0);
        Assert.Equal("ABAB"u8.ToArray(), result.Data);
        Assert.Equal(7, result.CompressedLength);
    }

    [Fact]
    public void LzRefusesStreamsThatRunPastTheDataOrCopyFromBeforeTheStart()
    {
        Assert.Throws<InvalidDataException>(() => Lz.Decompress(new byte[] { 0xFF }, 0));
        Assert.Throws<InvalidDataException>(() => Lz.Decompress(new byte[] { 0x00, 0xFF }, 0));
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
        Assert.Equal(0xDCBF, SnesRom.Offset(0x81, 0xDCBF));
        Assert.Equal(0x01DCBF, SnesRom.CpuAddress(0xDCBF));
        Assert.Throws<ArgumentOutOfRangeException>(() => SnesRom.Offset(1, 0x7FFF));
    }
}
