/*
 * Emulates a laserdisc player that takes command bytes one at a time, parses them with a small
 * mode machine, and answers through SendReply with a reply byte and a delay in picoseconds.
 * ReceiveByte answers frame requests itself and passes every other byte to Process, which starts
 * searches, stores stop frames or starts play. While playing, the position is derived from the
 * injected picosecond clock. Tick must therefore be called regularly to finish searches and to
 * stop at a stop frame or the last frame. The disc mechanism is driven through IDiscTransport.
 */
namespace RennoRex.Laserdisc;

public enum Ldp1000State
{
    Idle,
    Searching,
    Still,
    Playing
}

public sealed class Ldp1000Player
{
    public const byte ReplyDone = 1;
    public const byte ReplyFailed = 5;
    public const byte ReplyAck = 10;
    public const byte ReplyError = 11;
    public const byte FrameRequest = 96;

    private readonly IDiscTransport _transport;
    private readonly Func<long> _nowPs;
    /// <summary>
    /// Parser mode between bytes: V after 'V', VC while collecting a search frame number, D while
    /// collecting a stop frame number.
    /// </summary>
    private enum Mode { None, V, VC, D }

    private Mode _mode;
    /// <summary>
    /// At most five digits are accepted, so the value stays within 0 to 99999.
    /// </summary>
    private int _digitCount, _digitValue;
    private int _frame;
    private long _playStartPs;
    private int _target;
    private bool _targetValid;
    private long _searchEndPs;
    /// <summary>
    /// -1 means no stop frame; a 'D' command sets it and a new search clears it.
    /// </summary>
    private int _stopFrame = -1;

    public Ldp1000Player(IDiscTransport transport, Func<long> nowPs, Ldp1000Timing? timing = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _nowPs = nowPs ?? throw new ArgumentNullException(nameof(nowPs));
        Timing = timing ?? new Ldp1000Timing();
        _frame = Math.Max(1, transport.FirstFrame);
    }

    public Ldp1000Timing Timing { get; set; }
    public IDiscTransport Transport => _transport;
    public Ldp1000State State { get; private set; } = Ldp1000State.Idle;

    public Action<byte, long>? SendReply { get; set; }
    public event Action<string>? CommandReceived;
    public event Action<int>? SearchStarted;
    public event Action<SearchResult>? SearchFinished;
    public event Action<int>? ClipFinished;

    public bool VideoSquelched => State == Ldp1000State.Searching;
    public bool IsSearching => State == Ldp1000State.Searching;
    public bool IsPlaying => State == Ldp1000State.Playing;
    public int TargetFrame => _target;
    public int StopFrame => _stopFrame;
    public long SearchStartPs { get; private set; }
    public long SearchEndPs => _searchEndPs;

    /// <summary>
    /// Reads -1 while idle or searching; while playing it is derived from elapsed time, otherwise
    /// it is the held frame.
    /// </summary>
    public int FrameNumber => State switch
    {
        Ldp1000State.Idle or Ldp1000State.Searching => -1,
        Ldp1000State.Playing => PlayingFrame(),
        _ => _frame
    };
    public long SearchCount { get; private set; }
    public long FailedSearchCount { get; private set; }
    public long PlayCount { get; private set; }
    public long FrameRequests { get; private set; }
    public long SetupBytes { get; private set; }
    public long ErrorReplies { get; private set; }
    public long ClipsFinished { get; private set; }

    /// <summary>
    /// Counters and the last search target are left as they are.
    /// </summary>
    public void Reset()
    {
        State = Ldp1000State.Idle;
        _mode = Mode.None;
        _digitCount = _digitValue = 0;
        _stopFrame = -1;
        _frame = Math.Max(1, _transport.FirstFrame);
        _transport.Stop();
    }

    private int PlayingFrame()
    {
        long elapsed = Math.Max(0, _nowPs() - _playStartPs);
        // Frames advance at 30000/1001 per second with time in picoseconds, and BigInteger keeps
        // elapsed × 30000 from overflowing: one second (1e12 ps) gives 3e16 / 1.001e15 = 29.97,
        // truncated to 29.
        long increment = (long)((System.Numerics.BigInteger)elapsed * 30000
                                / ((System.Numerics.BigInteger)1001000000000000));
        return (int)Math.Min(_frame + increment, _transport.LastFrame);
    }

    private void Reply(byte b, double seconds = 0) =>
        SendReply?.Invoke(b, (long)Math.Round(seconds * 1e12));

    private void Ack() => Reply(ReplyAck, Timing.AckLatencySeconds);

    public void ReceiveByte(byte b)
    {
        // A frame request is answered in any parser mode and leaves a command being collected
        // undisturbed.
        if (b == FrameRequest)
        {
            FrameRequests++;
            CommandReceived?.Invoke("frame request");
            // Five zero-padded ASCII digits: frame 1234 is sent as "01234", and idle or searching
            // sends "00000".
            string digits = (FrameNumber < 0 ? 0 : FrameNumber).ToString("00000");
            // Only the last five digits of a larger frame are kept, so 123456 is sent as "23456".
            if (digits.Length > 5)
                digits = digits[^5..];
            foreach (char ch in digits)
                Reply((byte)ch, Timing.AckLatencySeconds);
            return;
        }

        Process(b, allowReprocess: true);
    }

