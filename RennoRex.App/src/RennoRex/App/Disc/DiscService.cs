using RennoRex.Singe;
using RennoRex.Video;

namespace RennoRex.App.Disc;

/// <summary>
/// Presentation half of the <c>disc</c> coprocessor: plays an extracted video sequence, and
/// reports the laserdisc's current frame and play state where the game can poll them.
/// </summary>
/// <remarks>
/// <para>
/// The video file numbers its frames from 0, while the script names them by their position on
/// the disc. Every frame is therefore reported as what the game believes it is looking at:
/// </para>
/// <code>
///   reported = file frame + StartFrame
/// </code>
/// <para>
/// <c>StartFrame</c> is 0 for a whole-disc file and the first frame for an extracted sequence.
/// </para>
/// </remarks>
public sealed class DiscService : IDiscService, IDisposable
{
    private readonly DiscVideoPlayer _player;
    private readonly DiscAudioFeeder _feeder;
    private readonly int _startFrame;
    private readonly int _frameCount;
    private readonly string? _audioBase;
    private readonly int _audioRate;

    public DiscService(DiscVideoPlayer player, DiscAudio? audio, int startFrame,
        string? audioBasePath, int audioSampleRate, double audioOffsetSeconds,
        Action<string>? log = null)
    {
        _player = player;
        _startFrame = startFrame;
        _frameCount = player.Info.FrameCount;
        _audioBase = audioBasePath;
        _audioRate = audioSampleRate;
        _log = log;
        _reported = startFrame;
        // The lambda reads AudioStateOverride on every call, so setting it later takes effect.
        _feeder = new DiscAudioFeeder(audio, () => AudioState(), player.Info.FramePeriodSeconds)
        {
            OffsetSeconds = audioOffsetSeconds,
            FoldSampleRate = audioSampleRate,
        };
        _player.FrameChanged += OnFrameChanged;
    }

    public DiscVideoPlayer Player => _player;
    public DiscAudioFeeder Feeder => _feeder;

    public RennoRex.Video.VideoInfo Info => _player.Info;
    public int StartFrame => _startFrame;
    public bool IsAdvancing => _player.State == PlayerState.Playing;

    public event Action<int>? FrameChanged;
    private readonly Queue<int> _pending = new(64);
    private readonly Action<string>? _log;
    private volatile bool _unitSpeed = true;
    private int _seekTargetVideo = -1;
    private volatile bool _seekReady = true;

    public bool SeekPictureReady => _seekReady;

    private bool _wantPlaying, _started;

    // A host pause halts the player without changing what the program asked for.
    private volatile bool _hostPaused;

    // Playing = playing from its seek point; Paused = seek armed, not moving; Stopped before
    // any seek or play.
    public int CurrentFrame => _reported;
    private int _reported;

    public DiscState State => !_started ? DiscState.Stopped : _wantPlaying ? DiscState.Playing : DiscState.Paused;

    public void SkipToFrame(int frame, bool play)
    {
        // For example, StartFrame 1000 and 500 frames in the file: disc frame 1600 maps to 600 and
        // is clamped to 499, and disc frame 900 clamps to 0.
        var f = Math.Clamp(frame - _startFrame, 0, Math.Max(0, _frameCount - 1));
        // The program's next data reply waits on the picture arriving, not just on the head
        // moving, so the seek is not complete until this frame has been presented.
        _seekTargetVideo = f;
        _seekReady = false;
        // Frame changes queued before the seek are dropped so the program never sees them after
        // it.
        _pending.Clear();
        _reported = f + _startFrame;
        if (play) _wantPlaying = true;
        else if (!_started) _wantPlaying = false;
        _started = true;
        // While the host is paused the player only seeks. Playback resumes through _wantPlaying
        // when the pause ends.
        if (play && !_hostPaused) _player.Play(f); else _player.Seek(f);
        // While something else supplies the track state, a seek does not re-aim the track.
        if (AudioStateOverride is null) _feeder.RequestResync();
    }

    public void Play()
    {
        _wantPlaying = true;
        _started = true;
        if (!_hostPaused) _player.Play();
        _feeder.RequestResync();
    }

    public void Pause()
    {
        _wantPlaying = false;
        _player.Pause();
    }

    public void Stop()
    {
        _wantPlaying = false;
        _started = false;
        _pending.Clear();
        _player.Stop();
    }

    public void SetSpeed(double numerator, double denominator)
    {
        // A zero, negative, NaN or infinite speed leaves the speed as it is.
        if (!(numerator > 0) || !(denominator > 0) ||
            double.IsInfinity(numerator) || double.IsInfinity(denominator))
        {
            _log?.Invoke($"disc speed {numerator}/{denominator} ignored (must be positive)");
            return;
        }

        // A ratio that collapses to zero at millisecond precision would read as a pause; the
        // floor is well below any real speed.
        var num = (long)Math.Round(numerator * 1000);
        var den = (long)Math.Round(denominator * 1000);
        _player.SetSpeed(Math.Max(1, num), Math.Max(1, den));
        // This compares the rounded values. Disc audio advances only at unit speed (see
        // AudioState).
        _unitSpeed = num == den;
    }

