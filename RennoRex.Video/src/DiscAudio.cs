using RennoRex.Codecs.Vorbis;
using RennoRex.Codecs.Dsp;
using System;
using System.IO;
using System.Threading;

namespace RennoRex.Video;

/// <summary>
/// An LDP audio track decoded and resampled for playback. Vorbis decode and resampling both work in
/// chunks, so they need a FIFO between whatever granularity the source produces and what the output
/// requests.
///
/// Seeking by frame number rounds to the nearest output sample.
/// </summary>
public sealed class DiscAudio : IDisposable
{
    /// <summary>Interface for PCM audio data.</summary>
    internal interface IPcmSource : IDisposable
    {
        /// <summary>
        /// Rate of the frames returned by Read, in Hz.
        /// </summary>
        int SampleRate { get; } // native rate
        /// <summary>
        /// Counted in stereo frames, not in individual shorts.
        /// </summary>
        long TotalSamples { get; } // -1 if unknown
        /// <summary>
        /// The position is in source frames at the native rate. Values outside the track are
        /// clamped by MemorySource and passed straight on by VorbisSource.
        /// </summary>
        void Seek(long frame);
        /// <summary>Interleaved Left-Right stereo PCM sample data.</summary>
        int Read(Span<short> interleavedStereo);
    }

    /// <summary>A VorbisFile wrapped in a PCM Source.</summary>
    private sealed class VorbisSource(VorbisFile file) : IPcmSource
    {
        public int SampleRate => file.SampleRate;
        public long TotalSamples => file.TotalSamples;
        public void Seek(long frame) => file.Seek(frame);
        public int Read(Span<short> interleavedStereo) => file.Read(interleavedStereo);
        public void Dispose() => file.Dispose();
    }

    /// <summary>A PCM source from memory.</summary>
    internal sealed class MemorySource(short[] interleavedStereo, int sampleRate) : IPcmSource
    {
        /// <summary>
        /// Read position in frames, kept within 0 to TotalSamples.
        /// </summary>
        long _pos;

        public int SampleRate => sampleRate;
        /// <summary>
        /// One frame is an L/R pair, so an odd trailing short is never returned.
        /// </summary>
        public long TotalSamples => interleavedStereo.Length / 2;
        public void Seek(long frame) => _pos = Math.Clamp(frame, 0, TotalSamples);
        public int Read(Span<short> dst)
        {
            // Returns 0 once the end is reached, which DecodeMore treats as the end of the source.
            int n = (int)Math.Min(dst.Length / 2, TotalSamples - _pos);
            interleavedStereo.AsSpan((int)(_pos * 2), n * 2).CopyTo(dst);
            _pos += n;
            return n;
        }
        public void Dispose() { }
    }

    /// <summary>
    /// Source frames per read, so _in holds 8192 shorts.
    /// </summary>
    const int ChunkFrames = 4096;
    /// <summary>
    /// Position bound of 2^40 frames, so infinite or huge seek times still cast to long and can be
    /// negated.
    /// </summary>
    const long MaxFrame = 1L << 40;

    readonly IPcmSource _source;
    readonly Resampler? _resampler; // null if the rate already matches
    readonly short[] _in = new short[ChunkFrames * 2]; // input (native) chunk
    int _inHead, _inCount; // un-consumed partial input frames
    bool _sourceEnded; // source has no more input frames
    /// <summary>
    /// Flush is skipped when nothing has been fed since the last seek, because such a flush would
    /// produce output with no input behind it.
    /// </summary>
    bool _fedSinceSeek; // flush only if audio went through
    readonly short[] _conv; // output (Sample Rate) scratch

    short[] _fifo; // output frames not yet delivered
    int _fifoHead, _fifoCount;

    long _silenceFrames; // lead in silence for a negative time
    bool _eof; // source ended and FIFO drained
    long _positionFrames; // in output samples
    bool _disposed;
    readonly object _lock = new();

    private DiscAudio(IPcmSource source, int outputRate)
    {
        if (outputRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(outputRate), "The output sample rate must be positive.");

        _source = source;
        SampleRate = outputRate; // post resample rate

        // The resampler exists only when the rates differ, and every path below checks it for
        // null.
        if (source.SampleRate != outputRate)
        {
            // This becomes NotSupportedException so that IsSupported reports the rate as
            // unsupported instead of letting the exception through.
            try { _resampler = new Resampler(source.SampleRate, outputRate, 2); }
            catch (ArgumentException e)
            { throw new NotSupportedException($"The audio track's sample rate ({source.SampleRate} Hz) cannot be converted to {outputRate} Hz.", e); }
        }

        // scratch for the resampled output of one input chunk, which is bounded
        _conv = new short[((int)(ChunkFrames * (long)outputRate / source.SampleRate) + 64) * 2];
        // One second of output to start with; PushFifo grows it as needed.
        _fifo = new short[outputRate * 2]; // starting minimum, but will grow
        long total = source.TotalSamples;
        // An unknown length (-1) or an empty track gives a duration of 0.
        DurationSeconds = total > 0 ? (double)total / source.SampleRate : 0.0;
        // Puts the source, resampler and position into the same state a later seek to 0 would.
        SeekLocked(0.0);
    }

