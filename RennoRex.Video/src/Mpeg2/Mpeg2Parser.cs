namespace RennoRex.Video.Mpeg2;

/// <summary>What we learned about the whole sequence from the sequence and extension headers.</summary>
internal struct SequenceInfo
{
    public int Width, Height;                  // Extended by the MPEG-2 extension
    public int AspectCode;
    public int FrameRateCode;
    public Rational FrameRate;                 // Already adjusted for the extension's correction (rarely needed)
    public bool ProgressiveSequence;
    public bool HasExtension;                  // Absent - this is MPEG-1
    public int ChromaFormat;                   // 1 = 4:2:0
}

/// <summary>What we learned about the picture from its header and the picture coding extension.</summary>
internal struct PictureInfo
{
    public int TemporalReference;
    public int CodingType;
    public bool HasExtension;
    public int PictureStructure;               // 3 = frame, 1/2 = field
    public bool TopFieldFirst;
    public bool RepeatFirstField;
    public bool ProgressiveFrame;
}

/// <summary>
/// The bit-level header parser (ISO/IEC 13818-2): only what we need for the picture size, the frame rate, the display aspect, the progressive
/// sequence, and the picture flags above. The real work is done by the codec.
/// </summary>
internal static class Mpeg2Parser
{
    public const byte PictureStartCode = 0x00;
    public const byte SequenceHeaderCode = 0xB3;
    public const byte ExtensionStartCode = 0xB5;
    public const byte GroupStartCode = 0xB8;
    public const byte UserDataStartCode = 0xB2;
    /// <summary>Slice start codes run from 0x01 to this byte.</summary>
    public const byte LastSliceCode = 0xAF;

    /// <summary>picture_coding_type values.</summary>
    public static class PictureCoding
    {
        public const int I = 1, P = 2, B = 3;
    }

    private static readonly byte[] Prefix = [0x00, 0x00, 0x01];

    // 6.3.3: code 0 is illegal, the rest from the table
    private static readonly Rational[] FrameRates =
    [
        default,
        new(24_000, 1001), new(24, 1), new(25, 1), new(30_000, 1001),
        new(30, 1), new(50, 1), new(60_000, 1001), new(60, 1),
    ];

    /// <summary>Index of the start-code prefix at or after <paramref name="from"/>, and its byte (or -1).</summary>
    public static int FindStartCode(ReadOnlySpan<byte> data, int from, out byte code)
    {
        // On failure code stays 0, which equals PictureStartCode, so callers must test the
        // returned index before the code.
        code = 0;
        // Four bytes must remain: the three-byte prefix plus the code byte.
        while (from < data.Length - 3)
        {
            int i = data.Slice(from).IndexOf(Prefix);
            if (i < 0)
                return -1;
            int at = from + i;
            if (at + 3 >= data.Length)        // the start-code byte has not arrived yet
                return -1;
            code = data[at + 3];
            return at;
        }
        return -1;
    }

    /// <summary>The picture start code at or after <paramref name="from"/> (other start codes are skipped).</summary>
    public static int FindPicture(ReadOnlySpan<byte> data, int from)
    {
        while (true)
        {
            int i = FindStartCode(data, from, out byte code);
            if (i < 0) return -1;
            if (code == PictureStartCode) return i;
            // This code byte is non-zero, so resuming at it skips this start code but still finds
            // a prefix that begins right after it.
            from = i + 3;
        }
    }

