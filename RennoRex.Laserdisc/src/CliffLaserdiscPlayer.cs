namespace RennoRex.Laserdisc;

public enum CliffPlayerState
{
    Idle,
    /// <summary>Post-search freeze: frame code held.</summary>
    Still,
    Playing,
    Searching,
}

/// <summary>Timing knobs for the Cliff player's search model.</summary>
public sealed class CliffPlayerTiming
{
    public double SearchLatencySeconds { get; set; } = 0.95;
    public double MinSeekSeconds { get; set; } = 1.0;
    public double? FixedSeconds { get; set; }
    public double SeekFramesPerMs { get; set; } = 20.0;
    public double MaxSearchSeconds { get; set; } = 5.0;

    /// <summary>
    /// Latency plus distance over seek rate, bounded by the minimum and maximum. With defaults,
    /// 20000 frames gives 0.95 + 1.0 = 1.95 s, and a zero distance rises to 1.0 s. FixedSeconds
    /// bypasses the bounds, and a non-positive rate drops the distance term.
    /// </summary>
    public double SearchSeconds(int distanceFrames)
    {
        if (FixedSeconds is { } fixedSeconds)
            return fixedSeconds;
        var travelSeconds = SeekFramesPerMs > 0
            ? Math.Abs(distanceFrames) / SeekFramesPerMs / 1000.0
            : 0.0;
        return Math.Min(MaxSearchSeconds, Math.Max(MinSeekSeconds, SearchLatencySeconds + travelSeconds));
    }

    public static CliffPlayerTiming Fixed(double seconds) => new() { FixedSeconds = seconds };
}

/// <summary>
/// Cliff laserdisc player emulation: command pulse demodulation, frame-code ports
/// and the search/play state machine.
/// </summary>
public sealed class CliffLaserdiscPlayer
{
    public const int CodeSearch = 0xB;
    public const int CodePlay = 0x5;
    public const int CodeSeparator = 0x0;
    public const int CodeDigit0 = 0x10;
    public const int CodeUnknownA = 0xA;
    public const int CodeAudio1 = 0xD;
    public const int CodeAudio2 = 0xE;

    /// <summary>Player commands are sent twice; ignore repeats close in time.</summary>
    public const int RepeatWindowFields = 2;

    private readonly IDiscTransport _transport;
    private readonly Func<long> _nowPs;
    /// <summary>
    /// Pulse gap thresholds in CPU cycles: up to 4900 is a 0 symbol, up to 9000 a 1 symbol, and
    /// more than 20000 starts a new frame.
    /// </summary>
    private readonly PulseCommandDecoder _decoder = new(
        shortMax: PulseCommandDecoder.DefaultShortMax, longMax: PulseCommandDecoder.DefaultLongMax,
        frameGap: PulseCommandDecoder.DefaultFrameGap);

    private bool _searchMode;
    private readonly List<int> _digits = [];
    private int _lastCode = -1;
    /// <summary>
    /// -100 puts the first code far outside the repeat window, so it is never dropped.
    /// </summary>
    private long _lastCodeField = -100;

    private long _field;
    private int _frame = -1;       // latched frame at field boundary; <0 = no valid code (0xFF)
    private int _playFields;

    private int _target;
    private bool _targetValid;
    private long _searchEndPs;

    private byte _port50 = 0xFF;
    private byte _port51 = 0xFF;
    private byte _port52 = 0xFF;
    private bool _audioMuted;

    public CliffLaserdiscPlayer(IDiscTransport transport, Func<long> nowPs, CliffPlayerTiming? timing = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _nowPs = nowPs ?? throw new ArgumentNullException(nameof(nowPs));
        Timing = timing ?? new CliffPlayerTiming();
        _decoder.FrameDecoded += (_, code) => OnCode(code);
    }

    public CliffPlayerTiming Timing { get; set; }
    public IDiscTransport Transport => _transport;
    public PulseCommandDecoder Decoder => _decoder;

    public CliffPlayerState State { get; private set; } = CliffPlayerState.Idle;

