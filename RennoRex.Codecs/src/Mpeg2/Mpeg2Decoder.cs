namespace RennoRex.Codecs.Mpeg2;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// The MPEG-2 video decoder - sequences, pictures and slices parsed into 4:2:0 frames returned in display order. MPEG-1 streams, chroma formats
/// other than 4:2:0, oversized sequences and field pictures are rejected.
/// </summary>
/// <remarks>
/// <b>Picture management.</b> The two reference pictures and a display-output pool live in one decoder-owned <see cref="Picture" /> list; a reference
/// picture is handed out once the next reference arrives or the stream ends.
/// <para />
/// <b>Concealment.</b> Macroblocks of slices that never arrived are filled from a reference, or grey when there is none; a predicted picture without a
/// reference is predicted from grey, and a bidirectional picture without its references is dropped.
/// </remarks>
public sealed class Mpeg2Decoder : IDisposable
{
    private const int MaxWidth = 1920;
    private const int MaxHeight = 1152;

    private const uint SequenceHeaderCode = 0x1B3;
    private const uint GroupStartCode = 0x1B8;
    private const uint ExtensionStartCode = 0x1B5;
    private const uint PictureStartCode = 0x100;
    private const uint FirstSliceCode = 0x101;
    private const uint LastSliceCode = 0x1AF;

    /// <summary>The extension start code identifier of the sequence scalable extension.</summary>
    private const int SequenceScalableExtensionId = 5;

    private readonly SliceDecoder _slices;

    /// <summary>
    /// Error entries carry no picture. A queued picture counts as in use, so Acquire never
    /// overwrites a frame awaiting output.
    /// </summary>
    private readonly Queue<(DecodeResult Result, Picture? Picture)> _results = [];
    /// <summary>
    /// Holds every picture Acquire creates, references included. The grey picture is not in it.
    /// </summary>
    private readonly List<Picture> _pool = [];

    /// <summary>
    /// The matrices in force. Each sequence header resets them, and picture overrides replace them
    /// until the next one.
    /// </summary>
    private readonly byte[] _intraMatrix = new byte[64];
    private readonly byte[] _nonIntraMatrix = new byte[64];

    private SequenceHeader _sequence;
    private bool _haveSequence;
    private Mpeg2Error _sequenceError;

    private Picture? _olderReference;
    private Picture? _newerReference;
    /// <summary>
    /// Set while the newest reference has been decoded but not yet queued for output.
    /// </summary>
    private bool _newerReferencePending;
    private Picture? _grey;

    private bool _gopClosed;
    private bool _gopBroken;
    private int _gopReferences;

    /// <summary>
    /// The frame last handed out by Receive. It stays out of reuse until the next Receive, Unref or
    /// Flush.
    /// </summary>
    private Picture? _shown;
    private bool _endOfStream;
    private bool _disposed;

    /// <summary>Creates a decoder running the portable separable IDCT.</summary>
    public Mpeg2Decoder()
        : this(exactIdct: false)
    {
    }

    /// <summary>Creates a decoder with the vector kernels enabled - <paramref name="exactIdct" /> selects the exact IDCT.</summary>
    internal Mpeg2Decoder(bool exactIdct)
        : this(exactIdct, true)
    {
    }

    /// <summary>
    /// Creates a decoder - <paramref name="exactIdct" /> selects the exact IDCT and <paramref name="simd" /> the <see cref="Dsp.Simd" /> kernels.
    /// </summary>
    internal Mpeg2Decoder(bool exactIdct, bool simd)
        => _slices = new SliceDecoder(exactIdct, simd);

    /// <summary>Width of the displayed frame in pels; 0 before the first sequence header.</summary>
    public int FrameWidth => _shown?.DisplayWidth ?? (_haveSequence ? _sequence.Width : 0);
    public int FrameHeight => _shown?.DisplayHeight ?? (_haveSequence ? _sequence.Height : 0);

    /// <summary>Whether the displayed frame is interlaced.</summary>
    public bool FrameInterlaced => _shown?.Interlaced ?? false;

