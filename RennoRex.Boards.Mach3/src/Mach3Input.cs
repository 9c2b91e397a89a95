/*
 * Enumerates twelve inputs: coins, starts, test, select, four directions and two fires.
 */
namespace RennoRex.Boards.Mach3;

public enum Mach3Input
{
    Coin1,
    Coin2,
    Start1,
    Start2,
    Test,
    Select,
    Up,
    Down,
    Left,
    Right,
    Fire,
    Fire2
}