    /// <summary>Called at every field tick to raise the CPU interrupt.</summary>
    public Action<bool>? InterruptRequested { get; set; }

    /// <summary>Fires when a new command code is recognised, before the state machine reacts.</summary>
    public event Action<int>? CommandReceived;

    /// <summary>Fires when a bounded search begins, with the target frame.</summary>
    public event Action<int>? SearchStarted;

    /// <summary>True while IN3 would show the player's "searching" pattern.</summary>
    public bool IsSearching => State == CliffPlayerState.Searching;

    /// <summary>True while IN3 would show the player's playing pattern.</summary>
    public bool IsPlaying => State == CliffPlayerState.Playing;
    public int TargetFrame => _target;
    public long SearchStartPs { get; private set; }

    /// <summary>Fires when a search completes, with the 0xD0 / 0x90 status byte.</summary>
    public event Action<SearchResult>? SearchFinished;
    public long SearchEndPs => _searchEndPs;

    /// <summary>Number of field ticks.</summary>
    public long FieldCount => _field;

    public long SearchCount { get; private set; }
    public long FailedSearchCount { get; private set; }
    public long PlayCount { get; private set; }
    public long IgnoredCommandCount { get; private set; }
    public long UnknownCommandCount { get; private set; }
    public int LastCode => _lastCode;
    public int FrameNumber => _frame;

    /// <summary>Video/chroma squelch. Active during a search.</summary>
    public bool VideoSquelched => State == CliffPlayerState.Searching;

    /// <summary>Audio squelch requested by player command 0xA.</summary>
    public bool AudioMuted => _audioMuted;

    public event Action<bool>? AudioMuteChanged;

    public void Reset()
    {
        State = CliffPlayerState.Idle;
        _decoder.Reset();
        _digits.Clear();
        _searchMode = false;
        _lastCode = -1;
        _lastCodeField = -100L;
        _frame = -1;
        _playFields = 0;
        _port50 = _port51 = _port52 = 0xFF;
        SetAudioMuted(false);
        _transport.Stop();
    }

    /// <summary>Feed a command pulse at the given time to the decoder.</summary>
    public void Burst(long cycle) => _decoder.Burst(cycle);

    /// <summary>Process a decoded command code.</summary>
    public void OnCode(int code)
    {
        // The same code within two field ticks of its last copy is a repeat. Each repeat refreshes
        // the window, so a continuous stream counts once, and two identical commands need more
        // than two ticks between them.
        if (code == _lastCode && (_field - _lastCodeField) <= RepeatWindowFields)
        {
            _lastCodeField = _field; // still part of the same transmission
            return;
        }
        _lastCode = code;
        _lastCodeField = _field;
        CommandReceived?.Invoke(code);

        if (code >= CodeDigit0 && code <= CodeDigit0 + 0x9)
        {
            // Digits count only between the two Search codes; past five they are dropped.
            if (_searchMode && _digits.Count < 5)
                _digits.Add(code - CodeDigit0);
            return;
        }
        switch (code)
        {
            case CodeSearch:
                // Search toggles: the first opens digit entry, the second closes it and searches.
                if (!_searchMode)
                {
                    _searchMode = true;
                    _digits.Clear();
                    break;
                }
                _searchMode = false;
                var target = 0;
                foreach (var d in _digits)
                    target = target * 10 + d;
                StartSearch(target);
                break;
            case CodePlay:
                PlayCount++;
                Play();
                break;
            case CodeUnknownA:
                IgnoredCommandCount++;
                // This code mutes audio; only a Play unmutes it.
                SetAudioMuted(true);
                break;
            case CodeAudio1:
            case CodeAudio2:
                IgnoredCommandCount++;
                break;
            case CodeSeparator:
                // Capture-start marker; no state change.
                break;
            default:
                UnknownCommandCount++;
                break;
        }
    }

