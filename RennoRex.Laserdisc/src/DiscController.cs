/*
 * LaserdiscPlayer drives an IDiscTransport from decoded player bytes. Digits build up a frame
 * number, Enter starts a timed search, and Update resolves the search lazily, since every public
 * command and most state queries call it first. A search holds a window computed from the injected
 * picosecond clock. The transport seek is issued only after that window elapses, and the result
 * waits until the transport reports the seek complete. A Play received mid-search is deferred
 * until a valid result, and the host quick keys act on the transport directly but are ignored
 * while searching.
 */
namespace RennoRex.Laserdisc;

/// <summary>Common disc-transport operations.</summary>
public interface IDiscTransport
{
    int FirstFrame { get; }
    int LastFrame { get; }
    int CurrentFrame { get; }

    /// <summary>
    /// LaserdiscPlayer issues this only for a target already checked against FirstFrame and
    /// LastFrame, and only once per search.
    /// </summary>
    void SeekToFrame(int frame);
    void Play();
    void Pause();
    void Stop();

    /// <summary>True once a pending seek has locked on a frame.</summary>
    bool IsSeekComplete => true;
}

/// <summary>
/// Laserdisc deck state machine (search / play semantics).
/// </summary>
public enum LdpState
{
    Stopped,
    Playing,
    Paused,
    Searching,
}
/// <summary>
/// Status is StatusSearchComplete when Success is true and StatusSearchFailed otherwise.
/// </summary>
public readonly record struct SearchResult(int Frame, bool Success, byte Status);

public sealed class LaserdiscPlayer
{
    public const byte StatusSearchComplete = 0xD0;
    public const byte StatusSearchFailed = 0x90;

    private readonly IDiscTransport _transport;
    private readonly Func<long> _nowPs;

    private LdpState _state = LdpState.Stopped;
    /// <summary>
    /// Accumulated decimal value, kept below 100000 by modulo, so only the last five digits entered
    /// survive.
    /// </summary>
    private long _digits;
    private int _digitCount;
    /// <summary>
    /// Set for host-triggered searches so VideoSquelched stays false during them.
    /// </summary>
    private bool _quietSearch;
    private bool _searching;
    /// <summary>
    /// Records a Play that arrived mid-search; FinishSearch honours it only for a valid target.
    /// </summary>
    private bool _playAfterSearch;
    private int _target;
    private bool _targetValid;
    /// <summary>
    /// Ensures Update calls SeekToFrame once per search, even though Update may run many times
    /// while waiting for IsSeekComplete.
    /// </summary>
    private bool _seekIssued;
    private long _searchStartPs;
    private long _searchEndPs;
    private SearchResult _lastResult;
    private bool _haveResult;

    /// <summary>
    /// Text of recent commands, capped at 32 entries by Trace, oldest dropped first.
    /// </summary>
    private readonly Queue<string> _log = new();

    public LaserdiscPlayer(IDiscTransport transport, Func<long> nowPs, PlayerTiming? timing = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _nowPs = nowPs ?? throw new ArgumentNullException(nameof(nowPs));
        Timing = timing ?? new PlayerTiming();
    }

    public PlayerTiming Timing { get; set; }
    public IDiscTransport Transport => _transport;

    /// <summary>Fires when a seek finishes (success or failure).</summary>
    public event Action<SearchResult>? SearchFinished;

    /// <summary>Fires for every command the deck has decoded, before the state machine applies it.</summary>
    public event Action<LdpCommand>? CommandReceived;

    /// <summary>Simulated time (ps) at which the current search will complete.</summary>
    public long SearchEndPs => _searchEndPs;

    public long SearchStartPs => _searchStartPs;

