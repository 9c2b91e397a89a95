/*
 * Models a player that takes three-byte commands and answers with six-byte frame-number replies,
 * clocked by Tick once per protocol field. WriteCommandByte assembles bytes and drops a partial
 * command after a gap of more than two fields, then Execute dispatches seek, hold, play forward or
 * play reverse. A seek counts down fields in Tick and completes only when the countdown is zero
 * and the transport reports the seek complete; meanwhile replies are all zeros and video is
 * squelched. Tick queues a reply every ReplyEveryFields fields, which the host drains byte by byte
 * through Strobe into Latch.
 */
namespace RennoRex.Laserdisc;

/// <summary>Timing knobs for the firefox player model.</summary>
public sealed class FirefoxPlayerTiming
{
    /// <summary>Fields a short seek takes.</summary>
    public int SeekFields { get; set; } = 1;

    /// <summary>Fields a long seek takes.</summary>
    public int LongSeekFields { get; set; } = 45;

    /// <summary>Seeks longer than this count as long seeks.</summary>
    public int LongSeekFrames { get; set; } = 1000;

    /// <summary>Reply cadence in fields; values below 1 count as 1.</summary>
    public int ReplyEveryFields { get; set; } = 1;
}

/// <summary>
/// Functional model of the firefox laserdisc player: commands arrive as 3 timeout-separated
/// bytes (seek, hold, play forward, play reverse), replies are 6-byte frame-number messages.
/// Timings are in protocol fields; seeking drives the video squelch.
/// </summary>
public sealed class FirefoxPlayer
{
    public const int ReplyLength = 6;

    private readonly IDiscTransport _transport;

    /// <summary>
    /// Negative means no seek is in progress; Seeking and VideoSquelched derive from this.
    /// </summary>
    private int _seekTarget = -1;
    /// <summary>
    /// Fields left before a seek may complete.
    /// </summary>
    private int _seekLeft;

    private int _queueHead;
    private int _queueCount;
    /// <summary>
    /// Bytes the host has read from the current reply, used by Tick to avoid overwriting a message
    /// mid-read.
    /// </summary>
    private int _readInMessage;
    /// <summary>
    /// Consecutive reply slots skipped because the host was mid-read.
    /// </summary>
    private int _staleFields;

    private int _commandCount;
    /// <summary>
    /// Field of the last command byte, for the inter-byte timeout.
    /// </summary>
    private int _lastCommandByteField;
    private int _fieldCount;
    /// <summary>
    /// Message counter whose parity selects the reply header nibble.
    /// </summary>
    private int _message;
    /// <summary>
    /// Divider that moves Frame one step every second field when not following the transport.
    /// </summary>
    private int _playDivider;
    /// <summary>
    /// Tracks whether the transport was told to play, so Pause is only sent when it was.
    /// </summary>
    private bool _transportPlaying;
    private readonly byte[] _queue = new byte[ReplyLength];
    private readonly byte[] _command = new byte[3];

    public int Direction { get; private set; } = 1;
    public byte Latch { get; private set; } = 0xFF;

    public FirefoxPlayer(IDiscTransport transport, FirefoxPlayerTiming? timing = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        Timing = timing ?? new FirefoxPlayerTiming();
        Reset();
    }

    public FirefoxPlayerTiming Timing { get; }
    public int Frame { get; private set; }
    public bool Seeking => _seekTarget >= 0;
    public bool LongSeeking { get; private set; }
    public bool Playing { get; private set; }

    public int SearchCount { get; private set; }
    public int HoldCount { get; private set; }
    public int PlayCount { get; private set; }
    public int IdleCount { get; private set; }
    public int UnknownCount { get; private set; }
    public int OutOfRangeSearches { get; private set; }
    public event Action<int>? SearchStarted;
    public event Action<string>? CommandReceived;
    public int MessagesQueued { get; private set; }
    public int MessagesSkipped { get; private set; }
    public int MessagesRead { get; private set; }
    public int Fields => _fieldCount;
    public int LastTarget { get; private set; }
    public (byte A, byte B, byte C) LastCommand { get; private set; }

    public bool VideoSquelched => Seeking;
    public bool ByteReady => _queueCount > 0;

