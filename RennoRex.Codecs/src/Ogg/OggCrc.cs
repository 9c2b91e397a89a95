/*
 * Computes the Ogg page checksum as a table-driven CRC-32. It runs over the header and then the
 * body, and reads the header's own checksum field as zero so the result can be compared with the
 * stored value.
 */
namespace RennoRex.Codecs.Ogg;

internal static class OggCrc
{
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        uint[] table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint r = i << 24;
            for (int s = 0; s < 8; s++)
            {
                // Entry i is the remainder of byte i alone: each of the eight shifts XORs in
                // 0x04C11DB7 whenever the bit shifted out of the top is set.
                r = (r & 0x8000_0000) != 0 ? (r << 1) ^ 0x04C1_1DB7 : r << 1;
            }
            table[i] = r;
        }
        return table;
    }

    /// <summary>
    /// CRC-32 einer Ogg-Seite; die Pruefsummenbytes 22..25 im Kopf zaehlen als 0.
    /// </summary>
    public static uint Compute(ReadOnlySpan<byte> header, ReadOnlySpan<byte> body)
    {
        uint crc = 0;
        for (int i = 0; i < header.Length; i++)
        {
            byte c = i is >= 22 and < 26 ? (byte)0 : header[i];
            crc = (crc << 8) ^ Table[(crc >>> 24) ^ c];
        }

        for (int i = 0; i < body.Length; i++)
        {
            crc = (crc << 8) ^ Table[(crc >>> 24) ^ body[i]];
        }

        return crc;
    }
}
