/*
 * Finds MPEG-2 start codes, the 00 00 01 prefix plus a code byte, and decodes fields of the
 * sequence header, sequence extension, picture header and picture coding extension into
 * SequenceInfo and PictureInfo. Each parse works only on the bytes given and reports failure when
 * its header is missing or cut short. UnsupportedReason then judges the decoded results.
 */
using System;
namespace RennoRex.Video.Mpeg2;

/// <summary>Reads the MPEG-2 headers at the start of a video stream.</summary>
internal static class Mpeg2Parser
{
    public const byte PictureStartCode = 0x00;
    public const byte SequenceHeaderCode = 0xB3;
    public const byte ExtensionStartCode = 0xB5;
    public const byte GroupStartCode = 0xB8;

    private static readonly byte[] Prefix = [0, 0, 1];

    /// <summary>
    /// Indexed by the four-bit frame-rate code; slot 0 is never read, because codes outside 1 to 8
    /// are rejected.
    /// </summary>
    private static readonly Rational[] FrameRates =
    [
        default, new(24000, 1001), new(24, 1), new(25, 1), new(30000, 1001),
        new(30, 1), new(50, 1), new(60000, 1001), new(60, 1)
    ];

    /// <summary>The offset of the next start code at or after from, with its code byte; -1 if there is none.</summary>
    public static int FindStartCode(ReadOnlySpan<byte> data, int from, out byte code)
    {
        code = 0;
        // At least four bytes must remain from from: the prefix and its code byte.
        if (from >= data.Length - 3) return -1;
        int found = data.Slice(from).IndexOf((ReadOnlySpan<byte>)Prefix);
        if (found < 0) return -1;
        int at = from + found;
        if (at + 3 >= data.Length) return -1;
        code = data[at + 3];
        return at;
    }

    /// <summary>The offset of the next picture start code at or after from; -1 if there is none.</summary>
    public static int FindPicture(ReadOnlySpan<byte> data, int from)
    {
        while (true)
        {
            int at = FindStartCode(data, from, out byte code);
            if (at < 0) return -1;
            if (code == PictureStartCode) return at;
            // Resumes at the code byte, so a prefix that overlaps the previous code is still
            // found.
            from = at + 3;
        }
    }

    /// <summary>Reads the first sequence header and, if it follows, its sequence extension.</summary>
    public static bool TryParseSequence(ReadOnlySpan<byte> data, out SequenceInfo info)
    {
        info = default;
        int at = 0;
        while (true)
        {
            at = FindStartCode(data, at, out byte code);
            if (at < 0) return false;
            if (code == SequenceHeaderCode) break;
            at += 3;
        }

        // Skips the four-byte start code; the fields below need eight bytes.
        ReadOnlySpan<byte> header = data.Slice(at + 4);
        if (header.Length < 8) return false;
        // Width and height are 12 bits each across three bytes: 2D 02 40 gives 0x2D0 = 720 and
        // 0x240 = 576.
        info.Width = header[0] << 4 | header[1] >> 4;
        info.Height = (header[1] & 0x0F) << 8 | header[2];
        info.AspectCode = header[3] >> 4;
        info.FrameRateCode = header[3] & 0x0F;
        if (info.FrameRateCode < 1 || info.FrameRateCode > 8) return false;
        info.FrameRate = FrameRates[info.FrameRateCode];

        // The two quantiser-matrix flags, each followed by 64 bytes of matrix when set.
        int bit = 62;
        // Bit 62 comes after size, aspect, rate, bit rate, marker, buffer size and constrained
        // flag; a set flag means 512 bits of matrix before the next flag.
        bool intraMatrix = Bit(header, bit);
        bit += 1 + (intraMatrix ? 512 : 0);
        if (bit >> 3 >= header.Length) return false;
        bool nonIntraMatrix = Bit(header, bit);
        bit += 1 + (nonIntraMatrix ? 512 : 0);
        // Rounds up to whole bytes: with no matrices bit ends at 64 and end is 8; with only the
        // intra matrix, 576 and 72.
        int end = (bit + 7) / 8;
        if (end >= header.Length) return true;

        ReadOnlySpan<byte> rest = header.Slice(end);
        int ext = FindStartCode(rest, 0, out byte extCode);
        // The extension counts only if just zero bytes lie before its start code, the code is an
        // extension, six bytes follow, and its four-bit ID is 1.
        if (ext >= 0 && rest.Slice(0, ext).IndexOfAnyExcept((byte)0) < 0 && extCode == ExtensionStartCode
            && rest.Length >= ext + 4 + 6 && rest[ext + 4] >> 4 == 1)
        {
            ReadOnlySpan<byte> x = rest.Slice(ext + 4);
            info.HasExtension = true;
            info.ProgressiveSequence = (x[1] & 0x08) != 0;
            info.ChromaFormat = x[1] >> 1 & 3;
            int widthExtension = (x[1] & 1) << 1 | x[2] >> 7;
            int heightExtension = x[2] >> 5 & 3;
            // The extension supplies bits 12 and 13 of each dimension.
            info.Width |= widthExtension << 12;
            info.Height |= heightExtension << 12;
            int rateN = x[5] >> 5 & 3;
            int rateD = x[5] & 0x1F;
            // Both parts zero means a factor of 1; otherwise the rate scales by (n+1)/(d+1), so
            // 30000/1001 with n 1, d 0 becomes 60000/1001.
            if (rateN != 0 || rateD != 0)
                info.FrameRate = new Rational(info.FrameRate.Num * (rateN + 1), info.FrameRate.Den * (rateD + 1)).Reduced();
        }
        return info.Width > 0 && info.Height > 0;
    }

