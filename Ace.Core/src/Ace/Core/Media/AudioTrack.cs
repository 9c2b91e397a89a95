using System.Runtime.InteropServices;
using RennoRex.Video;

namespace Ace.Core.Media;

/// <summary>A disc's Ogg Vorbis track for the clip preview, as 44.1 kHz stereo 16-bit little-endian PCM.</summary>
public sealed class AudioTrack : IDisposable
{
    /// <summary>About a tenth of a second a chunk, in stereo frames.</summary>
    private const int ChunkFrames = 4096;
    private readonly DiscAudio _audio;
    private readonly short[] _samples = new short[ChunkFrames * 2];
    private readonly byte[] _bytes = new byte[ChunkFrames * 4];

    /// <summary>Opens the track; an unsupported one throws NotSupportedException, an unreadable one an IOException.</summary>
    public AudioTrack(string path) => _audio = DiscAudio.Open(path, 44100);

    /// <summary>Moves to <paramref name="seconds"/> into the track.</summary>
    public void Seek(double seconds) => _audio.SeekSeconds(seconds);

    /// <summary>Decodes the next chunk and hands it to <paramref name="put"/> with its length in bytes; false at the end.</summary>
    public bool Next(Action<byte[], int> put)
    {
        var frames = _audio.Read(_samples);
        if (frames == 0) return false;
        // The samples are little-endian on every machine the launcher runs on, so their bytes are the PCM.
        MemoryMarshal.AsBytes(_samples.AsSpan(0, frames * 2)).CopyTo(_bytes);
        put(_bytes, frames * 4);
        return true;
    }

    public void Dispose() => _audio.Dispose();
}
