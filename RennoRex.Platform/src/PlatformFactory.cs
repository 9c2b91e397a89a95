namespace RennoRex.Platform;

/// <summary>
/// Factories for constructing the concrete platform services, giving the shell a single place to
/// obtain them.
/// </summary>
public static class PlatformFactory
{
    /// <summary>
    /// Creates the SDL3 video/window display backend.
    /// </summary>
    public static IDisplay CreateDisplay(DisplayOptions? options = null) => new SdlDisplay(options);

    /// <summary>
    /// Creates the SDL3 audio playback queue.
    /// </summary>
    public static IAudioOut CreateAudio(AudioOptions? options = null) => new SdlAudioOut(options);

    /// <summary>The process-wide monotonic clock (one shared instance).</summary>
    public static IClock Clock => MonotonicClock.Instance;
}
