using RennoRex.Laserdisc;

namespace RennoRex.Boards.Sdq;

/// <summary>
/// The handshake player port: the program writes a command byte into the out latch and reads the
/// in latch. Once per field the player reads the status into the in latch and then takes the out
/// latch; a byte is acted on only when it differs from the byte taken at the field before, so the
/// program writes the idle byte 0xFF between two equal commands.
///
/// <para>Digits are kept here and reach the player with the search (0xF7) that follows them.
/// 0xF3 plays to the frame the digits give and stops there (a clip); a search sent while a clip
/// plays is held until the clip's end. 0xC2 asks for the frame number: the next five fields
/// return its decimal digits, most significant first, each as a plain value 0-9.</para>
/// </summary>
public sealed class SdqPlayerPort
{
    public const byte StatusStopped = 0xFC;
    public const byte StatusPlaying = 0xE4;
    public const byte StatusStill = 0xE5;
    public const byte StatusSearching = 0x50;

    public const byte CommandIdle = 0xFF;
    public const byte CommandStill = 0xFB;
    public const byte CommandAutoStop = 0xF3;
    public const byte CommandFrameRequest = 0xC2;
    public const byte CommandClear = 0xBF;

    private readonly LaserdiscPlayer _player;
    private readonly Func<long> _nowPs;
    private readonly SdqOptions _options;
    private readonly List<byte> _digits = new();
    private readonly Queue<byte> _reply = new();
    private List<byte>? _heldSearch;
    private int _digitValue;
    private int _stopFrame = -1;
    private byte _out = CommandIdle, _lastTaken = CommandIdle, _in = StatusStopped;
    /// <summary>Set by a search: the search's result is the status until the next command.</summary>
    private bool _afterSearch;
    private bool _wasPlaying;
    private int _anchorFrame;
    private long _anchorPs;

    public SdqPlayerPort(LaserdiscPlayer player, Func<long> nowPs, SdqOptions options)
    {
        _player = player;
        _nowPs = nowPs;
        _options = options;
    }

    /// <summary>Each byte the player takes, 0xFF excepted.</summary>
    public event Action<byte>? ByteTaken;

    public long FrameRequests { get; private set; }
    /// <summary>Frame-number requests answered with the frame the play time reaches, because
    /// the disc picture had run ahead of it.</summary>
    public long ClampedFrameRequests { get; private set; }
    /// <summary>Searches held until the clip playing to its stop frame had ended.</summary>
    public long HeldEnters { get; private set; }
    public int StopFrame => _stopFrame;

    public void Reset()
    {
        _digits.Clear();
        _reply.Clear();
        _heldSearch = null;
        _digitValue = 0;
        _stopFrame = -1;
        _out = _lastTaken = CommandIdle;
        _in = StatusStopped;
        _afterSearch = _wasPlaying = false;
    }

    /// <summary>A program write to the out latch.</summary>
    public void Write(byte v) => _out = v;

    /// <summary>A program read of the in latch.</summary>
    public byte Read() => _in;

    /// <summary>The field's handshake: status into the in latch, then the out latch taken.</summary>
    public void Field()
    {
        _player.Update();
        bool playing = _player.State == LdpState.Playing;
        if (playing && !_wasPlaying)
        {
            // The play time is counted from the picture the disc starts from.
            _anchorFrame = _player.CurrentFrame;
            _anchorPs = _nowPs();
        }
        _wasPlaying = playing;
        if (_stopFrame >= 0 && playing && _player.CurrentFrame >= _stopFrame)
        {
            // The clip's end: the disc holds its stop frame and a held search goes out now.
            _stopFrame = -1;
            _player.Pause();
            _wasPlaying = false;
            if (_heldSearch != null)
            {
                List<byte> held = _heldSearch;
                _heldSearch = null;
                Search(held);
            }
        }

        _in = _reply.Count > 0 ? _reply.Dequeue() : Status();

        byte v = _out;
        if (v == _lastTaken) return;
        _lastTaken = v;
        if (v != CommandIdle) Take(v);
    }

    private byte Status()
    {
        if (_player.IsSearching) return StatusSearching;
        return _player.State switch
        {
            LdpState.Playing => StatusPlaying,
            _ when _afterSearch => _player.StatusByte,
            LdpState.Paused => StatusStill,
            _ => StatusStopped,
        };
    }

    private void Take(byte v)
    {
        ByteTaken?.Invoke(v);
        LdpCommand c = LdpCodes.Decode(v);
        switch (c.Kind)
        {
            case LdpCommandKind.Digit:
                _digits.Add(v);
                _digitValue = (_digitValue * 10 + c.Digit) % 100000;
                return;
            case LdpCommandKind.Enter:
                List<byte> digits = new(_digits);
                ClearDigits();
                if (_stopFrame >= 0 && _player.State == LdpState.Playing)
                {
                    HeldEnters++;
                    _heldSearch = digits;
                    return;
                }
                Search(digits);
                return;
        }
        switch (v)
        {
            case CommandFrameRequest:
                FrameRequests++;
                int frame = ReportedFrame();
                for (int d = 10000; d >= 1; d /= 10) _reply.Enqueue((byte)(frame / d % 10));
                return;
            case CommandAutoStop:
                _stopFrame = _digitValue;
                ClearDigits();
                _afterSearch = false;
                if (_player.State != LdpState.Playing) _player.Command(LdpCodes.Play);
                return;
            case CommandStill:
                _stopFrame = -1;
                _afterSearch = false;
                _player.Pause();
                return;
            case CommandClear:
                ClearDigits();
                return;
            case LdpCodes.Play:
                _stopFrame = -1;
                _afterSearch = false;
                break;
        }
        _player.Command(v);
    }

    private void Search(List<byte> digits)
    {
        foreach (byte d in digits) _player.Command(d);
        _player.Command(LdpCodes.Enter);
        _stopFrame = -1;
        _afterSearch = true;
    }

    private void ClearDigits()
    {
        _digits.Clear();
        _digitValue = 0;
    }

    /// <summary>
    /// The disc's frame, but while playing no further than the play time since the disc started
    /// reaches (two fields a frame): a picture shown ahead of the machine's time is held back.
    /// </summary>
    private int ReportedFrame()
    {
        int frame = _player.CurrentFrame;
        if (_player.State != LdpState.Playing) return frame;
        double seconds = (_nowPs() - _anchorPs) / 1e12;
        int reached = _anchorFrame + (int)(seconds * _options.FieldPeriodDen / (2.0 * _options.FieldPeriodNum));
        if (frame <= reached) return frame;
        ClampedFrameRequests++;
        return reached;
    }
}
