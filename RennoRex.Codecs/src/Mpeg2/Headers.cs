/*
 * Parses MPEG-2 sequence, group and picture headers, with their extensions, from a BitReader
 * positioned just after each header's start code. Each parser reads fixed fields in bitstream
 * order and checks IsPastEnd once the fixed part is read. It then uses NextStartCode and
 * IsExtension to see whether an extension follows. Extension fields either widen base fields or
 * override defaults set beforehand. After an extension, loops skip further known extensions and
 * user data until some other start code is reached, where the reader is left.
 */
using System;

namespace RennoRex.Codecs.Mpeg2;

internal static class Headers
{
    private const uint ExtensionStartCode = 0x1b5;
    private const uint UserDataStartCode = 0x1b2;
    private const int SequenceExtensionId = 1;
    private const int SequenceDisplayExtensionId = 2;
    private const int QuantMatrixExtensionId = 3;
    private const int PictureCodingExtensionId = 8;

    public static bool TryReadSequence(ref BitReader r, ref SequenceHeader h)
    {
        // Built in a local and copied into h only on success, so a failed parse leaves the
        // caller's header untouched.
        var s = new SequenceHeader
        {
            Width = (int)r.ReadBits(12),
            Height = (int)r.ReadBits(12),
            AspectRatioCode = (int)r.ReadBits(4),
            FrameRateCode = (int)r.ReadBits(4),
            BitRate = (int)r.ReadBits(18),
        };
        if (!r.ReadBit()) return false; // marker_bit: its absence would desync every field after it
        s.VbvBufferSize = (int)r.ReadBits(10);
        r.SkipBits(1); // constrained_parameters_flag
        // Each load flag is followed by 64 bytes of matrix; without the flag the default is copied
        // in, so both matrices are always filled.
        if (r.ReadBit())
            ReadMatrix(ref r, s.IntraMatrix);
        else
            Tables.DefaultIntraMatrix.CopyTo(s.IntraMatrix);
        if (r.ReadBit())
            ReadMatrix(ref r, s.NonIntraMatrix);
        else
            Tables.DefaultNonIntraMatrix.CopyTo(s.NonIntraMatrix);

        if (r.IsPastEnd)
            return false;

        if (NextStartCode(ref r) && IsExtension(in r, SequenceExtensionId))
        {
            r.SkipBits(32); // extension_start_code
            r.SkipBits(4);  // extension_start_code_identifier
            s.HasExtension = true;
            s.ProfileAndLevel = (int)r.ReadBits(8);
            s.ProgressiveSequence = r.ReadBit();
            s.ChromaFormat = (int)r.ReadBits(2);
            // Extension bits become the high bits of the base fields. Example: a base width of 720
            // with extension bits 1 gives 720 + 4096 = 4816.
            s.Width |= (int)r.ReadBits(2) << 12;
            s.Height |= (int)r.ReadBits(2) << 12;
            s.BitRate |= (int)r.ReadBits(12) << 18;
            if (!r.ReadBit()) return false; // marker_bit
            s.VbvBufferSize |= (int)r.ReadBits(8) << 10;
            s.LowDelay = r.ReadBit();
            s.FrameRateExtN = (int)r.ReadBits(2);
            s.FrameRateExtD = (int)r.ReadBits(5);
            if (r.IsPastEnd) return false;
            while (NextStartCode(ref r))
            {
                if (IsExtension(in r, SequenceDisplayExtensionId))
                {
                    if (!SkipSequenceDisplayExtension(ref r)) return false;
                    continue;
                }
                // When no start code follows the user data, the skip returns false and the loop
                // stops here.
                if (r.PeekBits(32) == UserDataStartCode && SkipUserDataAndUnknownExtensions(ref r))
                    continue;
                break;
            }
        }

        h = s;
        return true;
    }

    public static bool TryReadGroup(ref BitReader r, out GroupHeader g)
    {
        g = new GroupHeader
        {
            TimeCode = (int)r.ReadBits(25),
            ClosedGop = r.ReadBit(),
            BrokenLink = r.ReadBit(),
        };
        if (r.IsPastEnd) return false;
        // Its result is ignored: the reader is left byte-aligned either at the next start code or
        // where the search gave up.
        NextStartCode(ref r);
        return true;
    }