    private bool _fpsWarned;

    /// <summary>
    /// The video's own rate is always kept; a requested rate more than 1% away from it is
    /// reported once.
    /// </summary>
    public void SetFrameRate(double fps)
    {
        var rate = (double)_player.Info.FrameRate.Num / _player.Info.FrameRate.Den;
        // For example, a 29.97 fps video and a request for 30 differ by 0.1% and pass silently,
        // while a request for 25 is reported.
        if (!_fpsWarned && Math.Abs(fps - rate) / rate > 0.01)
        {
            _fpsWarned = true; // once is enough
            _log?.Invoke($"script asked for {fps} fps but the video runs at {rate:0.###} fps; using the video's rate");
        }
    }

    /// <summary>
    /// Enable or disable one channel of the disc track (1 left, 2 right).
    /// </summary>
    public void SetAudioChannel(int channel, bool enabled)
    {
        if (DebugAudio)
            _log?.Invoke($"discAudio({channel}, {enabled}) at disc frame {_reported}");
        _feeder.SetChannel(channel, enabled);
    }

    /// <summary>Called by the host loop: halt on entry, resume playback and re-aim the track on exit.</summary>
    public void SetHostPaused(bool paused)
    {
        // Repeating the same state does nothing, so the track is not re-aimed twice.
        if (paused == _hostPaused) return;
        _hostPaused = paused;
        if (paused) { _player.Pause(); return; }
        // On release, only a run the program left playing restarts.
        if (_wantPlaying) _player.Play();
        _feeder.RequestResync();
    }

    public bool SetAudioSuffix(string? suffix)
    {
        if (_audioBase is null) return false;
        // An empty suffix or "English" means the base track. Any other suffix is appended as-is,
        // so "French" gives base + "French.ogg".
        var path = string.IsNullOrEmpty(suffix) || suffix.Equals("English", StringComparison.OrdinalIgnoreCase)
            ? _audioBase + ".ogg"
            : _audioBase + suffix + ".ogg";
        // A missing file keeps the current track playing.
        if (!File.Exists(path)) return false;
        try { _feeder.Swap(DiscAudio.Open(path, _audioRate)); return true; }
        catch (Exception e) { _log?.Invoke($"audio track '{Path.GetFileName(path)}' could not be opened: {e.Message}"); return false; }
    }
    private static readonly bool DebugAudio =
        Environment.GetEnvironmentVariable("ACE_DEBUG_SYNC") == "1";

    private void OnFrameChanged(int videoFrame)
    {
        // Changes are stored as disc frame numbers and raised later, from TryTakeFrame on the
        // caller's thread.
        _pending.Enqueue(videoFrame + _startFrame);
        // A seek counts as ready only when its target frame has been presented.
        if (videoFrame == _seekTargetVideo) _seekReady = true;
    }

    /// <summary>
    /// Advance the player's clock.
    /// </summary>
    public int Update() => _player.Update();

    /// <summary>
    /// Raise the oldest pending frame change. Returns false once nothing is waiting.
    /// </summary>
    public bool TryTakeFrame(out int discFrame)
    {
        if (_pending.Count == 0) { discFrame = _reported; return false; }
        discFrame = _pending.Dequeue();
        // The reported frame follows what the program has been told, not the player's own
        // position.
        _reported = discFrame;
        FrameChanged?.Invoke(discFrame);
        return true;
    }

    public int PendingFrames => _pending.Count;

    private (bool Advancing, int Frame) AudioState()
    {
        if (AudioStateOverride is { } stateOverride)
        {
            var (advancing, frame) = stateOverride();
            // A host pause silences the track even when the override says it is advancing.
            return (advancing && !_hostPaused, frame);
        }
        // Paused, off-speed or host-paused playback produces no disc audio.
        return (_player.State == PlayerState.Playing && !_hostPaused && _unitSpeed, _player.CurrentFrame);
    }

    /// <summary>
    /// Supplies the track state from outside the player while something else owns pacing.
    /// </summary>
    /// <remarks>
    /// Null while this device owns its own clock.
    /// </remarks>
    public Func<(bool Advancing, int Frame)>? AudioStateOverride { get; set; }

    public void Dispose()
    {
        // The handler is unhooked before the player is disposed.
        _player.FrameChanged -= OnFrameChanged;
        _feeder.Dispose();
        _player.Dispose();
    }
}
