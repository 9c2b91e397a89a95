namespace RennoRex.Codecs.Mpeg2;

using System;
using RennoRex.Codecs.Dsp;

/// <summary>
/// The slice and macroblock layers of a frame picture - macroblock modes, motion vectors through <see cref="MotionVectors" />, prediction through
/// <see cref="MotionCompensation" /> and blocks through <see cref="BlockDecoder" />, written straight into the picture. Every buffer is allocated
/// once, so decoding allocates nothing per macroblock.
/// </summary>
internal sealed class SliceDecoder(bool exactIdct, bool simd)
{
    /// <summary>frame_motion_type values.</summary>
    private const int FieldMotion = 1, FrameMotion = 2, DualPrimeMotion = 3;

    private readonly bool _exactIdct = exactIdct;
    /// <summary>The vector kernels run only where the processor has them.</summary>
    private readonly bool _simd = simd && Simd.Available;
    private readonly short[] _block = new short[64];
    private readonly int[] _dcPredictor = new int[3];
    private MotionState _motion = new();

    private Picture _picture = null!;
    private PictureHeader _header;
    private byte[] _intraMatrix = [];
    private byte[] _nonIntraMatrix = [];
    private Picture? _forward;
    private Picture? _backward;
    private int _mbWidth;
    private bool[] _decoded = [];
    private int _decodedCount;

    // The previous macroblock's directions, repeated by skipped macroblocks of B pictures.
    private bool _lastForward;
    private bool _lastBackward;
    private readonly int[] _lastVectors = new int[12];

    /// <summary>Macroblocks of the current picture that no slice has decoded.</summary>
    public int MissingMacroblocks => _decoded.Length - _decodedCount;

    /// <summary>Dual-prime macroblocks decoded across all pictures.</summary>
    public long DualPrimeMacroblocks { get; private set; }

    /// <summary>Starts a picture - the matrices are in raster order; the references are null where the picture has none.</summary>
    public void BeginPicture(Picture picture, in PictureHeader header, byte[] intraMatrix, byte[] nonIntraMatrix, Picture? forward, Picture? backward)
    {
        _picture = picture;
        _header = header;
        _intraMatrix = intraMatrix;
        _nonIntraMatrix = nonIntraMatrix;
        _forward = forward;
        _backward = backward;
        _mbWidth = picture.Width / 16;

        var count = _mbWidth * (picture.Height / 16);

        if (_decoded.Length != count)
        {
            _decoded = new bool[count];
        }
        else
        {
            Array.Clear(_decoded);
        }

        _decodedCount = 0;
    }

    /// <summary>
    /// Decodes one slice whose start code ended in <paramref name="row" /> (1 to 175), the reader just past the start code; false when the slice
    /// is damaged, its macroblocks decoded so far kept.
    /// </summary>
    public bool DecodeSlice(ref BitReader r, int row)
    {
        var quantiserScale = QuantiserScale((int)r.ReadBits(5));

        if (r.ReadBit())
        {
            // intra_slice_flag, intra_slice and reserved bits, then extra_information_slice bytes.
            r.SkipBits(8);

            while (r.ReadBit())
            {
                r.SkipBits(8);
            }
        }

        ResetDc();
        _motion.Reset();
        _lastForward = _lastBackward = false;

        var increment = Vlc.MacroblockAddressIncrement(ref r);

        if (increment < 0)
        {
            return false;
        }

        var address = ((row - 1) * _mbWidth) + increment - 1;

        while (true)
        {
            if ((uint)address >= (uint)_decoded.Length || r.IsPastEnd)
            {
                return false;
            }

            if (!DecodeMacroblock(ref r, address, ref quantiserScale))
            {
                return false;
            }

            // A slice ends at the 23 zero bits that open the next start code.
            if (r.PeekBits(23) == 0 || r.IsPastEnd)
            {
                return !r.IsPastEnd;
            }

            increment = Vlc.MacroblockAddressIncrement(ref r);

            if (increment < 1)
            {
                return false;
            }

            // Skipped macroblocks between this one and the next.
            for (var skip = 1; skip < increment; skip++)
            {
                if (address + skip >= _decoded.Length || !Skip(address + skip))
                {
                    return false;
                }
            }

            address += increment;
        }
    }

    /// <summary>Fills every macroblock no slice decoded from the same place of <paramref name="reference" />; returns how many.</summary>
    public int ConcealMissing(Picture reference)
    {
        var concealed = 0;

        for (var address = 0; address < _decoded.Length; address++)
        {
            if (_decoded[address])
            {
                continue;
            }

            MotionCompensation.PredictFrame(_picture, address % _mbWidth, address / _mbWidth, reference, 0, 0, false, _simd);
            _decoded[address] = true;
            concealed++;
        }

        _decodedCount = _decoded.Length;

        return concealed;
    }

