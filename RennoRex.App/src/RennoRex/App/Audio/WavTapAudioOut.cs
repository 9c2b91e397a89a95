/*
 * Wraps another audio output and copies each submitted block of 16-bit samples into a WAV file
 * before passing it on. The constructor writes a 44-byte header with zero sizes. Submit appends
 * the raw samples and counts their bytes under a lock. Dispose rewrites the header with the final
 * sizes, closes the file, and then disposes the wrapped output. The rate and channel fields of the
 * header are taken from the wrapped output.
 */
using System.Buffers.Binary;
using RennoRex.Platform;

namespace RennoRex.App.Audio;

/// <summary>
/// An audio output that also writes everything submitted to a WAV file (ACE_DEBUG_WAV), so
/// the sound of a run can be checked afterwards. Every other call passes to the real output.
/// </summary>
public sealed class WavTapAudioOut : IAudioOut
{
    private readonly IAudioOut _inner;
    private readonly FileStream _file;
    /// <summary>
    /// Bytes of sample data written so far; the RIFF and data sizes are derived from it whenever
    /// the header is written.
    /// </summary>
    private long _dataBytes;
    /// <summary>
    /// Keeps a Submit from writing while Dispose rewrites the header and closes the file.
    /// </summary>
    private readonly object _lock = new();

    public WavTapAudioOut(IAudioOut inner, string path)
    {
        _inner = inner;
        // FileMode.Create truncates any file already at the path; FileShare.Read lets other
        // processes read the WAV while it grows.
        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        // The header's sizes are written again on Dispose.
        WriteHeader();
    }

    public int SampleRate => _inner.SampleRate;
    public int Channels => _inner.Channels;
    public int QueuedBytes => _inner.QueuedBytes;
    public double QueuedSeconds => _inner.QueuedSeconds;
    public bool IsPaused => _inner.IsPaused;
    public float Volume { get => _inner.Volume; set => _inner.Volume = value; }
    public void Pause() => _inner.Pause();
    public void Resume() => _inner.Resume();
    public void Clear() => _inner.Clear();

    public void Submit(ReadOnlySpan<short> samples)
    {
        lock (_lock)
        {
            _file.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(samples));
            // samples.Length counts shorts, so each adds two bytes: 960 stereo samples add 1920
            // bytes.
            _dataBytes += samples.Length * 2L;
        }
        // Runs after the lock is released, so the device write never holds up a concurrent Dispose
        // of the file.
        _inner.Submit(samples);
    }

    private void WriteHeader()
    {
        Span<byte> h = stackalloc byte[44];
        "RIFF"u8.CopyTo(h);
        // The RIFF size covers everything after the first eight bytes: 36 more header bytes plus
        // the data, clamped to uint.MaxValue instead of wrapping.
        BinaryPrimitives.WriteUInt32LittleEndian(h[4..], (uint)Math.Min(uint.MaxValue, 36 + _dataBytes));
        "WAVE"u8.CopyTo(h[8..]);
        "fmt "u8.CopyTo(h[12..]);
        BinaryPrimitives.WriteUInt32LittleEndian(h[16..], 16);
        // Format tag 1 is integer PCM, which is what the 16-byte fmt chunk above describes.
        BinaryPrimitives.WriteUInt16LittleEndian(h[20..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(h[22..], (ushort)Channels);
        BinaryPrimitives.WriteUInt32LittleEndian(h[24..], (uint)SampleRate);
        // Byte rate is rate * channels * 2: 48000 Hz stereo gives 192000; the next field is one
        // frame's 4 bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(h[28..], (uint)(SampleRate * Channels * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(h[32..], (ushort)(Channels * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(h[34..], 16);
        "data"u8.CopyTo(h[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(h[40..], (uint)Math.Min(uint.MaxValue, _dataBytes));
        // Seeks to the start to overwrite the header, then back to the end so later samples append
        // after the data instead of over it.
        _file.Position = 0;
        _file.Write(h);
        _file.Position = _file.Length;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Final sizes go in while the file is still open and no Submit can run.
            WriteHeader();
            _file.Dispose();
        }
        _inner.Dispose();
    }
}
