/*
 * Validates the Vorbis identification header and turns its fixed fields into the stream parameters
 * the decoder needs; IsHeader checks the prefix shared by the header packets.
 */
using System.IO;

namespace RennoRex.Codecs.Vorbis;

internal sealed class VorbisInfo
{
    public int Channels { get; private init; }
    public int SampleRate { get; private init; }
    public int BlockSize0 { get; private init; }
    public int BlockSize1 { get; private init; }
    public int BitrateMaximum { get; private init; }
    public int BitrateNominal { get; private init; }
    public int BitrateMinimum { get; private init; }

    /// <summary>
    /// A header starts with its type byte followed by the six ASCII bytes vorbis.
    /// </summary>
    public static bool IsHeader(ReadOnlySpan<byte> packet, byte type)
        => packet.Length >= 7 && packet[0] == type && packet.Slice(1, 6).SequenceEqual("vorbis"u8);

    public static VorbisInfo ParseIdentification(ReadOnlySpan<byte> packet)
    {
        if (!IsHeader(packet, 0x01))
        {
            throw new InvalidDataException("Vorbis: not an identification header");
        }

        // Fields follow the 7-byte prefix and are read least-significant bit first.
        LsbBitReader r = new(packet[7..]);
        uint version = r.ReadBits(32);
        int channels = (int)r.ReadBits(8);
        uint rate = r.ReadBits(32);
        int maximum = (int)r.ReadBits(32);
        int nominal = (int)r.ReadBits(32);
        int minimum = (int)r.ReadBits(32);
        int block0 = (int)r.ReadBits(4);
        int block1 = (int)r.ReadBits(4);
        bool framing = r.ReadBit();

        // Running past the end is checked once after all fields are read, through the reader's
        // IsPastEnd flag.
        if (r.IsPastEnd)
        {
            throw new InvalidDataException("Vorbis: identification header too short");
        }

        if (version != 0)
        {
            throw new InvalidDataException("Vorbis: unsupported vorbis_version " + version);
        }

        if (channels == 0)
        {
            throw new InvalidDataException("Vorbis: zero channels");
        }

        // The rate is read unsigned and rejected above int.MaxValue because it is stored as int.
        if (rate == 0 || rate > int.MaxValue)
        {
            throw new InvalidDataException("Vorbis: bad sample rate");
        }

        // Block sizes are exponents: 6 to 13 give 64 to 8192 samples, and the short size may not
        // exceed the long one.
        if (block0 < 6 || block0 > 13 || block1 < 6 || block1 > 13 || block0 > block1)
        {
            throw new InvalidDataException("Vorbis: bad block sizes");
        }

        if (!framing)
        {
            throw new InvalidDataException("Vorbis: identification header framing bit not set");
        }

        return new VorbisInfo
        {
            Channels = channels,
            SampleRate = (int)rate,
            BlockSize0 = 1 << block0,
            BlockSize1 = 1 << block1,
            BitrateMaximum = maximum,
            BitrateNominal = nominal,
            BitrateMinimum = minimum
        };
    }
}