    public bool FrameTopFieldFirst => _shown?.TopFieldFirst ?? false;

    /// <summary>The reason of the latest error result.</summary>
    public Mpeg2Error LastError { get; private set; }

    /// <summary>Dual-prime macroblocks decoded.</summary>
    public long DualPrimeMacroblocks => _slices.DualPrimeMacroblocks;

    /// <summary>Macroblocks concealed around missing slices across the whole stream.</summary>
    public long ConcealedMacroblocks { get; private set; }

    /// <summary>Bidirectional pictures skipped before decoding because their references were missing.</summary>
    public long DroppedPictures { get; private set; }

    /// <summary>
    /// Decodes the coded pictures in <paramref name="data" /> with the headers before them; each picture carries <paramref name="tag" /> to its frame.
    /// Returns 0, errors queued as results, or -1 when the data holds no picture start code.
    /// </summary>
    public int Send(ReadOnlySpan<byte> data, long tag)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var r = new BitReader(data);
        var pictures = 0;

        // Each header parser leaves the reader on the next start code it does not consume.
        while (Headers.NextStartCode(ref r))
        {
            var code = r.PeekBits(32);

            switch (code)
            {
                case SequenceHeaderCode:
                    r.SkipBits(32);

                    if (!ReadSequence(ref r))
                    {
                        return Reject(Mpeg2Error.SliceError);
                    }

                    break;

                case ExtensionStartCode when IsScalableExtension(in r):
                    // Scalable sequences are refused on each of their pictures.
                    _sequenceError = Mpeg2Error.ScalableUnsupported;
                    Headers.SkipUserDataAndUnknownExtensions(ref r);
                    break;

                case GroupStartCode:
                    r.SkipBits(32);

                    if (Headers.TryReadGroup(ref r, out var group))
                    {
                        _gopClosed = group.ClosedGop;
                        _gopBroken = group.BrokenLink;
                        _gopReferences = 0;
                    }

                    break;

                case PictureStartCode:
                    r.SkipBits(32);
                    pictures++;
                    DecodePicture(ref r, tag);
                    break;

                default:
                    // User data, other extensions and slices outside a picture are stepped over.
                    Headers.SkipUserDataAndUnknownExtensions(ref r);
                    break;
            }
        }