    public void Reset()
    {
        _queueHead = _queueCount = _readInMessage = _staleFields = 0;
        _commandCount = 0;
        _lastCommandByteField = 0;
        _seekTarget = -1;
        LongSeeking = false;
        _seekLeft = 0;
        _fieldCount = 0;
        _message = 0;
        _playDivider = 0;
        _transportPlaying = false;
        Latch = 0xFF;
        Playing = false;
        Direction = 1;
        // Frame starts at FirstFrame but never below 1.
        Frame = Math.Max(1, _transport.FirstFrame);
        SearchCount = HoldCount = PlayCount = IdleCount = UnknownCount = OutOfRangeSearches = 0;
        MessagesRead = MessagesQueued = MessagesSkipped = 0;
        LastTarget = 0;
        LastCommand = default;
    }

    /// <summary>Reads the next reply byte into the latch; 0xFF when no byte is queued.</summary>
    public byte Strobe()
    {
        // Each queued byte is returned once; reading the last byte counts the message as read.
        if (_queueCount > 0)
        {
            Latch = _queue[_queueHead];
            _queueHead++;
            _queueCount--;
            _readInMessage++;
            if (_queueCount == 0)
            {
                MessagesRead++;
                _readInMessage = 0;
            }
        }
        else
        {
            Latch = 0xFF;
        }
        return Latch;
    }

    public void WriteCommandByte(byte value)
    {
        // Example: a byte at field 10 followed by one at field 13 gives a gap of 3 > 2, so the
        // partial command is discarded and the new byte starts a fresh command.
        if (_commandCount > 0 && (_fieldCount - _lastCommandByteField) > 2)
            _commandCount = 0;
        _lastCommandByteField = _fieldCount;
        _command[_commandCount++] = value;
        if (_commandCount < 3)
            return;
        _commandCount = 0;
        Execute(_command[0], _command[1], _command[2]);
    }

    private static bool Bcd(int nibble) => nibble <= 9;

    private void Execute(byte b0, byte b1, byte b2)
    {
        LastCommand = (b0, b1, b2);
        if (b0 == 0x00 && b1 == 0x00 && b2 == 0x00)
        {
            IdleCount++;
            return;
        }
        // Example: F1 23 45 gives range 1 and digits 2,3,4,5, so target 12345. Any nibble above 9
        // or bit 3 set in the first byte is counted as unknown.
        if ((b0 & 0xF0) == 0xF0) // seek: range digit (bit 3 clear), then 4 BCD frame digits
        {
            int range = b0 & 0x07;
            int t4 = b1 >> 4, t3 = b1 & 0x0F, t2 = b2 >> 4, t1 = b2 & 0x0F;
            if (!Bcd(t4) || !Bcd(t3) || !Bcd(t2) || !Bcd(t1) || (b0 & 0x08) != 0)
            {
                UnknownCount++;
                return;
            }
            Search(range * 10000 + t4 * 1000 + t3 * 100 + t2 * 10 + t1);
            return;
        }
        if (b0 == 0x00 && b1 == 0xF0 && b2 == 0x01)
        {
            HoldCount++;
            CommandReceived?.Invoke("hold");
            StopPlaying();
            return;
        }
        if (b0 == 0x00 && b1 == 0xE0 && b2 == 0x90)
        {
            StartPlaying(1);
            return;
        }
        if (b0 == 0x00 && b1 == 0xF0 && b2 == 0x90)
        {
            StartPlaying(-1);
            return;
        }
        UnknownCount++;
        CommandReceived?.Invoke($"unknown {b0:X2} {b1:X2} {b2:X2}");
    }

