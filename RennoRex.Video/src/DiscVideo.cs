using RennoRex.Codecs;
using RennoRex.Codecs.Mpeg2;
using RennoRex.Video.Mpeg2;
using Microsoft.Win32.SafeHandles;

namespace RennoRex.Video;

/// <summary>
/// Frame source that reads an MPEG-2 video stream file and decodes it group of
/// pictures by group of pictures. Each GOP is read into memory once, its pictures
/// and display positions are recorded and then handed to the decoder in decoding
/// order. Formats this reader cannot play are rejected when the video is opened.
/// </summary>
public sealed class DiscVideo : IFrameSource, IDisposable
{
    /// <summary>Zeroes appended after a GOP so the decoder can run ahead at the end of it.</summary>
    private const int Padding = 4 * 16;

    /// <summary>Largest forward jump GetFrame decodes through instead of restarting the stream.</summary>
    private const int SeekThreshold = 12;

    /// <summary>
    /// Guards the decoder, the GOP buffer and the stream state; every public entry point takes it.
    /// </summary>
    private readonly object _sync = new();

    private readonly SafeFileHandle _file;
    private readonly long _fileLength;
    private readonly DiscIndex _index;
    private readonly long _entry0;
    private readonly byte[] _seqBlock;      // sequence header (with its extensions)
    private readonly long[] _gopStart;      // -1 until resolved
    private readonly int[] _leading;        // -1 until read from the picture's temporal_reference
    private readonly Mpeg2Decoder _decoder;

    private readonly FramePool _pool;
    /// <summary>
    /// Holds the sequence prefix, one GOP's data and Padding zero bytes. It only grows.
    /// </summary>
    private byte[] _buf = new byte[1 << 20];

    // Pictures of the loaded GOP, in decoding order; Start/Length index into _buf.
    private int _gopLoaded = -1;
    private int _bufLen;
    private PicEntry[] _pics = new PicEntry[64];
    private int _picCount;
    private int _picPos;

    // Sequential decoding stream. _nextOutput is monotonic: everything below it is discarded.
    private bool _cursorActive;
    private int _nextGop;
    /// <summary>
    /// Tags below this are dropped on output, and B pictures below it are not fed at all.
    /// </summary>
    private int _discardBelow;
    private int _nextOutput;
    /// <summary>
    /// EOF is sent once per stream start. After that the loop only drains the decoder.
    /// </summary>
    private bool _eofSent;
    private bool _endReached;   // answer leftover GetFrame calls for the rest of the session
    private bool _disposed;

    /// <summary>
    /// Key in <see cref="Exception.Data"/> that marks the <see cref="InvalidDataException"/>
    /// thrown when the video's MPEG-2 format cannot be played; such errors are
    /// recognized by <see cref="IsUnsupportedFormat"/>.
    /// </summary>
    public const string UnsupportedFormatKey = "UnsupportedFormat";

    /// <summary>
    /// Takes ownership of the file handle and the decoder, and Dispose releases both.
    /// </summary>
    private DiscVideo(SafeFileHandle file, long fileLength, DiscIndex index,
                      VideoInfo info, Mpeg2Decoder decoder, byte[] seqBlock)
    {
        _seqBlock = seqBlock;
        _gopStart = new long[index.GopCount];
        Array.Fill(_gopStart, -1L);

        _file = file;
        _fileLength = fileLength;
        _index = index;
        _entry0 = index.Offset[0];
        _leading = new int[index.GopCount];
        Array.Fill(_leading, -1);
        _decoder = decoder;
        Info = info;
        _pool = new FramePool(info.Width, info.Height, 2);
    }

    public VideoInfo Info { get; }
    public FramePool Pool => _pool;
    public int Width => Info.Width;
    public int Height => Info.Height;
    public Rational FrameRate => Info.FrameRate;
    public int FrameCount => Info.FrameCount;
    public Rational DisplayAspectRatio => Info.DisplayAspectRatio;
    public bool ProgressiveSequence => Info.ProgressiveSequence;
    public FieldOrder FieldOrder => Info.FieldOrder;
    public DiscIndex Index => _index;