        return pictures == 0 ? NoPicture() : 0;
    }

    /// <summary>
    /// Signals the end of the stream: the last reference picture is queued for output and pictures already decoded are received as usual.
    /// </summary>
    public int SendEof()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Queued before the flag is set, so Receive returns the last reference before EndOfStream.
        // A second call queues nothing.
        QueueNewerReference();
        _endOfStream = true;

        return 0;
    }

    /// <summary>
    /// Takes the next result - frames are returned in display order, a reference picture once the next reference has been decoded or after
    /// <see cref="SendEof" />.
    /// </summary>
    public DecodeResult Receive(out long tag)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Clearing first releases the previous frame on every call, so CopyTo throws after a
        // result that is not a frame. tag stays 0 for such results.
        _shown = null;
        tag = 0;

        if (_results.TryDequeue(out var next))
        {
            if (next.Result == DecodeResult.Frame)
            {
                _shown = next.Picture;
                tag = _shown!.Tag;
            }

            return next.Result;
        }

        // EndOfStream comes only once the queue is empty.
        return _endOfStream ? DecodeResult.EndOfStream : DecodeResult.NeedInput;
    }

    /// <summary>Releases the picture the latest <see cref="Receive" /> handed over.</summary>
    public void Unref()
        => _shown = null;

    /// <summary>Drops the references, the pictures awaiting output and the GOP state.</summary>
    public void Flush()
    {
        // The pool, the grey picture, the sequence header and the matrices survive, so pictures
        // decode again without a new sequence header.
        _results.Clear();
        _shown = null;
        _olderReference = _newerReference = null;
        _newerReferencePending = false;
        _endOfStream = false;
        _gopClosed = false;
        _gopBroken = false;
        _gopReferences = 0;
    }

    /// <summary>Copies the frame last handed over at its display dimensions into the caller's planes.</summary>
    public void CopyTo(Span<byte> y, int yStride, Span<byte> u, int uStride, Span<byte> v, int vStride)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var picture = _shown ?? throw new InvalidOperationException("no frame has been received");
        // Chroma sizes round up, so a width of 721 copies 361 chroma pels. Each destination span
        // must hold (rows - 1) x stride + row width bytes, or Slice throws.
        int width = picture.DisplayWidth, height = picture.DisplayHeight, chromaWidth = (width + 1) / 2, chromaHeight = (height + 1) / 2;

        for (var row = 0; row < height; row++)
        {
            picture.Y.AsSpan(picture.YOffset + (row * picture.Stride), width).CopyTo(y.Slice(row * yStride, width));
        }

        for (var row = 0; row < chromaHeight; row++)
        {
            var src = picture.COffset + (row * picture.ChromaStride);

            picture.U.AsSpan(src, chromaWidth).CopyTo(u.Slice(row * uStride, chromaWidth));
            picture.V.AsSpan(src, chromaWidth).CopyTo(v.Slice(row * vStride, chromaWidth));
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Later calls to SendEof, Receive and CopyTo throw ObjectDisposedException.
        Flush();
        _pool.Clear();
        _grey = null;
        _disposed = true;
    }

    private bool ReadSequence(ref BitReader r)
    {
        // Parsed into a copy, so a header that fails to read leaves the previous sequence in
        // place.
        var header = _sequence;

        if (!Headers.TryReadSequence(ref r, ref header))
        {
            return false;
        }

        _sequence = header;
        _haveSequence = true;

        // Conformance errors are reported on each picture of the sequence.

        _sequenceError = header.HasExtension
            ? header.ChromaFormat != 1
                ? Mpeg2Error.ChromaFormatUnsupported
                : header.Width is > 0 and <= MaxWidth && header.Height is > 0 and <= MaxHeight ? Mpeg2Error.None : Mpeg2Error.SizeUnsupported
            : Mpeg2Error.Mpeg1Unsupported;

        // A new sequence header discards any picture overrides of the matrices.
        MemoryMarshal.CreateReadOnlySpan(ref header.IntraMatrix[0], 64).CopyTo(_intraMatrix);
        MemoryMarshal.CreateReadOnlySpan(ref header.NonIntraMatrix[0], 64).CopyTo(_nonIntraMatrix);

        return true;
    }

    /// <summary>Whether an extension start code carries the sequence scalable extension; the reader is not advanced.</summary>
    private static bool IsScalableExtension(in BitReader r)
    {
        var probe = r;

        probe.SkipBits(32);

        return probe.PeekBits(4) == SequenceScalableExtensionId;
    }

    private int DecodePicture(ref BitReader r, long tag)
    {
        // A picture before any sequence header has no size, so it is rejected.
        if (!_haveSequence)
        {
            return Reject(Mpeg2Error.SliceError);
        }

        if (_sequenceError != Mpeg2Error.None)
        {
            return Reject(_sequenceError);
        }

        if (!Headers.TryReadPicture(ref r, in _sequence, out var header))
        {
            return Reject(Mpeg2Error.SliceError);
        }

        if (header.HasIntraMatrixOverride)
        {
            MemoryMarshal.CreateReadOnlySpan(ref header.IntraMatrixOverride[0], 64).CopyTo(_intraMatrix);
        }

        if (header.HasNonIntraMatrixOverride)
        {
            MemoryMarshal.CreateReadOnlySpan(ref header.NonIntraMatrixOverride[0], 64).CopyTo(_nonIntraMatrix);
        }

        if (!header.HasExtension)
        {
            return Reject(Mpeg2Error.Mpeg1Unsupported);
        }

        // 3 is a frame picture; both field structures are rejected.
        if (header.PictureStructure != 3)
        {
            return Reject(Mpeg2Error.FieldPictureUnsupported);
        }

        if (header.IntraDcPrecision == 3)
        {
            return Reject(Mpeg2Error.SliceError);
        }

        if (!FCodesValid(in header))
        {
            return Reject(Mpeg2Error.SliceError);
        }

        // Coded sizes round up to whole macroblocks. An interlaced sequence rounds its height to
        // 32 so each field gets whole macroblock rows: a height of 584 codes as 592 progressive
        // but 608 interlaced.
        int mbWidth = (_sequence.Width + 15) / 16, mbHeight;

        if (_sequence.ProgressiveSequence)
        {
            mbHeight = (_sequence.Height + 15) / 16;
        }
        else
        {
            var fieldMbHeight = (_sequence.Height + 31) / 32;

            mbHeight = 2 * fieldMbHeight;
        }

        int codedWidth = mbWidth * 16, codedHeight = mbHeight * 16;

        // References of other coded dimensions are from before a sequence change and are not used.

        var oldRef = SameSize(_olderReference, codedWidth, codedHeight);
        var newRef = SameSize(_newerReference, codedWidth, codedHeight);
        Picture? forward = null, backward = null;

        if (header.CodingType == PictureCodingType.B)
        {
            // A B picture needs the newer reference, and also the older one unless the GOP is
            // closed. In a broken open GOP it is also dropped until a second reference has been
            // counted. A drop queues no error result.
            if (newRef is null || (oldRef is null && !_gopClosed) || (_gopReferences <= 1 && _gopBroken && !_gopClosed))
            {
                DroppedPictures++;

                return 0;
            }

            forward = oldRef;
            backward = newRef;
        }
        else
        {
            _gopReferences++;
        }

        var referenceError = false;

        if (header.CodingType == PictureCodingType.P)
        {
            forward = newRef;

            if (forward is null)
            {
                // The P picture is still decoded, from grey, and still becomes a reference.
                // referenceError keeps a later slice error from queuing a second result for it.
                LastError = Mpeg2Error.MissingReference;
                _results.Enqueue((DecodeResult.Error, null));
                referenceError = true;
                forward = Grey(codedWidth, codedHeight);
            }
        }

        // Acquired only after every rejection, so a rejected or dropped picture takes no buffer.
        var picture = Acquire(codedWidth, codedHeight);

        picture.Tag = tag;
        picture.CodingType = (int)header.CodingType;
        picture.Interlaced = !header.ProgressiveFrame;
        picture.TopFieldFirst = header.TopFieldFirst;
        picture.DisplayWidth = _sequence.Width;
        picture.DisplayHeight = _sequence.Height;

        // A picture with slice errors is still placed, so it is output and may serve as a
        // reference.
        if (!DecodeSlices(ref r, picture, in header, forward, backward, newRef))
        {
            LastError = Mpeg2Error.SliceError;

            if (!referenceError)
            {
                _results.Enqueue((DecodeResult.Error, null));
            }
        }

        Place(picture);

        return 0;
    }

    private bool DecodeSlices(ref BitReader r, Picture picture, in PictureHeader header, Picture? forward, Picture? backward, Picture? previous)
    {
        _slices.BeginPicture(picture, in header, _intraMatrix, _nonIntraMatrix, forward, backward);

        var clean = true;

        // Slices are read until the next start code that is not a slice's, which is left unconsumed.

        while (Headers.NextStartCode(ref r))
        {
            var code = r.PeekBits(32);

            if (code is < FirstSliceCode or > LastSliceCode)
            {
                break;
            }

            r.SkipBits(32);

            // Slice start codes end in 0x01 to 0xAF; that last byte is passed on.
            if (!_slices.DecodeSlice(ref r, (int)code & 0xFF))
            {
                clean = false;
            }
        }

        // Concealment handles a whole slice never arriving - cut streams routinely end mid-picture

        if (_slices.MissingMacroblocks > 0)
        {
            ConcealedMacroblocks += _slices.ConcealMissing(forward ?? previous ?? Grey(picture.Width, picture.Height));
            clean = false;
        }

        return clean;
    }

    private static bool FCodesValid(in PictureHeader header)
    {
        // B pictures carry forward and backward codes, four in all. P pictures and intra pictures
        // with concealment vectors carry two.
        var components = header.CodingType == PictureCodingType.B ? 4 : header.CodingType == PictureCodingType.P || header.ConcealmentMotionVectors ? 2 : 0;

        for (var i = 0; i < components; i++)
        {
            if (header.FCode[i] is 0 or (>= 10 and <= 14))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The picture when it has the given coded size, else none.</summary>
    private static Picture? SameSize(Picture? picture, int width, int height)
        => picture is null || picture.Width != width || picture.Height != height ? null : picture;

    /// <summary>A mid-grey picture of the given size, kept for reuse.</summary>
    private Picture Grey(int width, int height)
    {
        // Rebuilt only when the coded size changes. It is not in the pool, so Acquire never hands
        // it out.
        if (_grey is null || _grey.Width != width || _grey.Height != height)
        {
            _grey = new Picture(width, height);
            Array.Fill(_grey.Y, (byte)128);
            Array.Fill(_grey.U, (byte)128);
            Array.Fill(_grey.V, (byte)128);
        }

        return _grey;
    }

    private void Place(Picture picture)
    {
        // B pictures are never references and are output at once. A reference waits for the next
        // reference or the end, so coded I0 P3 B1 B2 comes out as I0 (when P3 arrives), B1, B2,
        // then P3.
        if (picture.CodingType == (int)PictureCodingType.B)
        {
            _results.Enqueue((DecodeResult.Frame, picture));

            return;
        }

        // The edges are replicated before the picture serves as a reference, and the previous newest reference is queued for output now.

        picture.ReplicateEdges();
        // Must run before the newest reference is replaced, or that reference would never be
        // output. The picture dropped from _olderReference becomes free for Acquire once it is no
        // longer queued or shown.
        QueueNewerReference();
        _olderReference = _newerReference;
        _newerReference = picture;
        _newerReferencePending = true;
    }

    private void QueueNewerReference()
    {
        if (_newerReference is not null && _newerReferencePending)
        {
            _results.Enqueue((DecodeResult.Frame, _newerReference));
            _newerReferencePending = false;
        }
    }

    /// <summary>
    /// A picture of the coded size that is neither a reference, shown nor queued - pooled pictures of another size are discarded.
    /// </summary>
    private Picture Acquire(int width, int height)
    {
        // Walking backwards keeps RemoveAt from skipping entries. A busy picture of another size
        // stays until it is free.
        for (var i = _pool.Count - 1; i >= 0; i--)
        {
            var candidate = _pool[i];

            if (InUse(candidate))
            {
                continue;
            }

            if (candidate.Width != width || candidate.Height != height)
            {
                _pool.RemoveAt(i);

                continue;
            }

            return candidate;
        }

        var picture = new Picture(width, height);

        _pool.Add(picture);

        return picture;
    }

    private bool InUse(Picture picture)
    {
        // Queued frames count too, so nothing awaiting output is overwritten.
        if (ReferenceEquals(picture, _olderReference) || ReferenceEquals(picture, _newerReference) || ReferenceEquals(picture, _shown))
        {
            return true;
        }

        foreach (var queued in _results)
        {
            if (ReferenceEquals(queued.Picture, picture))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>A rejection - the picture is dropped whole and an error result queued.</summary>
    private int Reject(Mpeg2Error error)
    {
        // Returns 0 like a decoded picture; the rejection shows only as the queued error result.
        LastError = error;
        _results.Enqueue((DecodeResult.Error, null));

        return 0;
    }

    /// <summary>Input without a picture start code.</summary>
    private int NoPicture()
    {
        LastError = Mpeg2Error.NoPictureStartCode;

        return -1;
    }
}