    /// <summary>
    /// Reading State, IsSearching, LastResult or StatusByte can itself finish an elapsed search and
    /// raise SearchFinished.
    /// </summary>
    public LdpState State { get { Update(); return _state; } }
    public bool IsSearching { get { Update(); return _searching; } }
    public bool VideoSquelched => IsSearching && !_quietSearch;
    public int CurrentFrame => _transport.CurrentFrame;
    public int TargetFrame => _target;
    public SearchResult? LastResult { get { Update(); return _haveResult ? _lastResult : null; } }
    /// <summary>
    /// 0xFF until the first search finishes after construction or Reset.
    /// </summary>
    public byte StatusByte { get { Update(); return _haveResult ? _lastResult.Status : (byte)0xFF; } }

    public long SearchCount { get; private set; }
    public long FailedSearchCount { get; private set; }
    public long PlayCount { get; private set; }
    public long PreSeekCount { get; private set; }
    public long AudioCommandCount { get; private set; }
    public long UnknownCommandCount { get; private set; }
    public byte LastAudioCommand { get; private set; }
    public IReadOnlyCollection<string> RecentCommands => _log;

    public int PendingDigits => _digitCount;

    public void Reset()
    {
        _state = LdpState.Stopped;
        _digits = 0;
        _digitCount = 0;
        _searching = false;
        _playAfterSearch = false;
        _haveResult = false;
        _transport.Stop();
    }

    /// <summary>Advance pending search. Call when playback timing is evaluated.</summary>
    public void Update()
    {
        if (!_searching)
            return;
        var now = _nowPs();
        // Before the window ends nothing happens, even for an invalid target, so failures take as
        // long as successes.
        if (now < _searchEndPs)
            return;
        if (_targetValid && !_seekIssued)
        {
            _transport.SeekToFrame(_target);
            _seekIssued = true;
        }
        // An invalid target never waits on the transport; a valid one keeps the deck searching
        // until the seek locks.
        if (_targetValid && !_transport.IsSeekComplete)
            return;
        // Here now is at least the planned end, so this records the actual completion time, which
        // is later when the transport was slow.
        _searchEndPs = Math.Max(_searchEndPs, now);
        FinishSearch();
    }

    /// <summary>Handle a decoded player byte.</summary>
    public void Command(byte b)
    {
        // Running Update first means a Play arriving after the window has elapsed starts playback
        // instead of being deferred.
        Update();
        var cmd = LdpCodes.Decode(b);
        if (cmd.Kind == LdpCommandKind.None)
            return;
        Trace(cmd);
        CommandReceived?.Invoke(cmd);
        switch (cmd.Kind)
        {
            case LdpCommandKind.Digit:
                if (!_searching)
                {
                    // Digits received while searching are dropped. Example: entering 1,2,3,4,5,6
                    // gives 123456 % 100000 = 23456, with the count held at 5.
                    _digits = (_digits * 10 + cmd.Digit) % 100000;
                    if (_digitCount < 5)
                        _digitCount++;
                }
                break;
            case LdpCommandKind.Enter:
                if (!_searching)
                {
                    // Enter with no pending digits only clears the buffer and starts no search.
                    if (_digitCount > 0)
                        StartSearch((int)_digits);
                    _digits = 0;
                    _digitCount = 0;
                }
                break;
            case LdpCommandKind.Play:
                PlayCount++;
                if (_searching)
                    _playAfterSearch = true;
                else
                    DoPlay();
                break;
            case LdpCommandKind.PreSeek:
                PreSeekCount++;
                break;
            case LdpCommandKind.AudioChannel:
                AudioCommandCount++;
                LastAudioCommand = b;
                break;
            case LdpCommandKind.Unknown:
                UnknownCommandCount++;
                break;
        }
    }

    /// <summary>Host quick key: advance a playing deck by a number of frames.</summary>
    public void JumpForward(int frames)
    {
        Update();
        // Ignored unless playing; the target is clamped to LastFrame and playback is resumed after
        // the seek.
        if (_searching || _state != LdpState.Playing || frames <= 0)
            return;
        var target = Math.Min(_transport.LastFrame, _transport.CurrentFrame + frames);
        _transport.SeekToFrame(target);
        _transport.Play();
    }

