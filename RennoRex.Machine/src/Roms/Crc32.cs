using System;

namespace RennoRex.Machine.Roms;

/// <summary>
/// Standard CRC-32 (reflected, poly 04C11DB7, init/xorout 0xFFFFFFFF), used to verify ROM data.
/// </summary>
public static class Crc32
{
    /// <summary>
    /// Byte-wise lookup table for the reflected polynomial 0xEDB88320.
    /// </summary>
    private static readonly uint[] Table = BuildTable();

    /// <summary>The running register's initial value ("nothing hashed yet") for
    /// <see cref="Update"/>/<see cref="Finish"/>. <see cref="Compute"/> is still the right
    /// call for a single chunk already in hand.</summary>
    public const uint Start = 0xFFFFFFFF;

    private static uint[] BuildTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    /// <summary>
    /// Empty input returns 0. The ASCII bytes "123456789" give the standard check value 0xCBF43926.
    /// </summary>
    public static uint Compute(ReadOnlySpan<byte> data) => Finish(Update(Start, data));

    /// <summary>Folds one more chunk into a running register without inverting it at
    /// either end, so data split across several chunks can be hashed incrementally.</summary>
    public static uint Update(uint running, ReadOnlySpan<byte> data)
    {
        uint[] table = Table;
        // The low byte of the register xor the input byte selects the table entry. Chunks fold in
        // the same way, so Finish(Update(Update(Start, a), b)) equals Compute of a followed by b.
        foreach (byte b in data) running = table[(running ^ b) & 0xFF] ^ (running >> 8);
        return running;
    }

    public static uint Finish(uint running) => ~running;
}