    private void Process(byte b, bool allowReprocess)
    {
        switch (_mode)
        {
            // Any byte other than 'C' drops the 'V' and is parsed once more as a fresh command;
            // allowReprocess false stops a second retry.
            case Mode.V:
                if (b == (byte)'C') { _mode = Mode.VC; _digitCount = _digitValue = 0; Ack(); return; }
                _mode = Mode.None;
                if (allowReprocess) Process(b, false);
                return;
            case Mode.VC:
            case Mode.D:
                // A sixth digit is refused here and falls through to the error reply.
                if (b >= (byte)'0' && b <= (byte)'9' && _digitCount < 5)
                {
                    _digitValue = _digitValue * 10 + (b - '0');
                    _digitCount++;
                    Ack();
                    return;
                }
                // '@' completes the number only after exactly five digits. The ack goes out before
                // the search starts.
                if (b == (byte)'@' && _digitCount == 5)
                {
                    var m = _mode;
                    _mode = Mode.None;
                    Ack();
                    if (m == Mode.VC)
                        StartSearch(_digitValue);
                    else
                    {
                        _stopFrame = _digitValue;
                        CommandReceived?.Invoke("stop " + _digitValue);
                    }
                    return;
                }
                _mode = Mode.None;
                ErrorReplies++;
                Reply(ReplyError, Timing.AckLatencySeconds);
                return;
        }

        // With no mode, 'V' and 'D' open a command, a lone '@' plays, and 'F' to 'I' are counted
        // as setup bytes and acknowledged.
        switch (b)
        {
            case (byte)'V': _mode = Mode.V; CommandReceived?.Invoke("presence"); Ack(); return;
            case (byte)'D': _mode = Mode.D; _digitCount = _digitValue = 0; Ack(); return;
            case (byte)'@': Ack(); Play(); return;
            case >= (byte)'F' and <= (byte)'I':
                SetupBytes++;
                CommandReceived?.Invoke("setup " + (char)b);
                Ack();
                return;
        }

        ErrorReplies++;
        Reply(ReplyError, Timing.AckLatencySeconds);
    }

    private void StartSearch(int target)
    {
        SearchCount++;
        // While idle or searching, the held frame is the origin for the signed search distance.
        int current = FrameNumber >= 0 ? FrameNumber : _frame;
        _target = target;
        // A target outside the disc still waits the full search time but skips the seek, and Tick
        // then reports failure.
        _targetValid = target >= _transport.FirstFrame && target <= _transport.LastFrame;
        _stopFrame = -1;
        double seconds = Timing.SearchSeconds(target - current);
        SearchStartPs = _nowPs();
        _searchEndPs = SearchStartPs + (long)Math.Round(seconds * 1e12);
        State = Ldp1000State.Searching;
        _transport.Pause();
        if (_targetValid)
            _transport.SeekToFrame(target);
        CommandReceived?.Invoke("search " + target);
        SearchStarted?.Invoke(target);
    }

    private void Play()
    {
        PlayCount++;
        CommandReceived?.Invoke("play");
        // Play during a search or while already playing is counted and reported but otherwise
        // ignored.
        if (State is Ldp1000State.Searching or Ldp1000State.Playing)
            return;
        // From idle, play restarts at the first frame; from still, it continues from the held
        // frame.
        if (State == Ldp1000State.Idle)
            _frame = Math.Max(1, _transport.FirstFrame);
        _playStartPs = _nowPs();
        _transport.Play();
        State = Ldp1000State.Playing;
    }

    public void Tick()
    {
        if (State == Ldp1000State.Searching)
        {
            // A search ends only when its time has passed and, for a valid target, the transport
            // reports the seek complete.
            if (_nowPs() >= _searchEndPs
                && (!_targetValid || _transport.IsSeekComplete))
            {
                State = Ldp1000State.Still;
                if (_targetValid)
                    _frame = _target;
                else
                    FailedSearchCount++;
                SearchFinished?.Invoke(new SearchResult(
                    _target, _targetValid, _targetValid ? LaserdiscPlayer.StatusSearchComplete : LaserdiscPlayer.StatusSearchFailed));
                Reply(_targetValid ? ReplyDone : ReplyFailed, 0);
            }
        }
        else if (State == Ldp1000State.Playing)
        {
            int frame = PlayingFrame();
            // A stop frame wins over the end of the disc: the player holds the stop frame, pauses
            // and replies done.
            if (_stopFrame >= 0 && frame >= _stopFrame)
            {
                _frame = _stopFrame;
                State = Ldp1000State.Still;
                _transport.Pause();
                ClipsFinished++;
                ClipFinished?.Invoke(_stopFrame);
                Reply(ReplyDone, 0);
            }
            else if (frame >= _transport.LastFrame)
            {
                _frame = _transport.LastFrame;
                State = Ldp1000State.Still;
                _transport.Pause();
            }
        }
    }
}