    /// <summary>Host quick key: pause.</summary>
    public void Pause()
    {
        Update();
        if (_searching)
        {
            // Pausing during a search only cancels a deferred Play; the search still completes
            // into Paused.
            _playAfterSearch = false;
            return;
        }
        if (_state == LdpState.Playing)
            _transport.Pause();
        // A stopped deck stays Stopped.
        if (_state != LdpState.Stopped)
            _state = LdpState.Paused;
    }

    /// <summary>Host quick key: move a paused deck backward by a number of frames.</summary>
    public void JumpBack(int frames)
    {
        Update();
        if (_searching || _state == LdpState.Stopped || frames <= 0)
            return;
        // Clamped to FirstFrame; a playing deck is paused first, so it always ends Paused.
        var target = Math.Max(_transport.FirstFrame, _transport.CurrentFrame - frames);
        if (_state == LdpState.Playing)
            _transport.Pause();
        _transport.SeekToFrame(target);
        _state = LdpState.Paused;
    }

    /// <summary>Host quick key: move a paused deck one frame forward.</summary>
    public void StepForward()
    {
        Update();
        if (_searching || _state == LdpState.Stopped)
            return;
        var target = Math.Min(_transport.LastFrame, _transport.CurrentFrame + 1);
        if (_state == LdpState.Playing)
            _transport.Pause();
        _transport.SeekToFrame(target);
        _state = LdpState.Paused;
    }

    private void DoPlay()
    {
        _transport.Play();
        _state = LdpState.Playing;
    }

    /// <summary>
    /// Host-side search trigger (keypad / quiet seek): searches to the pending digits
    /// over the given time without squelching the video.
    /// </summary>
    public bool JumpToPendingDigits(double seconds)
    {
        Update();
        if (_searching || _digitCount == 0)
            return false;
        // The cast is safe because the modulo keeps the value below 100000.
        var frame = (int)_digits;
        _digits = 0;
        _digitCount = 0;
        StartSearch(frame, seconds, quiet: true);
        return true;
    }

    /// <summary>
    /// Begin a search. The end time is computed from simulated time so the deck always
    /// holds the player's search window open before the result resolves.
    /// </summary>
    private void StartSearch(int frame, double? seconds = null, bool quiet = false)
    {
        SearchCount++;
        var now = _nowPs();
        // Distance for timing is measured from FirstFrame when stopped, otherwise from the
        // transport's current frame.
        var fromFrame = _state == LdpState.Stopped ? _transport.FirstFrame : _transport.CurrentFrame;
        // An out-of-range target still opens a full search window and ends in StatusSearchFailed.
        var valid = frame >= _transport.FirstFrame && frame <= _transport.LastFrame;
        var secs = seconds ?? Timing.SearchSeconds(frame - fromFrame);
        _quietSearch = quiet;
        _target = frame;
        _targetValid = valid;
        _searching = true;
        _playAfterSearch = false;
        _searchStartPs = now;
        _seekIssued = false;
        // Seconds to picoseconds: for example, 1.5 s becomes 1,500,000,000,000 ps added to now.
        _searchEndPs = now + (long)Math.Round(secs * 1e12);
        if (_state == LdpState.Playing)
            _transport.Pause();
        _state = LdpState.Searching;
    }

    private void FinishSearch()
    {
        _searching = false;
        var result = new SearchResult(_target, _targetValid, _targetValid ? StatusSearchComplete : StatusSearchFailed);
        if (!_targetValid)
            FailedSearchCount++;
        _lastResult = result;
        _haveResult = true;
        // The deck is left Paused after any search, then switched to Playing below if a Play was
        // deferred and the target was valid.
        _state = LdpState.Paused;
        SearchFinished?.Invoke(result);
        if (_playAfterSearch && _targetValid)
            DoPlay();
        _playAfterSearch = false;
    }

    private void Trace(LdpCommand c)
    {
        if (_log.Count >= 32)
            _log.Dequeue();
        _log.Enqueue(c.ToString());
    }
}