    /// <summary>Sequence header (6.2.2.1: picture size, aspect, frame rate) and the sequence extension (6.2.2.3).</summary>
    public static bool TryParseSequence(ReadOnlySpan<byte> data, out SequenceInfo info)
    {
        info = default;
        int at = 0;
        while (true)                                       // we search from the beginning
        {
            at = FindStartCode(data, at, out byte code);
            if (at < 0) return false;
            if (code == SequenceHeaderCode) break;
            at += 3;
        }
        // After the 4-byte start code: 12+12 bits, 4 bits of aspect, 4 bits of frame rate code.
        var s = data[(at + 4)..];
        // Eight bytes cover bits 0..63, enough to reach the intra-matrix load flag at bit 62.
        if (s.Length < 8) return false;

        // The 12-bit sizes share byte 1: bytes 2D 02 40 give width 0x2D0 = 720 and height 0x240 =
        // 576.
        info.Width = (s[0] << 4) | (s[1] >> 4);
        info.Height = ((s[1] & 0x0F) << 8) | s[2];
        info.AspectCode = s[3] >> 4;
        info.FrameRateCode = s[3] & 0x0F;
        // Codes 0 and 9..15 are rejected, so the lookup stays inside the nine-entry table.
        if (info.FrameRateCode is < 1 or > 8) return false;
        info.FrameRate = FrameRates[info.FrameRateCode];

        // Bit rate (18), marker (1), VBV buffer size (10), constrained (1),
        // then the load flags and the two 8x8 weighting matrices if loaded (2*512).
        int bitPos = 12 + 12 + 4 + 4 + 18 + 1 + 10 + 1;     // 62
        // A set load flag adds a 64-byte matrix: with no matrices the header ends at bit 64, and
        // with the intra matrix alone it ends at bit 576.
        bool loadIntra = Bit(s, bitPos); bitPos += 1 + (loadIntra ? 512 : 0);
        if ((bitPos >> 3) >= s.Length) return false;
        bool loadNonIntra = Bit(s, bitPos); bitPos += 1 + (loadNonIntra ? 512 : 0);
        // Rounds up to whole bytes: bit 64 gives byte 8, and bit 576 gives byte 72.
        int dataStart = (bitPos + 7) / 8;
        // If nothing follows the header in the buffer, the no-extension defaults stay and the
        // stream reads as MPEG-1.
        if (dataStart >= s.Length) return true;

        // The next start code should be the extension. If we land instead on the GOP or the first picture (the
        // encoder omitted it), we take the defaults.
        var tail = s[dataStart..];
        int ext = FindStartCode(tail, 0, out byte extCode);
        // The extension counts only if zero bytes alone separate it from the header, six bytes
        // follow its start code and its identifier is 1. Otherwise the defaults stay.
        if (ext >= 0 && tail[..ext].IndexOfAnyExcept((byte)0x00) < 0      // zero stuffing between them
            && extCode == ExtensionStartCode
            && tail.Length >= ext + 4 + 6
            && (tail[ext + 4] >> 4) == 1)                                 // extension_start_code_identifier == 1
        {
            var e = tail[(ext + 4)..];
            info.HasExtension = true;
            // identifier(4), profile_and_level(8), progressive_sequence(1), chroma_format(2)
            info.ProgressiveSequence = (e[1] & 0x08) != 0;
            info.ChromaFormat = (e[1] >> 1) & 0x03;
            int wExt = ((e[1] & 0x01) << 1) | (e[2] >> 7);    // horizontal_size_extension(2)
            int hExt = (e[2] >> 5) & 0x03;                     // vertical_size_extension(2)
            // The extensions become bits 12-13: wExt 1 turns width 720 into 4816.
            info.Width |= wExt << 12;
            info.Height |= hExt << 12;
            // ..., frame_rate_extension_n(2) and frame_rate_extension_d(5) in byte 5
            int n = (e[5] >> 5) & 0x03;
            int den = e[5] & 0x1F;
            // The table rate is scaled by (n+1)/(d+1): 30000/1001 with n = 1 and d = 0 becomes
            // 60000/1001.
            if (n != 0 || den != 0)
                info.FrameRate = new Rational(info.FrameRate.Num * (n + 1), info.FrameRate.Den * (den + 1)).Reduced();
        }

        // A zero width or height fails the parse even when the frame rate is valid.
        return info.Width > 0 && info.Height > 0;
    }