    private void Search(int target)
    {
        // Out-of-range targets are counted, then clamped and searched anyway.
        if (target < _transport.FirstFrame || target > _transport.LastFrame)
        {
            OutOfRangeSearches++;
            target = Math.Clamp(target, _transport.FirstFrame, _transport.LastFrame);
        }
        // Re-sending the target of the seek in progress does not restart its countdown.
        if (_seekTarget == target)
            return;
        if (_seekTarget < 0 && Frame == target && !Playing)
            return; // search to the current frame while stopped is a no-op

        StopPlaying();
        SearchCount++;
        LastTarget = target;
        _seekTarget = target;
        // With defaults, seeking from 100 to 2000 spans 1900 > 1000 frames, so it takes 45 fields
        // instead of 1; LongSeekFields of 0 disables long seeks.
        LongSeeking = Timing.LongSeekFields > 0 && Math.Abs(target - Frame) > Timing.LongSeekFrames;
        _seekLeft = Math.Max(0, LongSeeking ? Timing.LongSeekFields : Timing.SeekFields);
        // The transport seek is issued immediately.
        _transport.SeekToFrame(target);
        SearchStarted?.Invoke(target);
        // With a zero countdown and a transport already locked, the seek completes within this
        // call.
        FinishSeekIfDone();
    }

    private void FinishSeekIfDone()
    {
        if (_seekTarget < 0 || _seekLeft > 0 || !_transport.IsSeekComplete)
            return;
        Frame = _seekTarget;
        _seekTarget = -1;
        LongSeeking = false;
        _playDivider = 0; // settle before the first forward step
    }

    private void StartPlaying(int dir)
    {
        PlayCount++;
        CommandReceived?.Invoke(dir > 0 ? "play forward" : "play reverse");
        // Playing cancels any pending seek without moving Frame to its target.
        _seekTarget = -1;
        LongSeeking = false;
        Playing = true;
        Direction = dir;
        _playDivider = 0;
        // Forward play runs the transport and follows its frame; reverse is stepped by Tick, which
        // seeks the transport to each new frame.
        if (dir > 0)
        {
            _transport.SeekToFrame(Frame);
            _transport.Play();
            _transportPlaying = true;
        }
        else if (_transportPlaying)
        {
            _transport.Pause();
            _transportPlaying = false;
        }
    }

    private void StopPlaying()
    {
        if (!Playing)
            return;
        Playing = false;
        if (_transportPlaying)
        {
            _transport.Pause();
            _transportPlaying = false;
        }
    }

    /// <summary>One protocol field. Returns true when a reply message was queued.</summary>
    public bool Tick()
    {
        _fieldCount++;
        if (_seekTarget >= 0)
        {
            // Example: with SeekFields 1, the first Tick after Search brings the countdown to 0
            // and finishes the seek if the transport has locked.
            if (_seekLeft > 0)
                _seekLeft--;
            FinishSeekIfDone();
        }
        else if (Playing)
        {
            if (Direction > 0 && _transportPlaying)
                Frame = Math.Clamp(_transport.CurrentFrame, _transport.FirstFrame, _transport.LastFrame);
            else if ((++_playDivider & 1) == 0) // one frame every second field
            {
                Frame = Math.Clamp(Frame + Direction, _transport.FirstFrame, _transport.LastFrame);
                if (Direction < 0)
                    _transport.SeekToFrame(Frame);
            }
        }

        // Example: with ReplyEveryFields 3, replies are queued only on fields 3, 6, 9 and so on.
        var every = Math.Max(1, Timing.ReplyEveryFields);
        if (_fieldCount % every != 0)
            return false;
        if (_queueCount > 0)
        {
            // A partly read reply is kept for up to two slots; an unread reply the host has not
            // started is overwritten at once.
            if (_readInMessage > 0 && _staleFields < 2) // host mid-read: give it a chance
            {
                _staleFields++;
                MessagesSkipped++;
                return false;
            }
        }
        _staleFields = 0;
        _readInMessage = 0;
        _message++;
        bool oddMessage = (_message & 1) == 1;
        _queueHead = 0;
        _queueCount = ReplyLength;
        if (Seeking)
        {
            // While seeking, all six reply bytes are zero.
            Array.Clear(_queue);
        }
        else
        {
            var f = Frame;
            // Example: frame 12345 in an odd message gives A1 23 45 00 00 00; the even message
            // starts with F1 instead.
            _queue[0] = (byte)((oddMessage ? 0xA0 : 0xF0) | f / 10000 % 10);
            _queue[1] = (byte)((f / 1000 % 10 << 4) | (f / 100 % 10));
            _queue[2] = (byte)((f / 10 % 10 << 4) | (f % 10));
            _queue[3] = _queue[4] = _queue[5] = 0;
        }
        MessagesQueued++;
        return true;
    }
}
