namespace RennoRex.Platform;

/// <summary>
/// Hardware sound output that plays back queued samples.
/// </summary>
public interface IAudioOut : IDisposable
{
    /// <summary>The sample rate in hertz the output device was opened with.</summary>
    int SampleRate { get; }

    /// <summary>The number of interleaved channels.</summary>
    int Channels { get; }

    /// <summary>
    /// Queues interleaved signed 16-bit samples for playback.
    /// </summary>
    void Submit(ReadOnlySpan<short> samples);

    /// <summary>The bytes of audio currently queued for playback.</summary>
    int QueuedBytes { get; }

    /// <summary><see cref="QueuedBytes"/> in seconds of audio at <see cref="SampleRate"/>.</summary>
    double QueuedSeconds { get; }

    /// <summary>Whether playback is currently paused.</summary>
    bool IsPaused { get; }

    /// <summary>Pauses playback.</summary>
    void Pause();

    /// <summary>Resumes playback after <see cref="Pause"/>.</summary>
    void Resume();

    /// <summary>Discards everything queued but not yet played back.</summary>
    void Clear();

    /// <summary>The playback volume as a multiplier, where 1.0 is unity gain.</summary>
    float Volume { get; set; }
}
