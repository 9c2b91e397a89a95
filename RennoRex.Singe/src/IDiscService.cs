/*
 * Declares disc playback control: seeking to a frame with an optional play flag, transport
 * commands, speed as a numerator/denominator pair, frame rate, and per-channel audio, with frame
 * changes reported by event.
 */
namespace RennoRex.Singe;

public interface IDiscService
{
    void SkipToFrame(int frame, bool play);
    void Play();
    void Pause();
    void Stop();
    int CurrentFrame { get; }
    DiscState State { get; }
    void SetSpeed(double numerator, double denominator);
    void SetFrameRate(double fps);
    void SetAudioChannel(int channel, bool enabled);
    void SetHostPaused(bool paused);
    bool SetAudioSuffix(string suffix);
    event Action<int> FrameChanged;
}