    private int QuantiserScale(int code)
        => _header.QScaleType ? Tables.NonLinearQuantiserScale[code] : code * 2;

    private void ResetDc()
        => Array.Fill(_dcPredictor, 1 << (_header.IntraDcPrecision + 7));

    private void MarkDecoded(int address)
    {
        if (!_decoded[address])
        {
            _decoded[address] = true;
            _decodedCount++;
        }
    }

    /// <summary>A skipped macroblock: zero-vector forward prediction in P pictures, in B pictures the previous macroblock's directions.</summary>
    private bool Skip(int address)
    {
        ResetDc();
        int mbX = address % _mbWidth, mbY = address / _mbWidth;

        if (_header.CodingType == PictureCodingType.P)
        {
            _motion.Reset();

            if (_forward is null)
            {
                return false;
            }

            MotionCompensation.PredictFrame(_picture, mbX, mbY, _forward, 0, 0, false, _simd);
        }
        else
        {
            // B: the previous macroblock's directions, frame prediction with the first vectors' predictors.
            for (var dir = 0; dir < 2; dir++)
            {
                _lastVectors[dir * 6] = _motion.Pmv[dir, 0, 0];
                _lastVectors[(dir * 6) + 1] = _motion.Pmv[dir, 0, 1];
            }

            if ((!_lastForward && !_lastBackward) || !Predict(mbX, mbY, _lastForward, _lastBackward, FrameMotion))
            {
                return false;
            }
        }

        MarkDecoded(address);

        return true;
    }

    private bool DecodeMacroblock(ref BitReader r, int address, ref int quantiserScale)
    {
        ref readonly var p = ref _header;
        var type = Vlc.ReadMacroblockType(ref r, p.CodingType);

        if (!type.IsValid)
        {
            return false;
        }

        var motionType = FrameMotion;

        if ((type.MotionForward || type.MotionBackward) && !p.FramePredFrameDct)
        {
            motionType = (int)r.ReadBits(2);

            if (motionType == 0)
            {
                return false;
            }
        }

        var fieldDct = !p.FramePredFrameDct && (type.Intra || type.Pattern) && r.ReadBit();

        if (type.Quant)
        {
            quantiserScale = QuantiserScale((int)r.ReadBits(5));
        }

        if (quantiserScale == 0)
        {
            return false;
        }

        int mbX = address % _mbWidth, mbY = address / _mbWidth;

        if (type.Intra)
        {
            if (p.ConcealmentMotionVectors)
            {
                // Frame-format forward vectors, used only to conceal errors, then a marker bit.
                if (!MotionVectors.Read(ref r, in p, 0, 0, false, false, ref _motion, out _, out _, out _))
                {
                    return false;
                }

                _motion.CopyFirstToSecond(0);
                r.SkipBits(1);
            }
            else
            {
                _motion.Reset();
            }

            _lastForward = _lastBackward = false;

            for (var i = 0; i < 6; i++)
            {
                var component = i < 4 ? 0 : i - 3;

                if (!BlockDecoder.DecodeIntra(ref r, in p, _intraMatrix, quantiserScale, _dcPredictor, component, _block, _exactIdct, _simd))
                {
                    return false;
                }

                Put(i, mbX, mbY, fieldDct, add: false);
            }

            MarkDecoded(address);

            return true;
        }

        ResetDc();

        var forward = type.MotionForward;

        if (forward && !ReadVectors(ref r, 0, motionType))
        {
            return false;
        }

        if (type.MotionBackward && !ReadVectors(ref r, 1, motionType))
        {
            return false;
        }

        if (!forward && !type.MotionBackward)
        {
            // A P macroblock without motion_forward predicts from the same place, and the predictors restart.
            _motion.Reset();
            motionType = FrameMotion;
            forward = true;
            Array.Clear(_lastVectors);
        }

        _lastForward = forward;
        _lastBackward = type.MotionBackward;

        if (!Predict(mbX, mbY, forward, type.MotionBackward, motionType))
        {
            return false;
        }

        if (type.Pattern)
        {
            var cbp = Vlc.CodedBlockPattern(ref r);

            if (cbp < 0)
            {
                return false;
            }

            for (var i = 0; i < 6; i++)
            {
                if ((cbp & (32 >> i)) == 0)
                {
                    continue;
                }

                if (!BlockDecoder.DecodeNonIntra(ref r, in p, _nonIntraMatrix, quantiserScale, _block, _exactIdct, _simd))
                {
                    return false;
                }

                Put(i, mbX, mbY, fieldDct, add: true);
            }
        }

        MarkDecoded(address);

        return true;
    }

