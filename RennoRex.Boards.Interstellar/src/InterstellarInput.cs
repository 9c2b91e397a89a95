/*
 * Lists the board's eleven inputs, from steering and flaps to coins, starts and test.
 */
namespace RennoRex.Boards.Interstellar;

public enum InterstellarInput
{
    Right,
    Left,
    FlapRight,
    FlapLeft,
    Fazer,
    Burn,
    Coin1,
    Coin2,
    Start1,
    Start2,
    Test,
}
