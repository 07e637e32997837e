/*
 * Holds ROM bytes with no copier header and hashes them with SHA-1 to compare against
 * ReferenceSha1. It converts between LoROM bank:address pairs and file offsets, and reads bytes
 * and little-endian words through that mapping.
 */
using System.Security.Cryptography;

namespace Synolor.RomTools;

/// <summary>Headerless Synolor ROM and LoROM reference arithmetic.
/// Copier headers are rejected rather than silently shifting file offsets.</summary>
public sealed class SnesRom
{
    public const string ReferenceSha1 = "5ef7d869547a47cfb73402151330140a83ffed45";
    private readonly byte[] _data;

    public SnesRom(byte[] data)
    {
        // A size that is 0x200 more than a multiple of 0x8000 indicates a 512-byte header, which
        // would shift every offset.
        if (data.Length % 0x8000 == 0x200)
            throw new InvalidDataException("The ROM has a 512-byte copier header; remove it first.");
        _data = data;
    }

    public static SnesRom Load(string path) => new(File.ReadAllBytes(path));
    public int Length => _data.Length;
    public ReadOnlySpan<byte> Bytes => _data;
    public string Sha1 => System.Convert.ToHexStringLower(SHA1.HashData(_data));
    public bool IsReference => Sha1 == ReferenceSha1;

    public static int Offset(int bank, int address)
    {
        if (address is < 0x8000 or > 0xFFFF) throw new ArgumentOutOfRangeException(nameof(address), $"${address:X4} is not in the ROM half of a LoROM bank");
        // Bit 7 of the bank is masked off, so $81:9234 and $01:9234 both map to 0x8000 + 0x1234 =
        // 0x9234.
        return (bank & 0x7F) * 0x8000 + address - 0x8000;
    }

    public static int Offset(int longAddress) => Offset(longAddress >> 16, longAddress & 0xFFFF);
    /// <summary>
    /// This is the inverse for banks $00-$7F. Offset 0x9234 gives $01:9234.
    /// </summary>
    public static int CpuAddress(int offset) => (offset / 0x8000) << 16 | (0x8000 + offset % 0x8000);
    public byte Byte(int bank, int address) => _data[Offset(bank, address)];
    public int Word(int bank, int address) { int at = Offset(bank, address); return _data[at] | _data[at + 1] << 8; }
    public byte this[int offset] => _data[offset];
}