    /// <summary>
    /// Reads the vectors of one direction into <see cref="_lastVectors" /> - per direction the frame vector, or two field vectors with their
    /// field selects, or the dual-prime vector with its differentials.
    /// </summary>
    private bool ReadVectors(ref BitReader r, int dir, int motionType)
    {
        ref readonly var p = ref _header;
        var v = _lastVectors.AsSpan(dir * 6, 6);
        ref var state = ref _motion;

        switch (motionType)
        {
            case FrameMotion:
                if (!MotionVectors.Read(ref r, in p, dir, 0, false, false, ref state, out v[0], out v[1], out _))
                {
                    return false;
                }

                _motion.CopyFirstToSecond(dir);

                return true;

            case FieldMotion:
                return MotionVectors.Read(ref r, in p, dir, 0, true, true, ref state, out v[0], out v[1], out v[2])
                    && MotionVectors.Read(ref r, in p, dir, 1, true, true, ref state, out v[3], out v[4], out v[5]);

            default:
                // Dual prime exists in P pictures only, forward.
                if (dir != 0 || _header.CodingType != PictureCodingType.P
                    || !MotionVectors.ReadDualPrime(ref r, in p, ref state, out v[0], out v[1], out v[2], out v[3]))
                {
                    return false;
                }

                _motion.CopyFirstToSecond(0);

                return true;
        }
    }

    /// <summary>Forms the prediction of a macroblock from the vectors in <see cref="_lastVectors" />, the backward one averaged into the forward.</summary>
    private bool Predict(int mbX, int mbY, bool forward, bool backward, int motionType)
    {
        if (forward && !PredictDirection(mbX, mbY, _forward, 0, motionType, average: false))
        {
            return false;
        }

        return !backward || PredictDirection(mbX, mbY, _backward, 6, motionType, average: forward);
    }

    private bool PredictDirection(int mbX, int mbY, Picture? reference, int at, int motionType, bool average)
    {
        if (reference is null)
        {
            return false;
        }

        var v = _lastVectors;

        switch (motionType)
        {
            case FrameMotion:
                MotionCompensation.PredictFrame(_picture, mbX, mbY, reference, v[at], v[at + 1], average, _simd);
                break;

            case FieldMotion:
                MotionCompensation.PredictField(_picture, mbX, mbY, reference, v[at], v[at + 1], v[at + 2], 0, average, _simd);
                MotionCompensation.PredictField(_picture, mbX, mbY, reference, v[at + 3], v[at + 4], v[at + 5], 1, average, _simd);
                break;

            default:
                // Each field from the field of its own parity, averaged with the prediction from the other parity.
                MotionVectors.DualPrimeVectors(v[at], v[at + 1], v[at + 2], v[at + 3], _header.TopFieldFirst, out var topX, out var topY, out var bottomX, out var bottomY);
                MotionCompensation.PredictField(_picture, mbX, mbY, reference, v[at], v[at + 1], 0, 0, false, _simd);
                MotionCompensation.PredictField(_picture, mbX, mbY, reference, topX, topY, 1, 0, true, _simd);
                MotionCompensation.PredictField(_picture, mbX, mbY, reference, v[at], v[at + 1], 1, 1, false, _simd);
                MotionCompensation.PredictField(_picture, mbX, mbY, reference, bottomX, bottomY, 0, 1, true, _simd);
                DualPrimeMacroblocks++;
                break;
        }

        return true;
    }

    /// <summary>
    /// Writes block <paramref name="i" /> of a macroblock into the picture, or adds it to the prediction - luma blocks on frame lines or, with field
    /// DCT, the upper pair on the top field's lines and the lower pair on the bottom field's.
    /// </summary>
    private void Put(int i, int mbX, int mbY, bool fieldDct, bool add)
    {
        var picture = _picture;
        byte[] plane;
        int offset, stride;

        if (i < 4)
        {
            plane = picture.Y;
            stride = picture.Stride;
            offset = picture.YOffset + (mbY * 16 * stride) + (mbX * 16) + ((i & 1) * 8);

            if (fieldDct)
            {
                offset += (i >> 1) * stride;
                stride *= 2;
            }
            else
            {
                offset += (i >> 1) * 8 * stride;
            }
        }
        else
        {
            plane = i == 4 ? picture.U : picture.V;
            stride = picture.ChromaStride;
            offset = picture.COffset + (mbY * 8 * stride) + (mbX * 8);
        }

        if (add)
        {
            BlockDecoder.AddResidual(_block, plane, offset, stride, _simd);
        }
        else
        {
            BlockDecoder.PutIntra(_block, plane, offset, stride, _simd);
        }
    }
}
