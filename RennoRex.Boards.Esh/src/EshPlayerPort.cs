using RennoRex.Laserdisc;

namespace RennoRex.Boards.Esh;

/// <summary>
/// The Esh board's laserdisc command interface on port 0xF4.
///
/// A command byte written to the port is taken once, at the next strobe, and
/// passed to the player; it is not taken again until 0xFF is written.  The
/// strobe reports busy for a few strobes after each byte and while a search
/// runs, otherwise the last status.
///
/// Digit bytes are collected and sent to the player ahead of the search
/// command that follows them.</summary>
public sealed class EshPlayerPort
{
    public const byte CommandIdle = 0xFF;
    public const byte CommandEnter = 0xF7;
    /// <summary>Plays to the frame given by the preceding digits, then pauses.</summary>
    public const byte CommandStopFrame = 0xF3;
    /// <summary>The player's play command.</summary>
    public const byte CommandPlay = 0xFD;
    /// <summary>The player's pause command.</summary>
    public const byte CommandPause = 0xFB;
    public const byte CommandClear = 0xBF;
    /// <summary>Bytes 0xB1..0xBA jump forward by their low nibble times
    /// <see cref="JumpUnitFrames"/> frames.</summary>
    public const byte JumpFirst = 0xB1;
    public const byte JumpLast = 0xBA;
    public const int JumpUnitFrames = 10;

    /// <summary>Status bytes read back from port 0xF4.
    /// </summary>
    public const byte StatusBusy    = 0x00; // busy interpreting / searching
    public const byte StatusIdle    = 0xFF; // idle
    public const byte StatusSearched= 0xD0; // search finished
    public const byte StatusPlaying = 0xE4; // play request accepted
    public const byte StatusStopped = 0xE5; // stop frame reached

    readonly LaserdiscPlayer _player;
    readonly int _busyStrobes;

    /// <summary>
    /// A different non-idle byte written while this is set is not taken either; only writing 0xFF
    /// clears it.
    /// </summary>
    bool _taken;          // current command byte taken; not taken again until 0xFF is written
    int _busyLeft;
    bool _searching;
    int _digitValue;      // number built from the digit bytes
    byte _latch = 0xFF;
    byte _status = 0xFF;
    readonly List<byte> _digitBytes = new();

    /// <summary>The frame at which playback pauses, or -1.</summary>
    int _stopFrame = -1;

    public LaserdiscPlayer Player => _player;
    public event Action<byte>? ByteTaken;
    public event Action<int>? StopFrameReached;

    /// <summary>Command bytes taken from port 0xF4.</summary>
    public long BytesTaken { get; private set; }
    public int StopFrame => _stopFrame;
    public long Strobes { get; private set; }
    public byte LastStatus => _status;

    public EshPlayerPort(LaserdiscPlayer player, int busyStrobes)
    {
        _player = player;
        // With at least two busy strobes, the CPU always sees busy for the strobe that takes a
        // byte and the one after it.
        _busyStrobes = Math.Max(2, busyStrobes);
    }

    public void Reset()
    {
        _latch = 0xFF;
        _taken = false;
        _busyLeft = 0;
        _status = StatusIdle;
        _searching = false;
        _digitBytes.Clear();
        _digitValue = 0;
        _stopFrame = -1;
        Strobes = 0;
    }

    /// <summary>A write to port 0xF4.  0xFF means idle; any other value is
    /// held as the command byte for the next strobe.  A 0xFF separately
    /// re-arms the latch so the next non-idle byte is delivered once.
    /// </summary>
    public void Write(byte v)
    {
        _latch = v;
        if (v == CommandIdle) _taken = false;
    }

    /// <summary>One strobe of the interrupt: deliver the latched command once,
    /// update the status buffer, and advance the player.
    /// Returns the byte the CPU will see from the next read of port 0xF4.
    /// </summary>
    public byte Strobe()
    {
        Strobes++;
        if (_latch != CommandIdle && !_taken)
        {
            _taken = true;
            // With 3, the taking strobe and the next two return busy, and the fourth returns the
            // status. The countdown is decremented before each return.
            _busyLeft = _busyStrobes;
            BytesTaken++;
            ByteTaken?.Invoke(_latch);
            Execute(_latch);
        }

        _player.Update();

        if (_searching && !_player.IsSearching)
        {
            _searching = false;
            // A failed search, or one with no result, leaves 0x90 as the status.
            _status = _player.LastResult is { Success: true } ? StatusSearched : LaserdiscPlayer.StatusSearchFailed;
        }

        // This is skipped while searching. It uses >=, so a frame that is overshot still stops.
        // Clearing _stopFrame first makes it fire only once.
        if (_stopFrame >= 0 && !_searching && _player.State == LdpState.Playing
            && _player.CurrentFrame >= _stopFrame)
        {
            int frame = _stopFrame;
            _stopFrame = -1;
            _player.Pause();
            _status = StatusStopped;
            StopFrameReached?.Invoke(frame);
        }

        if (_busyLeft > 0)
        {
            _busyLeft--;
            return StatusBusy;
        }
        // A running search keeps reporting busy after the countdown ends.
        return _searching ? StatusBusy : _status;
    }

    void Execute(byte b)
    {
        var c = LdpCodes.Decode(b);
        switch (c.Kind)
        {
            case LdpCommandKind.Digit:
                _digitBytes.Add(b);
                // The digits build a decimal number. For example, 1, 2, 3 gives 123. The modulo
                // keeps only the last five digits.
                _digitValue = (_digitValue * 10 + c.Digit) % 100000;
                break;
            case LdpCommandKind.Enter:
                // The collected digits reach the player only here, just ahead of the search byte.
                foreach (byte digit in _digitBytes) _player.Command(digit);
                _digitBytes.Clear();
                _digitValue = 0;
                _player.Command(b);
                _searching = _player.IsSearching;
                _stopFrame = -1;
                _status = StatusBusy;
                break;
            case LdpCommandKind.Play:
                _player.Command(b);
                _stopFrame = -1;
                _status = StatusPlaying;
                break;
            default:
                if (b == CommandStopFrame)
                {
                    // The digits set the stop frame but are never sent to the player. Play starts
                    // only if the player is not already playing.
                    _stopFrame = _digitValue;
                    _digitBytes.Clear();
                    _digitValue = 0;
                    if (_player.State != LdpState.Playing) _player.Command(CommandPlay);
                    _status = StatusPlaying;
                }
                else if (b is >= JumpFirst and <= JumpLast)
                {
                    // 0xB3 jumps 30 frames; 0xBA, with low nibble 10, jumps 100.
                    _player.JumpForward((b & 0x0F) * JumpUnitFrames);
                    _status = StatusPlaying;
                }
                else if (b == CommandPause)
                {
                    // Pause leaves the status as it was.
                    _player.Pause();
                }
                else if (b == CommandClear)
                {
                    // Drops the collected digits without telling the player.
                    _digitBytes.Clear();
                    _digitValue = 0;
                }
                else
                {
                    _player.Command(b);
                }
                break;
        }
    }

    /// <summary>The last status recorded through <see cref="Latch"/>.</summary>
    public byte LastStrobeStatus { get; private set; }
    public void Latch(byte status) => LastStrobeStatus = status;
}
