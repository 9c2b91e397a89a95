/*
 * Relays command bytes written by the game CPU to a LaserdiscPlayer and keeps a status byte that
 * the game reads back. Digit codes are held until an Enter code arrives. Enter then sends the
 * digits and itself to the player in order, which starts a search. Play sets playing status and
 * Pause sets still status. Reading Status first calls Update, which advances the player and, once
 * a pending search ends, sets searched or failed status.
 */
using System;
using System.Collections.Generic;
using RennoRex.Laserdisc;

namespace RennoRex.Boards.Interstellar;

/// <summary>
/// Codes from the game's CPU being relayed to the laserdisc player by the communication device.
/// </summary>
public sealed class InterstellarPlayerBus
{
    public const byte Idle = 0xFF;

    public const byte CodeSearch = 0xF7;

    public const byte CodePlay = 0xFD;

    public const byte CodePause = 0xFB;

    public const byte StatusIdle = 0xFC;

    public const byte StatusBusy = 0x00;

    public const byte StatusSearched = 0xD0;

    public const byte StatusPlaying = 0xE4;

    public const byte StatusStill = 0xE5;

    private readonly LaserdiscPlayer _player;

    /// <summary>
    /// Digit codes wait here so that the whole number reaches the player only when Enter arrives;
    /// Reset discards them.
    /// </summary>
    private readonly List<byte> _digitBytes = [];

    private byte _status = StatusIdle;

    /// <summary>
    /// True while a search started by Enter is still running in the player; Update clears it when
    /// the player stops searching.
    /// </summary>
    private bool _searching;

    public InterstellarPlayerBus(LaserdiscPlayer player)
    {
        _player = player;
    }

    public LaserdiscPlayer Player => _player;

    public long CodesTaken { get; private set; }

    public event Action<byte>? CodeTaken;

    /// <summary>
    /// Status bit pattern.
    /// </summary>
    public byte Status
    {
        get { Update(); return _status; }
    }

    public void Reset()
    {
        _digitBytes.Clear();
        _status = StatusIdle;
        _searching = false;
        CodesTaken = 0;
    }

    /// <summary>
    /// The game writes code to the communication device.
    /// </summary>
    public void Write(byte v)
    {
        // Idle is dropped entirely: it is not counted, not raised to CodeTaken and not sent to the
        // player.
        if (v == Idle)
            return;

        CodesTaken++;
        CodeTaken?.Invoke(v);

        LdpCommand command = LdpCodes.Decode(v);
        switch (command.Kind)
        {
            case LdpCommandKind.Digit:
                _digitBytes.Add(v);
                break;
            case LdpCommandKind.Enter:
                foreach (byte digitByte in _digitBytes)
                {
                    _player.Command(digitByte);
                }
                _digitBytes.Clear();
                _player.Command(v);
                // If the player has already finished searching, status goes straight to
                // StatusSearched; otherwise it reads StatusBusy until Update sees the search end.
                _searching = _player.IsSearching;
                _status = _searching ? StatusBusy : StatusSearched;
                break;
            case LdpCommandKind.Play:
                _player.Command(v);
                _status = StatusPlaying;
                break;
            default:
                // Pause codes go to Player.Pause rather than Command, while other codes are
                // forwarded unchanged and leave the status as it was.
                if (v == CodePause)
                {
                    _player.Pause();
                    _status = StatusStill;
                }
                else
                {
                    _player.Command(v);
                }
                break;
        }
    }

    public void Update()
    {
        _player.Update();
        if (_searching && !_player.IsSearching)
        {
            _searching = false;
            // A null LastResult or an unsuccessful one yields the player's StatusSearchFailed.
            _status = _player.LastResult is { Success: true } ? StatusSearched : LaserdiscPlayer.StatusSearchFailed;
        }
    }
}
