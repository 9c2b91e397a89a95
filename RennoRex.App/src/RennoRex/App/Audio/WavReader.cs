using System.Buffers.Binary;
using RennoRex.Codecs.Dsp;

namespace RennoRex.App.Audio;

/// <summary>
/// Reads a RIFF WAVE file into interleaved stereo 16-bit samples at a chosen rate: integer PCM
/// of 8, 16, 24 or 32 bits and 32-bit float, one channel or more (the first two are kept).
/// </summary>
public static class WavReader
{
    /// <summary>
    /// The file's samples as interleaved stereo at <paramref name="sampleRate"/>, resampled
    /// where the file's own rate differs.
    /// </summary>
    /// <exception cref="InvalidDataException">The file is not a WAVE file this reads.</exception>
    public static short[] ReadStereo(string path, int sampleRate)
    {
        byte[] data = File.ReadAllBytes(path);
        ReadOnlySpan<byte> b = data;
        if (b.Length < 12 || !b[..4].SequenceEqual("RIFF"u8) || !b.Slice(8, 4).SequenceEqual("WAVE"u8))
            throw new InvalidDataException("not a RIFF WAVE file");

        int format = 0, channels = 0, rate = 0, bits = 0;
        ReadOnlySpan<byte> pcm = default;
        bool havePcm = false;
        // Chunks follow the 12-byte header, each padded to an even length.
        for (int at = 12; at + 8 <= b.Length;)
        {
            var id = b.Slice(at, 4);
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(at + 4, 4)), (uint)(b.Length - at - 8));
            var body = b.Slice(at + 8, size);
            if (id.SequenceEqual("fmt "u8) && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
                // WAVE_FORMAT_EXTENSIBLE names the real format in the first two bytes of its
                // sub-format GUID.
                if (format == 0xFFFE && size >= 26)
                    format = BinaryPrimitives.ReadUInt16LittleEndian(body[24..]);
            }
            else if (id.SequenceEqual("data"u8))
            {
                pcm = body;
                havePcm = true;
            }
            at += 8 + size + (size & 1);
        }

        if (!havePcm || channels < 1 || rate <= 0)
            throw new InvalidDataException("the WAVE file has no fmt or data chunk");
        bool isFloat = format == 3 && bits == 32;
        if (!(format == 1 && bits is 8 or 16 or 24 or 32) && !isFloat)
            throw new InvalidDataException($"unsupported WAVE format {format} with {bits} bits");

        int bytesPerSample = bits / 8;
        int frames = pcm.Length / (bytesPerSample * channels);
        var source = new short[frames * 2];
        for (int f = 0; f < frames; f++)
        {
            for (int c = 0; c < 2; c++)
            {
                // A mono file plays the same sample on both sides.
                int ch = Math.Min(c, channels - 1);
                var s = pcm.Slice((f * channels + ch) * bytesPerSample, bytesPerSample);
                source[f * 2 + c] = isFloat
                    ? (short)Math.Clamp(Math.Round(BinaryPrimitives.ReadSingleLittleEndian(s) * 32767.0), short.MinValue, short.MaxValue)
                    : bits switch
                    {
                        // 8-bit samples are unsigned, centred on 128.
                        8 => (short)((s[0] - 128) << 8),
                        16 => BinaryPrimitives.ReadInt16LittleEndian(s),
                        24 => (short)(((s[2] << 24) | (s[1] << 16) | (s[0] << 8)) >> 16),
                        _ => (short)(BinaryPrimitives.ReadInt32LittleEndian(s) >> 16),
                    };
            }
        }
        return rate == sampleRate ? source : Resample(source, rate, sampleRate);
    }

    /// <summary>An interleaved stereo block from one rate to another, through the codecs' <see cref="Resampler"/>.</summary>
    private static short[] Resample(short[] source, int from, int to)
    {
        if (source.Length < 2) return source;
        var resampler = new Resampler(from, to, 2);
        var result = new short[(int)(((long)source.Length / 2 * to + from - 1) / from) * 2];
        int frames = 0, fed = 0, made, used;
        do
        {
            made = resampler.Process(source.AsSpan(fed), result.AsSpan(frames * 2), out used);
            frames += made;
            fed += used * 2;
        } while (fed < source.Length && (made > 0 || used > 0));
        while (frames * 2 < result.Length && (made = resampler.Flush(result.AsSpan(frames * 2))) > 0) frames += made;
        return result;
    }
}