    /// <summary>Pictures fed to the decoder (decode statistics).</summary>
    public long PicturesFed { get; private set; }
    /// <summary>Gaps in the sequence of frames delivered so far.</summary>
    public long MissingFrames { get; private set; }
    /// <summary>Decode errors reported by the decoder.</summary>
    public long DecodeErrors { get; private set; }

    /// <summary>Optional observer of the calls into the decoder.</summary>
    internal IDecoderProbe Probe { get; set; }

    /// <summary>
    /// Opens a video; without an index file the index is built by scanning the video.
    /// </summary>
    public static DiscVideo Open(string videoPath, string? indexPath = null, int decoderThreads = 1)
    {
        // The decoder is released if Open fails. Otherwise the DiscVideo owns it and releases it
        // in Dispose.
        var decoder = new Mpeg2Decoder();
        try
        {
            return Open(videoPath, indexPath, decoder);
        }
        catch
        {
            decoder.Dispose();
            throw;
        }
    }

    /// <summary>Opens a video; the caller supplies the decoder.</summary>
    internal static DiscVideo Open(string videoPath, string? indexPath, Mpeg2Decoder decoder)
    {
        var index = indexPath != null ? DiscIndex.Load(indexPath) : DiscIndex.Scan(videoPath);
        var file = File.OpenHandle(videoPath, FileMode.Open, FileAccess.Read,
                                   FileShare.Read, FileOptions.RandomAccess);
        try
        {
            long fileLength = RandomAccess.GetLength(file);
            // Only the last entry is compared with the file length.
            if (index.Offset[^1] >= fileLength)
                throw new InvalidDataException("Index points beyond the end of the video.");

            // Verify the video really matches the index and read its sequence header.
            var head = new byte[8192];
            // Parsing is limited to the bytes actually read, so the sequence header and its
            // extensions must lie within the first 8192 bytes.
            var headLength = RandomAccess.Read(file, head, 0);
            if (!Mpeg2Parser.TryParseSequence(head.AsSpan(0, headLength), out var seq))
                throw new InvalidDataException("The video does not start with an MPEG-2 sequence header.");

            // This leaves room for the picture header and the coding extension that follows it.
            var pic0 = new byte[96];
            var pic0Length = RandomAccess.Read(file, pic0, index.Offset[0]);
            if (!Mpeg2Parser.TryParsePicture(pic0.AsSpan(0, pic0Length), out var picture))
                throw new InvalidDataException(
                    "The index does not point at a picture start code (00 00 01 00).");

            // Reject formats this reader cannot play, naming the specific reason.
            if (Mpeg2Parser.UnsupportedReason(seq, picture) is { } reason)
                throw UnsupportedFormat(reason);

            // Field order comes from the first indexed picture only. It is progressive if the
            // sequence or that frame is, Unknown when the picture has no coding extension, and
            // otherwise follows top_field_first.
            var fieldOrder = seq.ProgressiveSequence || (picture.HasExtension && picture.ProgressiveFrame)
                ? FieldOrder.Progressive
                : !picture.HasExtension
                    ? FieldOrder.Unknown
                    : picture.TopFieldFirst ? FieldOrder.TopFieldFirst : FieldOrder.BottomFieldFirst;
            var info = new VideoInfo(seq.Width, seq.Height, seq.FrameRate, index.FrameCount,
                                     Mpeg2Parser.DisplayAspect(seq.AspectCode, seq.Width, seq.Height),
                                     seq.ProgressiveSequence, fieldOrder);

            var seqBlock = SequenceBlock(head.AsSpan(0, headLength));
            return new DiscVideo(file, fileLength, index, info, decoder, seqBlock);
        }
        catch
        {
            // Only the handle is released here. A decoder passed to this overload stays with the
            // caller on failure.
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// True if the exception was thrown for a format this reader cannot play, as
    /// opposed to the file failing to parse at all.
    /// </summary>
    public static bool IsUnsupportedFormat(Exception error)
        => error.Data.Contains(UnsupportedFormatKey);

    /// <summary>
    /// The Data entry is what IsUnsupportedFormat checks.
    /// </summary>
    private static InvalidDataException UnsupportedFormat(string reason)
        => new(reason) { Data = { [UnsupportedFormatKey] = true } };

    public VideoFrame GetFrame(int n)
    {
        if (!TryGetFrame(n, out var frame))
            throw new InvalidDataException($"Frame {n} could not be decoded.");
        return frame;
    }

    public bool TryGetFrame(int n, out VideoFrame? frame)
    {
        frame = null;
        // The unsigned compare rejects negative frames and frames past the end in one test.
        if ((uint)n >= (uint)Info.FrameCount)
            return false;

        lock (_sync)
        {
            ThrowIfDisposed();

            // The stream is reused when n lies at most SeekThreshold frames ahead, and the frames
            // in between are decoded and dropped instead of flushing and restarting. With
            // _nextOutput at 100, n = 112 continues the stream. n = 113, n = 99, or a stream that
            // already reached its end starts over.
            if (_cursorActive && !_endReached && n >= _nextOutput && n - _nextOutput <= SeekThreshold)
            {
                _discardBelow = Math.Max(_discardBelow, n);
                _nextOutput = Math.Max(_nextOutput, n);
            }
            else
                StartAt(n);

            if (!ReadNextLocked(out var vf))
                return false;

            // Output never goes below _nextOutput, which is at least n here, so a different number
            // means frame n was skipped. The frame is released and the stream stays past n.
            if (vf!.Number != n)
            {
                vf.Dispose();
                return false;
            }
            frame = vf;
            return true;
        }
    }

    /// <summary>
    /// Positions the sequential stream at <paramref name="frame"/>, clamped to the
    /// video's frames; the next read decodes from there.
    /// </summary>
    public void SeekSequential(int frame)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            StartAt(Math.Clamp(frame, 0, Info.FrameCount - 1));
        }
    }