    /// <summary>
    /// Bits count from the top bit of byte 0: position 62 is mask 0x02 of byte 7.
    /// </summary>
    private static bool Bit(ReadOnlySpan<byte> s, int bitPos) => (s[bitPos >> 3] & (0x80 >> (bitPos & 7))) != 0;

    /// <summary>The display aspect ratio for a sequence header's aspect code; square pixels otherwise.</summary>
    public static Rational DisplayAspect(int aspectCode, int width, int height) => aspectCode switch
    {
        2 => new Rational(4, 3),
        3 => new Rational(16, 9),
        4 => new Rational(221, 100),
        _ => new Rational(width, height).Reduced()
    };

    /// <summary>Reads a picture header and, if it follows within 64 bytes, its coding extension.</summary>
    public static bool TryParsePicture(ReadOnlySpan<byte> pic, out PictureInfo info)
    {
        info = default;
        if (pic.Length < 6 || pic[0] != 0 || pic[1] != 0 || pic[2] != 1 || pic[3] != PictureStartCode) return false;
        info.TemporalReference = pic[4] << 2 | pic[5] >> 6;
        info.CodingType = pic[5] >> 3 & 7;
        ReadOnlySpan<byte> head = pic.Slice(0, Math.Min(pic.Length, 64));
        int at = 4;
        while (true)
        {
            at = FindStartCode(head, at, out byte code);
            if (at < 0) break;
            // ID 8 marks the picture coding extension, which needs five bytes after its start
            // code.
            if (code == ExtensionStartCode && at + 9 <= head.Length && head[at + 4] >> 4 == 8)
            {
                ReadOnlySpan<byte> x = head.Slice(at + 4);
                info.HasExtension = true;
                info.PictureStructure = x[2] & 3;
                info.TopFieldFirst = (x[3] & 0x80) != 0;
                info.RepeatFirstField = (x[3] & 0x02) != 0;
                info.ProgressiveFrame = (x[4] & 0x80) != 0;
                break;
            }
            // Other extensions are skipped, but any other start code ends the search.
            if (code != ExtensionStartCode) break;
            at += 3;
        }
        // Succeeds even without a coding extension, leaving HasExtension false.
        return true;
    }

    /// <summary>Why the stream cannot be played, or null when it can.</summary>
    public static string? UnsupportedReason(in SequenceInfo seq, in PictureInfo? firstPicture)
    {
        if (!seq.HasExtension)
            return "MPEG-1 video is not supported (the stream has no MPEG-2 sequence extension).";
        if (seq.ChromaFormat != 1)
            return (seq.ChromaFormat == 2 ? "4:2:2" : seq.ChromaFormat == 3 ? "4:4:4" : "This")
                   + " chroma format is not supported (only 4:2:0).";
        if (seq.Width > 1920 || seq.Height > 1152)
            return $"A picture size of {seq.Width}x{seq.Height} is not supported (the limit is 1920x1152).";
        // Judged only when the first picture was parsed with a coding extension; structure 3 is a
        // frame picture.
        if (firstPicture is { HasExtension: true, PictureStructure: not 3 })
            return "Field-coded pictures are not supported (only frame pictures).";
        return null;
    }

    /// <summary>Reads the first picture header in the data.</summary>
    public static bool TryParseFirstPicture(ReadOnlySpan<byte> data, out PictureInfo info)
    {
        info = default;
        int at = 0;
        while (true)
        {
            at = FindStartCode(data, at, out byte code);
            if (at < 0) return false;
            if (code == PictureStartCode)
                return TryParsePicture(data.Slice(at, Math.Min(96, data.Length - at)), out info);
            at += 3;
        }
    }
}