    /// <summary>
    /// The actual sample rate of the output. Defaults to 44,100Hz. If the source audio
    /// sample rate differs, it will be resampled to match the output.
    /// </summary>
    public int SampleRate { get; }

    /// <summary>Always 2, since LDP uses stereo PCM.</summary>
    public int Channels => 2;
    /// <summary>Duration of the track in seconds.</summary>
    public double DurationSeconds { get; }

    /// <summary>The source's native sample rate in Hz.</summary>
    public int SourceSampleRate => _source.SampleRate;

    /// <summary>
    /// Positive values mean the audio track will be ahead of the video track, negative values
    /// mean the audio is delayed.
    /// </summary>
    public double AudioVideoOffsetSeconds { get; set; }

    /// <summary>True once the source is exhausted and the FIFO and lead-in silence have been played out.</summary>
    public bool EndOfStream { get { lock (_lock) return _eof && _fifoCount == 0 && _silenceFrames == 0; } }

    /// <summary>Decoded and resampled position, in samples.</summary>
    public long PositionSamples { get { lock (_lock) return _positionFrames; } }

    /// <summary>Decoded and resampled position, in seconds.</summary>
    public double PositionSeconds => (double)PositionSamples / SampleRate;

    /// <summary>Returns true if the audio track in the given file is supported, with the reason for why</summary>
    public static bool IsSupported(string trackPath, out string reason)
    {
        // A trial open at a fixed rate, disposed at once; only whether construction throws
        // matters.
        try { using (Open(trackPath, 44100)) { reason = ""; return true; } }
        catch (Exception e) when (e is NotSupportedException or System.IO.InvalidDataException or System.IO.IOException or UnauthorizedAccessException)
        { reason = e.Message; return false; }
    }

    /// <summary>Opens an LDP audio track. Throws a NotSupportedException if unsupported. Other failures generate a System.IO exception.</summary>
    public static DiscAudio Open(string path, int outputSampleRate = 44100)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Audio track not found.", path);

