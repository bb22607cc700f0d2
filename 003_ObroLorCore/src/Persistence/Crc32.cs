/*
 * Computes a table-driven, bit-reflected 32-bit CRC over a byte span; the 256-entry lookup table
 * is built once, when the class is first used.
 */
namespace ObroLor.Core.Persistence;

internal static class Crc32
{
    const uint Polynomial = 0xEDB88320;
    static readonly uint[] Table = BuildTable();

    public static uint Of(ReadOnlySpan<byte> data)
    {
        var value = uint.MaxValue;
        foreach (var b in data)
        {
            // Each byte is folded into the low eight bits to pick a table entry, while the
            // remaining bits shift down.
            value = Table[(value ^ b) & 0xFF] ^ (value >> 8);
        }
        return ~value;
    }

    static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < table.Length; i++)
        {
            var value = i;
            for (var bit = 0; bit < 8; bit++)
            {
                value = (value & 1) != 0 ? (value >> 1) ^ Polynomial : value >> 1;
            }
            table[i] = value;
        }
        return table;
    }
}