    /// <summary>
    /// Bits count from the top bit of byte 0: bit 62 is byte 7, mask 0x02.
    /// </summary>
    private static bool Bit(ReadOnlySpan<byte> s, int bitPos)
        => (s[bitPos >> 3] & (0x80 >> (bitPos & 7))) != 0;

    // 6.3.3 Table 6-3: codes 2..4 give the display aspect; otherwise the pixels are treated as square.
    public static Rational DisplayAspect(int aspectCode, int width, int height) => aspectCode switch
    {
        2 => new(4, 3),
        3 => new(16, 9),
        4 => new(221, 100),
        _ => new Rational(width, height).Reduced(),   // pixel aspect - treated as square
    };

    /// <summary>Temporal_reference, the picture coding type, and the picture coding extension flags from the picture start.</summary>
    public static bool TryParsePicture(ReadOnlySpan<byte> pic, out PictureInfo info)
    {
        info = default;
        // start code (4) + temporal_reference(10) + picture_coding_type(3)
        if (pic.Length < 6 || pic[0] != 0 || pic[1] != 0 || pic[2] != 1 || pic[3] != PictureStartCode)
            return false;
        // temporal_reference is all of byte 4 plus the top two bits of byte 5. The coding type is
        // the next three bits.
        info.TemporalReference = (pic[4] << 2) | (pic[5] >> 6);
        info.CodingType = (pic[5] >> 3) & 0x07;

        // The picture coding extension is searched only within the first 64 bytes of the picture.
        int lim = Math.Min(pic.Length, 64);
        var header = pic[..lim];
        // Starting at 4 skips the picture's own start code.
        int at = 4;
        while (true)
        {
            at = FindStartCode(header, at, out byte code);
            if (at < 0)
                break;
            // Five bytes after the start code are read. Identifier 8 marks the picture coding
            // extension, and other extensions are passed over.
            if (code == ExtensionStartCode && at + 4 + 5 <= header.Length
                && (header[at + 4] >> 4) == 8)                            // picture coding extension identifier "1000"
            {
                // identifier(4) f_code(16) intra_dc_precision(2) picture_structure(2) top_field_first(1) frame_pred_frame_dct(1)
                // concealment_motion_vectors(1) q_scale_type(1) intra_vlc_format(1) alternate_scan(1) repeat_first_field(1)
                // chroma_420_type(1) progressive_frame(1)
                var e = header[(at + 4)..];
                info.HasExtension = true;
                // picture_structure is bits 22-23 of the extension; 3 is a frame picture.
                info.PictureStructure = e[2] & 3;
                info.TopFieldFirst = (e[3] & 0x80) != 0;
                info.RepeatFirstField = (e[3] & 0x02) != 0;
                info.ProgressiveFrame = (e[4] & 0x80) != 0;
                break;
            }
            if (code != ExtensionStartCode)       // the extension comes right after the picture header
                break;
            at += 3;
        }
        // Success without the extension leaves HasExtension false and every flag at its default.
        return true;
    }

    /// <summary>The first picture header in the stream.</summary>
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

    /// <summary>What we do not support, or null. Fields are flagged only if the picture is a field.</summary>
    public static string? UnsupportedReason(in SequenceInfo seq, in PictureInfo? firstPicture)
    {
        // Checks run in order and the first match wins, so an MPEG-1 stream reports only that.
        if (!seq.HasExtension)
            return "MPEG-1 video is not supported (the stream has no MPEG-2 sequence extension).";
        if (seq.ChromaFormat != 1)
            return (seq.ChromaFormat == 2 ? "4:2:2"
                : seq.ChromaFormat == 3 ? "4:4:4" : "This") + " chroma format is not supported (only 4:2:0).";
        if (seq.Width > 1920 || seq.Height > 1152)
            return $"A picture size of {seq.Width}x{seq.Height} is not supported (the limit is 1920x1152).";
        // A null first picture, or one without a coding extension, is never flagged.
        if (firstPicture is { HasExtension: true, PictureStructure: not 3 })
            return "Field-coded pictures are not supported (only frame pictures).";
        return null;
    }
}