    public static bool TryReadPicture(ref BitReader r, in SequenceHeader s, out PictureHeader p)
    {
        // These defaults describe a progressive frame picture and are kept when no picture coding
        // extension follows; all four f_codes start at 15 for the same reason.
        p = new PictureHeader
        {
            TemporalReference = (int)r.ReadBits(10),
            CodingType = (PictureCodingType)r.ReadBits(3),
            VbvDelay = (int)r.ReadBits(16),
            PictureStructure = 0b11,
            FramePredFrameDct = true,
            ProgressiveFrame = true,
        };
        Span<int> fcode = p.FCode;
        fcode.Fill(15);

        switch (p.CodingType)
        {
            case PictureCodingType.I:
            case PictureCodingType.P:
            case PictureCodingType.B:
                break;
            default:
                // Any other coding type value fails the whole picture.
                return false;
        }

        if (p.CodingType != PictureCodingType.I)
        {
            r.SkipBits(1); // full_pel_forward_vector
            int code = (int)r.ReadBits(3);
            // The single 3-bit code serves both the horizontal and the vertical component of that
            // direction.
            p.FCode[0] = p.FCode[1] = code;
        }
        if (p.CodingType == PictureCodingType.B)
        {
            r.SkipBits(1); // full_pel_backward_vector
            int code = (int)r.ReadBits(3);
            p.FCode[2] = p.FCode[3] = code;
        }

        // Each set bit is followed by one byte of extra information; the loop ends on a zero bit
        // or on running past the data.
        while (r.ReadBit()) // extra_bit_picture
        {
            r.SkipBits(8);
            if (r.IsPastEnd) return false;
        }
        if (r.IsPastEnd)
            return false;

        if (NextStartCode(ref r) && IsExtension(in r, PictureCodingExtensionId))
        {
            r.SkipBits(32); // extension_start_code
            r.SkipBits(4);  // extension_start_code_identifier
            p.HasExtension = true;
            for (int i = 0; i < 4; i++)
                fcode[i] = (int)r.ReadBits(4);
            p.IntraDcPrecision = (int)r.ReadBits(2);
            p.PictureStructure = (int)r.ReadBits(2);
            p.TopFieldFirst = r.ReadBit();
            p.FramePredFrameDct = r.ReadBit();
            p.ConcealmentMotionVectors = r.ReadBit();
            p.QScaleType = r.ReadBit();
            p.IntraVlcFormat = r.ReadBit();
            p.AlternateScan = r.ReadBit();
            p.RepeatFirstField = r.ReadBit();
            r.SkipBits(1); // chroma_420_type
            p.ProgressiveFrame = r.ReadBit();
            // The composite display fields take 20 bits when present.
            if (r.ReadBit()) // composite_display_flag
                r.SkipBits(20);
            if (r.IsPastEnd) return false;
            while (NextStartCode(ref r))
            {
                if (IsExtension(in r, QuantMatrixExtensionId))
                {
                    if (!ReadQuantMatrixExtension(ref r, ref p)) return false;
                    continue;
                }
                if (r.PeekBits(32) == UserDataStartCode && SkipUserDataAndUnknownExtensions(ref r))
                    continue;
                break;
            }
        }
        return true;
    }

    public static bool SkipUserDataAndUnknownExtensions(ref BitReader r)
    {
        // Consumes the start code the reader sits on, so the search below finds the one after it
        // instead of stopping at once.
        r.ByteAlign();
        if (r.NextIsStartCode())
            r.SkipBits(32);
        return NextStartCode(ref r);
    }

    public static bool NextStartCode(ref BitReader r)
    {
        r.ByteAlign();
        // Scans byte by byte while at least four bytes remain; with fewer, no start code can fit
        // and the search fails. On success the reader is left on the first byte of the prefix.
        while (!r.IsPastEnd)
        {
            if (r.NextIsStartCode())
                return true;
            var lookahead = r; // struct copy: peek 32 bits without consuming
            lookahead.SkipBits(32);
            if (lookahead.IsPastEnd)
                return false;
            r.SkipBits(8);
        }
        return false;
    }

    private static bool IsExtension(in BitReader r, int id)
    {
        // PeekBits can refill and so changes the reader it runs on; working on copies leaves the
        // caller's position unchanged. The identifier is peeked from a second copy moved past the
        // 32-bit code.
        var a = r;
        if (a.PeekBits(32) != ExtensionStartCode)
            return false;
        var identifier = r;
        identifier.SkipBits(32);
        return identifier.PeekBits(4) == id;
    }

    // Parse-only. Returning false means the header is structurally off.
    private static bool SkipSequenceDisplayExtension(ref BitReader r)
    {
        r.SkipBits(32); // extension_start_code
        r.SkipBits(4);  // extension_start_code_identifier
        r.SkipBits(3);  // video_format
        if (r.ReadBit()) // colour_description
            r.SkipBits(24);
        r.SkipBits(14); // display_horizontal_size
        if (!r.ReadBit()) return false; // marker_bit
        r.SkipBits(14); // display_vertical_size
        return r.IsPastEnd == false;
    }

    private static bool ReadQuantMatrixExtension(ref BitReader r, ref PictureHeader p)
    {
        r.SkipBits(32); // extension_start_code
        r.SkipBits(4);  // extension_start_code_identifier
        // Matrices go into locals and are attached to the picture only after the past-end check,
        // so a truncated extension leaves p unchanged.
        QuantMatrix intra = default, nonIntra = default;
        bool hasIntra = r.ReadBit();
        if (hasIntra) ReadMatrix(ref r, intra);
        bool hasNonIntra = r.ReadBit();
        if (hasNonIntra) ReadMatrix(ref r, nonIntra);
        // chroma matrices are skipped
        if (r.ReadBit())
            r.SkipBits(512);
        if (r.ReadBit())
            r.SkipBits(512);
        if (r.IsPastEnd)
            return false;
        if (hasIntra) { p.HasIntraMatrixOverride = true; p.IntraMatrixOverride = intra; }
        if (hasNonIntra) { p.HasNonIntraMatrixOverride = true; p.NonIntraMatrixOverride = nonIntra; }
        return true;
    }

    // Wire order is zigzag; stored in raster order, which is what the dequantiser indexes.
    private static void ReadMatrix(ref BitReader r, scoped Span<byte> m)
    {
        // Example: the third value on the wire (i = 2) is stored at raster index ZigzagScan[2].
        for (int i = 0; i < 64; i++)
            m[Tables.ZigzagScan[i]] = (byte)r.ReadBits(8);
    }
}
