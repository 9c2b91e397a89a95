using RennoRex.Laserdisc;

namespace RennoRex.Boards.Badlands;

/// <summary>
/// The laserdisc player port as this program uses it: command bytes written by the program go
/// to the player, and a status read reports stopped, playing, still or search done.
/// </summary>
public sealed class BadlandsPlayerPort
{
    /// <summary>The statuses the program reads: stopped, playing, still.</summary>
    public const byte StatusStopped = 0xFC;
    public const byte StatusPlaying = 0xE4;
    public const byte StatusStill   = 0xE5;
    /// <summary>Reported once after a search has finished.</summary>
    public const byte StatusSearchDone = 0xD0;

    public const byte CommandStop = 0xF9;
    public const byte CommandStill = 0xFB;
    public const byte CommandJump = 0xF6;

    /// <summary>The time passed to the player for a jump to pending digits.</summary>
    public const double JumpSeconds = 0.07;

    private readonly LaserdiscPlayer _player;
    private bool _reportDone;
    /// <summary>Set by 0x20/0xA0: the next byte's digit chooses how far to jump back.</summary>
    private bool _awaitRewindCode;
    /// <summary>Whether a still disc reports as stopped rather than still.</summary>
    private bool _stopped = true;

    public BadlandsPlayerPort(LaserdiscPlayer player)
    {
        _player = player;
        // A finished search sets the one-shot done status and makes a held disc read as still.
        _player.SearchFinished += _ =>
        {
            _stopped = false;  // the disc is holding its target: status still, not stopped
            _reportDone = true;
        };
    }

    public LaserdiscPlayer Player => _player;

    /// <summary>When off, jump (0xF6) and rewind (0x20/0xA0) bytes are ignored.</summary>
    public bool HitReplay { get; set; }

    /// <summary>Each byte the program writes to the port, except 0xFF.</summary>
    public event Action<byte>? ByteTaken;

    public void Reset()
    {
        _stopped = true;
        _reportDone = false;
        _awaitRewindCode = false;
    }

    /// <summary>A byte from the program to the player. 0xFF is the idle value and is ignored.</summary>
    public void Write(byte v)
    {
        // The idle byte is dropped before the event, so listeners never see it.
        if (v == 0xFF) return;

        ByteTaken?.Invoke(v);

        if (!HitReplay)
        {
            // With replay off, these bytes are dropped and a pending rewind code is cancelled.
            if (v == CommandJump || v == 0x20 || v == 0xA0)
            {
                _awaitRewindCode = false;
                return;
            }
        }
        if (_awaitRewindCode)
        {
            _awaitRewindCode = false;
            // The top bit is ignored: 0x33 or 0xB3 gives digit 3, which jumps back 30. A digit
            // outside 1-10 falls through and the byte is handled as a normal command.
            int page = (v & 0x7F) - '0';
            if (page is >= 1 and <= 10)
            {
                _player.JumpBack(10 * page);
                _stopped = false;
                return;
            }
        }
        if (v == 0x20 || v == 0xA0)
        {
            _awaitRewindCode = true;
            return;
        }

        // Stop, still and jump are handled here and never reach Command; every other byte, 0xFD
        // included, is passed on.
        switch (v)
        {
            case CommandStop:
                _player.Pause();
                _stopped = true;
                return;
            case CommandStill:
                _player.Pause();
                _stopped = false;
                return;
            case CommandJump:
                if (!_player.JumpToPendingDigits(JumpSeconds))
                {
                    // With no pending digits, a jump advances one step instead.
                    _player.StepForward();
                }
                _stopped = false;
                return;
            case 0xFD:
                _stopped = false;
                break;
            case 0xFA:
                break;
            case 0xFC:
                break;
        }

        _player.Command(v);
    }

    /// <summary>The status byte for the program. The player is updated first.</summary>
    public byte Read()
    {
        // Update runs first so a search that has just finished can raise SearchFinished before the
        // status is chosen.
        _player.Update();
        if (_reportDone)
        {
            // Search done is reported on exactly one read; the next read gives the disc state.
            _reportDone = false;
            return StatusSearchDone;
        }
        if (_player.IsSearching)
        {
            return StatusStopped;
        }
        return _player.State switch
        {
            LdpState.Playing => StatusPlaying,
            LdpState.Paused => _stopped ? StatusStopped : StatusStill,
            _               => StatusStopped,
        };
    }
}