        var file = VorbisFile.Open(path);
        // The file is disposed only if construction fails; otherwise the new instance owns it.
        try { return new DiscAudio(new VorbisSource(file), outputSampleRate); }
        catch { file.Dispose(); throw; }
    }

    /// <summary>
    /// Takes ownership of the source even on failure, so callers must not dispose it after a throw.
    /// </summary>
    internal static DiscAudio Open(IPcmSource source, int outputSampleRate)
    {
        try { return new DiscAudio(source, outputSampleRate); }
        catch { source.Dispose(); throw; }
    }

    /// <summary>Seeks to an absolute position in seconds; negative positions play silence first.</summary>
    public void SeekSeconds(double seconds)
    {
        lock (_lock) { ThrowIfDisposed(); SeekLocked(seconds); }
    }

    /// <summary>Seeks to the audio start of a video frame.</summary>
    public void SeekToVideoFrame(int frame, Rational frameRate)
        => SeekSeconds(frame * (double)frameRate.Den / frameRate.Num + AudioVideoOffsetSeconds);

    private void SeekLocked(double seconds)
    {
        // Buffered input and output belong to the old position, so all of it is dropped before the
        // new seek.
        _fifoHead = _fifoCount = 0;
        _inHead = _inCount = 0;
        _silenceFrames = 0;
        _eof = false;
        _sourceEnded = false;
        _fedSinceSeek = false;

        // For example, 1.5 s at 44100 Hz gives 66150. Math.Round sends exact halves to the even
        // value.
        double target = Math.Round(seconds * SampleRate);
        // NaN seeks to 0; ±infinity is clamped to ±2^40.
        long position = double.IsNaN(target) ? 0L : (long)Math.Clamp(target, -MaxFrame, MaxFrame);
        _positionFrames = position;

        // A negative time becomes leading silence. For example, -0.5 s at 44100 Hz gives 22050
        // silent frames, then the source plays from 0. _positionFrames stays negative while the
        // silence is read.
        if (position < 0)
        {
            _silenceFrames = -position;
            position = 0;
        }

        // the resampler maps the output position to the source frame to seek to
        long sourceFrame = _resampler?.Seek(position) ?? position;
        _source.Seek(sourceFrame);

        // Seeking past a known end finishes the stream at once, so Read returns 0 without
        // decoding.
        if (_source.TotalSamples >= 0 && sourceFrame > _source.TotalSamples)
        {
            _sourceEnded = true;
            _eof = true;
        }
    }

    /// <summary>Reads decoded audio into the buffer. The result is interleaved stereo frames, LR.</summary>
    public int Read(Span<short> dst)
    {
        lock (_lock) { ThrowIfDisposed(); return ReadLocked(dst); }
    }

    /// <summary>A Read that does not wait on the decoder. Returns the frames it could read without blocking.</summary>
    public int Fill(Span<short> dst)
    {
        int written = 0;
        // If a seek or read holds the lock, this returns silence instead of waiting. A disposed
        // instance also gives silence rather than throwing.
        if (Monitor.TryEnter(_lock))
        {
            try { if (!_disposed) written = ReadLocked(dst); }
            finally { Monitor.Exit(_lock); }
        }
        // The rest of dst is zeroed, including an odd trailing short, so the caller always
        // receives a full buffer.
        dst.Slice(written * 2).Clear();
        return written;
    }

    private int ReadLocked(Span<short> dst)
    {
        // An odd trailing short in dst is left untouched.
        int want = dst.Length / 2;
        int filled = 0;

        // Order matters: lead-in silence plays before any decoded audio, and decoding runs only
        // when the FIFO is empty.
        while (filled < want)
        {
            if (_silenceFrames > 0)
            {
                int n = (int)Math.Min(_silenceFrames, want - filled);
                dst.Slice(filled * 2, n * 2).Clear();
                _silenceFrames -= n;
                filled += n;
                _positionFrames += n;
            }
            else if (_fifoCount > 0)
            {
                int n = Math.Min(_fifoCount, want - filled);
                CopyFromFifo(dst.Slice(filled * 2, n * 2), n);
                filled += n;
                _positionFrames += n;
            }
            else if (_eof)
            {
                // Returns fewer frames than requested; later reads return 0.
                break;
            }
            else
            {
                DecodeMore();
            }
        }

        return filled;
    }

    private void CopyFromFifo(Span<short> dst, int frames)
    {
        _fifo.AsSpan(_fifoHead * 2, frames * 2).CopyTo(dst);
        _fifoHead += frames;
        _fifoCount -= frames;
        // An empty FIFO restarts at index 0, so later pushes rarely need compaction.
        if (_fifoCount == 0) _fifoHead = 0;
    }

    private void PushFifo(ReadOnlySpan<short> src, int frames)
    {
        // otherwise the FIFO would grow without bound while the sink was behind the decoder
        if ((_fifoHead + _fifoCount + frames) * 2 > _fifo.Length)
        {
            // Compacting comes first, and the buffer is resized only if the live frames plus the
            // new ones still don't fit.
            if (_fifoHead > 0)
            {
                Array.Copy(_fifo, _fifoHead * 2, _fifo, 0, _fifoCount * 2);
                _fifoHead = 0;
            }
            // Growth at least doubles, so repeated pushes are amortised.
            if ((_fifoCount + frames) * 2 > _fifo.Length)
                Array.Resize(ref _fifo, Math.Max(_fifo.Length * 2, (_fifoCount + frames) * 2));
        }
        src.Slice(0, frames * 2).CopyTo(_fifo.AsSpan((_fifoHead + _fifoCount) * 2));
        _fifoCount += frames;
    }

    private void DecodeMore()
    {
        // _in is refilled only after every frame of the previous chunk has been consumed.
        if (_inCount == 0 && !_sourceEnded)
        {
            int n = _source.Read(_in);
            // Once the source returns 0 it is never read again until the next seek.
            if (n > 0) { _inHead = 0; _inCount = n; }
            else _sourceEnded = true;
        }

        // Pass-through path: without a resampler, whole chunks go straight to the FIFO and _inHead
        // stays 0.
        if (_resampler is null)
        {
            if (_inCount > 0)
            {
                PushFifo(_in, _inCount);
                _inCount = 0;
            }
            else _eof = true;
            return;
        }

        if (_inCount > 0)
        {
            int produced = _resampler.Process(
                _in.AsSpan(_inHead * 2, _inCount * 2), _conv, out var consumed);
            // The resampler may take only part of the chunk; the rest stays in _in for the next
            // call.
            _inHead += consumed;
            _inCount -= consumed;
            if (consumed > 0) _fedSinceSeek = true;
            if (produced > 0) PushFifo(_conv, produced);
        }
        else
        {
            // After input runs out, Flush is called repeatedly until it yields nothing, and only
            // then does the stream end.
            int produced = _fedSinceSeek ? _resampler.Flush(_conv) : 0;
            if (produced > 0) PushFifo(_conv, produced);
            else _eof = true;
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(DiscAudio));
    }

    /// <summary>Releases the source and file handles.</summary>
    public void Dispose()
    {
        // Safe to call twice; later calls do nothing.
        lock (_lock) { if (_disposed) return; _disposed = true; _source.Dispose(); }
    }
}