    private void StartSearch(int target)
    {
        SearchCount++;
        // With no valid frame code, distance is measured from frame 1.
        var from = _frame >= 0 ? _frame : 1;
        _target = target;
        // Frame 0 and anything past LastFrame fail, and an invalid target is never sent to the
        // transport.
        _targetValid = target >= 1 && target <= _transport.LastFrame;
        var secs = Timing.SearchSeconds(target - from);
        SearchStartPs = _nowPs();
        _searchEndPs = SearchStartPs + (long)Math.Round(secs * 1e12);
        // The frame code reads 0xFF on all ports for the whole search.
        _frame = -1;
        _port50 = _port51 = _port52 = 0xFF;
        _playFields = 0;
        State = CliffPlayerState.Searching;
        _transport.Pause();
        if (_targetValid)
            _transport.SeekToFrame(Math.Clamp(target, _transport.FirstFrame, _transport.LastFrame));
        SearchStarted?.Invoke(target);
    }

    private void SetAudioMuted(bool muted)
    {
        if (_audioMuted == muted)
            return;
        _audioMuted = muted;
        AudioMuteChanged?.Invoke(muted);
    }

    private void Play()
    {
        // A play command starts playback, including after a search.
        SetAudioMuted(false);
        // Play is ignored while playing or searching, though audio is still unmuted. From Idle it
        // starts at frame 1.
        if (State == CliffPlayerState.Idle)
        {
            _frame = 1;
            _playFields = 0;
            _transport.Play();
            State = CliffPlayerState.Playing;
        }
        else if (State == CliffPlayerState.Still)
        {
            _playFields = 0;
            _transport.Play();
            State = CliffPlayerState.Playing;
        }
    }

    /// <summary>One field tick: release searches, advance frames, refresh the frame-code latch and request an interrupt.</summary>
    public void FieldTick()
    {
        _field++;
        // A search ends on the first tick at or after its end time where the transport has locked.
        // A failed target ends without waiting.
        if (State == CliffPlayerState.Searching && _nowPs() >= _searchEndPs)
        {
            // Hold the search visual until the transport has actually reached the
            // requested frame, so the result frame code is the target.
            if (!_targetValid || _transport.IsSeekComplete)
                FinishSearch();
        }
        else if (State == CliffPlayerState.Playing && _frame >= 0)
        {
            // The frame code advances every second field and stops at LastFrame.
            if ((++_playFields & 1) == 0) // one frame every second field
                _frame = Math.Min(_frame + 1, _transport.LastFrame);
        }
        // Latched after the state update so port reads reflect this tick. The interrupt is raised
        // on every tick.
        LatchFrameCode();
        InterruptRequested?.Invoke(true);
    }

    private void FinishSearch()
    {
        State = CliffPlayerState.Still;
        var result = new SearchResult(
            _target,
            _targetValid,
            _targetValid ? LaserdiscPlayer.StatusSearchComplete : LaserdiscPlayer.StatusSearchFailed);
        if (_targetValid)
            _frame = _target;
        else
        {
            // A failed search leaves the player still with no frame code, so the ports read 0xFF.
            _frame = -1;
            FailedSearchCount++;
        }
        _playFields = 0;
        SearchFinished?.Invoke(result);
    }

    /// <summary>
    /// Frame-code latch in the player's display format.
    /// Port 0x52 = 1111 1bbb (bits D15..D8); 0x51/0x50 = BCD low digits.
    /// 0xFF on all ports when there is no valid code.
    /// </summary>
    private void LatchFrameCode()
    {
        if (_frame < 0)
        {
            _port50 = _port51 = _port52 = 0xFF;
            return;
        }
        // Frame 12345 gives port 0x52 = 0xF9, 0x51 = 0x23 and 0x50 = 0x45.
        var f = _frame;
        var b = (f / 10000) % 10;
        var c = (f / 1000) % 10;
        var d = (f / 100) % 10;
        var e = (f / 10) % 10;
        var a = f % 10;
        _port52 = (byte)(0xF8 | b);
        _port51 = (byte)((c << 4) | d);
        _port50 = (byte)((e << 4) | a);
    }

    public byte ReadFrameCodePort(int port) => port switch
    {
        0x50 => _port50,
        0x51 => _port51,
        0x52 => _port52,
        _ => 0xFF,
    };
}