    /// <summary>
    /// Next frame of the decoding stream. The stream starts at the beginning or
    /// at the last frame asked for with GetFrame; frames that fell below it are
    /// sent to the decoder (references) and then discarded.
    /// </summary>
    public bool ReadNext(out VideoFrame frame)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            // The stream starts at frame 0 only when none exists. After GetFrame it continues
            // after the frame returned.
            if (!_cursorActive)
                StartAt(0);
            return ReadNextLocked(out frame);
        }
    }

    /// <summary>
    /// GOP index <see cref="StartAt"/> decodes from, given a frame index. A frame
    /// among the leading B pictures of a GOP is started one GOP earlier, so the
    /// references those pictures need are decoded first.
    /// </summary>
    internal int StartGopFor(int frame)
    {
        var j = _index.FindGop(frame);
        // Example: GOP j starts at frame 300 and has two leading B pictures. Frames 300 and 301
        // then start at GOP j - 1, whose last reference they need, while frame 302 starts at GOP
        // j. GOP 0 never backs up.
        return j > 0 && frame - _index.FirstFrame[j] < LeadingBCount(j) ? j - 1 : j;
    }

    /// <summary>
    /// Moves the decoding stream to start at <paramref name="frame"/>. The frame
    /// is returned by the next read; decoding starts at the GOP chosen by
    /// <see cref="StartGopFor"/>.
    /// </summary>
    private void StartAt(int frame)
    {
        _decoder.Flush();
        Probe?.Flushed();
        _nextGop = StartGopFor(frame);
        _gopLoaded = -1;
        _picCount = _picPos = 0;
        // Both limits start at the target, so earlier frames decoded from the chosen GOP are
        // dropped.
        _discardBelow = frame;
        _nextOutput = frame;
        _eofSent = false;
        _endReached = false;
        _cursorActive = true;
    }

    private bool ReadNextLocked(out VideoFrame? frame)
    {
        frame = null;
        // Receives the frame number that was passed to Send with the picture.
        long tag = 0;
        while (true)
        {
            var probe = Probe;
            probe?.BeforeCall();
            var r = _decoder.Receive(out tag);
            probe?.AfterCall();
            if (r == DecodeResult.Frame)
            {
                // Tags below _discardBelow were decoded only as references. Tags below _nextOutput
                // were already delivered or skipped. Tags at or past FrameCount come from temporal
                // references that run past the last frame.
                if (tag < _discardBelow || tag < _nextOutput || tag >= Info.FrameCount)
                    continue;

                int n = (int)tag;
                // The rented frame is disposed if copying fails. On success the caller owns it.
                var vf = _pool.Rent(n);
                try
                {
                    probe?.BeforeCall();
                    CopyFrame(vf);
                    probe?.AfterCall();
                }
                catch
                {
                    vf.Dispose();
                    throw;
                }

                // A frame ahead of _nextOutput counts the skipped ones as missing. With
                // _nextOutput at 40, frame 42 adds 2.
                if (n > _nextOutput)
                    MissingFrames += n - _nextOutput;
                _nextOutput = n + 1;
                frame = vf;
                return true;
            }
            // Setting _endReached makes the next GetFrame restart instead of reading on.
            if (r == DecodeResult.EndOfStream)
            {
                _endReached = true;
                return false;
            }
            if (r == DecodeResult.Error)
                DecodeErrors++;
            else if (_picPos < _picCount)
                FeedPicture(_picPos++);
            else if (_nextGop < _index.GopCount)
            {
                LoadGop(_nextGop);
                _nextGop++;
            }
            else if (!_eofSent)
            {
                _eofSent = true;
                probe?.BeforeCall();
                _decoder.SendEof();
                probe?.AfterCall();
                probe?.SentEof();
            }
            else
            {
                _endReached = true;
                return false;
            }
        }
    }

    // B pictures before the first frame of the stream are skipped; the other
    // pictures are still needed as references.
    private void FeedPicture(int i)
    {
        var p = _pics[i];
        // The frame number is the GOP's first frame plus the display position, so FirstFrame 300
        // and temporal_reference 2 give frame 302.
        int n = _index.FirstFrame[_gopLoaded] + p.Tr;
        // B pictures never serve as references, so one before the start would only be decoded to
        // be dropped.
        if (p.Type == Mpeg2Parser.PictureCoding.B && n < _discardBelow)
            return;
        var data = new ReadOnlySpan<byte>(_buf, p.Start, p.Length);
        var probe = Probe;
        probe?.BeforeCall();
        int result = _decoder.Send(data, n);
        probe?.AfterCall();
        PicturesFed++;
        if (result < 0)
            DecodeErrors++;
        // Tells the probe whether this is the last picture of the last GOP.
        probe?.Sent(data, n, _gopLoaded == _index.GopCount - 1 && i == _picCount - 1);
    }

    private void CopyFrame(VideoFrame vf)
    {
        if (_decoder.FrameWidth != vf.Width || _decoder.FrameHeight != vf.Height)
            throw new InvalidDataException(
                $"Decoded picture is {_decoder.FrameWidth}x{_decoder.FrameHeight}, expected {vf.Width}x{vf.Height}.");

        // The three planes lie one after another in the frame's buffer.
        var pixels = vf.WritableData;
        _decoder.CopyTo(pixels[..vf.YSize], vf.YStride,
                        pixels.Slice(vf.YSize, vf.CSize), vf.UStride,
                        pixels.Slice(vf.YSize + vf.CSize, vf.CSize), vf.VStride);

        vf.Interlaced = _decoder.FrameInterlaced;
        vf.TopFieldFirst = _decoder.FrameTopFieldFirst;
    }

    // Number of leading B pictures of a GOP: the temporal_reference of the
    // picture at its index entry, or zero when no picture starts there.
    private int LeadingBCount(int j)
    {
        var n = _leading[j];
        if (n >= 0)
            return n;

        Span<byte> head = stackalloc byte[6];
        // temporal_reference is the 10 bits after the picture start code: all of byte 4 and the
        // top two bits of byte 5, so bytes 0x00, 0x80 give 2. A short read or a missing start code
        // yields 0, which is cached like any other count.
        n = RandomAccess.Read(_file, head, _index.Offset[j]) >= 6
            && head[0] == 0 && head[1] == 0 && head[2] == 1 && head[3] == Mpeg2Parser.PictureStartCode
                ? (head[4] << 2) | (head[5] >> 6)
                : 0;
        _leading[j] = n;
        return n;
    }

    // Start of a GOP's data in the file: a sequence header at the same distance
    // in front of the entry as at the start of the video, or else the group
    // header in front of the entry together with the sequence header, extension
    // and user data units right before it.
    private long GopStart(int j)
    {
        var cached = _gopStart[j];
        if (cached >= 0)
            return cached;

        long anchor = _index.Offset[j];
        // The first entry sits _entry0 bytes after the file start, behind the leading headers. If
        // a GOP repeats that layout, its sequence header lies the same distance before its entry.
        // With _entry0 = 140 and an entry at 500000, position 499860 is checked.
        long start = anchor - _entry0;
        if (j == 0)
            start = 0;
        else if (start < 0 || !HasSequenceHeaderAt(start))
        {
            // Backwards search in growing windows for the last group header in
            // front of the entry. A picture or slice start code found before any
            // group header means there is none.
            int headerIndex = -1;
            long windowStart = 0;
            List<(int Pos, byte Code)> codes = [];
            byte[]? block;
            // Windows of 512, 4096, 32768 and 262144 bytes are tried, because the next step would
            // pass 1 MiB. The search also ends when a window reaches the file start or meets a
            // picture or slice code first.
            for (int windowSize = 512; windowSize <= 1 << 20 && headerIndex < 0; windowSize *= 8)
            {
                windowStart = Math.Max(0, anchor - windowSize);
                // Each window is read afresh from its own start, and its start codes are collected
                // again.
                block = new byte[(int)(anchor - windowStart)];
                var blockLength = RandomAccess.Read(_file, block, windowStart);
                var span = block.AsSpan(0, blockLength);

                codes = [];
                var p = 0;
                while ((p = Mpeg2Parser.FindStartCode(span, p, out var code)) >= 0)
                {
                    codes.Add((p, code));
                    // Steps past the three-byte prefix so the same start code is not found again.
                    p += 3;
                }
                bool cut = false;
                for (int k = codes.Count - 1; k >= 0; k--)
                {
                    var code = codes[k].Code;
                    if (code == Mpeg2Parser.GroupStartCode)
                    {
                        headerIndex = k;
                        break;
                    }
                    if (code <= Mpeg2Parser.LastSliceCode)
                    {
                        cut = true;
                        break;
                    }
                }
                if (windowStart == 0 || cut)
                    break;
            }
            if (headerIndex < 0)
                throw new InvalidDataException(
                    $"No group header found in front of GOP {j}; the index does not match the video.");

            // Back up over whatever precedes the group header that still belongs
            // to this GOP (sequence header, extensions, user data); anything else
            // stops the walk.
            var kStart = headerIndex;
            while (kStart > 0)
            {
                var code = codes[kStart - 1].Code;
                if (code is not (Mpeg2Parser.SequenceHeaderCode or Mpeg2Parser.ExtensionStartCode or Mpeg2Parser.UserDataStartCode))
                    break;
                kStart--;
            }
            // Pos is relative to the window, so the window's file offset is added.
            start = windowStart + codes[kStart].Pos;
        }
        // Every path leaves start at zero or above, so the -1 marker is never cached.
        _gopStart[j] = start;
        return start;
    }

    private bool HasSequenceHeaderAt(long position)
    {
        Span<byte> head = stackalloc byte[4];
        return RandomAccess.Read(_file, head, position) >= 4
            && head[0] == 0 && head[1] == 0 && head[2] == 1
            && head[3] == Mpeg2Parser.SequenceHeaderCode;
    }

    // Sequence header (with its extensions) as it appears at the start of the
    // video, up to the first group header or picture; it is put in front of GOPs
    // that do not carry their own.
    private static byte[] SequenceBlock(ReadOnlySpan<byte> head)
    {
        int p = 0;
        int end = -1;
        while ((p = Mpeg2Parser.FindStartCode(head, p, out var code)) >= 0)
        {
            if (code is Mpeg2Parser.GroupStartCode or Mpeg2Parser.PictureStartCode)
            {
                end = p;
                break;
            }
            p += 3;
        }
        return (end > 0 ? head[..end] : head[..Math.Min(head.Length, 0)]).ToArray();
    }

    private void LoadGop(int j)
    {
        long start = GopStart(j);
        // A GOP's data ends where the next one's starts, including the headers in front of the
        // next entry. The last GOP runs to the end of the file.
        long end = j + 1 < _index.GopCount ? GopStart(j + 1) : _fileLength;
        if (start < 0 || end > _fileLength || end <= start)
            throw new InvalidDataException($"Bad GOP range for GOP {j}.");

        // A GOP longer than int.MaxValue bytes throws OverflowException instead of wrapping.
        int gopLen = checked((int)(end - start));
        // A GOP without its own sequence header gets the one from the start of the video in front
        // of it, so the buffer always begins with a sequence header, as checked below.
        bool standalone = HasSequenceHeaderAt(start);
        int prefixLen = standalone ? 0 : _seqBlock.Length;
        int dataLen = prefixLen + gopLen;

        // The buffer at least doubles, so growth stays rare. Old contents need not be kept, since
        // everything up to dataLen + Padding is rewritten.
        if (_buf.Length < dataLen + Padding)
            _buf = new byte[Math.Max(dataLen + Padding, _buf.Length * 2)];

        _seqBlock.AsSpan(0, prefixLen).CopyTo(_buf);
        int read = 0;
        // RandomAccess.Read may return fewer bytes than asked. Zero means the file ended before
        // the GOP did.
        while (read < gopLen)
        {
            int got = RandomAccess.Read(_file, _buf.AsSpan(prefixLen + read, gopLen - read), start + read);
            if (got <= 0)
                throw new EndOfStreamException("Unexpected end of video file.");
            read += got;
        }

        // Zero padding after the GOP's data.
        Array.Clear(_buf, dataLen, Padding);

        _bufLen = dataLen;
        var buffer = _buf.AsSpan(0, dataLen);
        if (dataLen < 8
            || buffer[0] != 0 || buffer[1] != 0 || buffer[2] != 1
            || buffer[3] != Mpeg2Parser.SequenceHeaderCode)
            throw new InvalidDataException(
                $"GOP {j} does not start with a sequence header; the index does not match the video.");

        _picCount = 0;
        int p = Mpeg2Parser.FindPicture(buffer, 0);
        while (p >= 0)
        {
            // Searching from p + 4 skips the current picture's own start code.
            int next = Mpeg2Parser.FindPicture(buffer, p + 4);
            int unitStart = _picCount == 0 ? 0 : p; // first unit takes the sequence block
            // Each unit runs to the next picture start code, so headers between pictures travel
            // with the picture before them. The last unit ends at dataLen, not in the padding.
            int unitEnd = next >= 0 ? next : dataLen;
            if (_picCount == _pics.Length)
                Array.Resize(ref _pics, _pics.Length * 2);
            // A header cut short by the end of the buffer keeps temporal_reference 0 and type I,
            // so that picture is never skipped as a B picture.
            int tr = 0, type = Mpeg2Parser.PictureCoding.I;
            if (p + 6 <= dataLen)
            {
                tr = (buffer[p + 4] << 2) | (buffer[p + 5] >> 6);
                // picture_coding_type is the three bits after temporal_reference. Byte 5 = 0x88
                // gives low temporal_reference bits 2 and type 1.
                type = (buffer[p + 5] >> 3) & 7;
            }
            _pics[_picCount++] = new PicEntry { Start = unitStart, Length = unitEnd - unitStart, Type = type, Tr = tr };
            p = next;
        }
        _picPos = 0;
        _gopLoaded = j;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DiscVideo));
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            // The flag is set first, so a second call returns at once and later calls throw
            // ObjectDisposedException.
            _disposed = true;
            _decoder.Dispose();
            _file.Dispose();
        }
    }

    private struct PicEntry
    {
        public int Start;
        public int Length;
        public int Type;
        public int Tr;
    }
}
