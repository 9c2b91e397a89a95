/*
 * Enumerations of the states a player can be in.
 */
namespace RennoRex.Laserdisc;

public enum CliffPlayerState
{
    Idle,
    Searching,
    Still,
    Playing
}

public enum LdpState
{
    Stopped,
    Playing,
    Searching,
    Paused
}
