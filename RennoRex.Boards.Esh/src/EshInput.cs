/*
 * Names fourteen inputs, whose values count up from zero in declared order.
 */
namespace RennoRex.Boards.Esh;

public enum EshInput
{
    Coin1,
    Coin2,
    Start1,
    Start2,
    Test,
    Up,
    Down,
    Left,
    Right,
    Action,
    Action2,
    Spare1,
    Spare2,
    Spare3
}
