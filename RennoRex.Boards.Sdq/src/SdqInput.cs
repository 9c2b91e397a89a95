namespace RennoRex.Boards.Sdq;

/// <summary>The switches of the two input ports (active low). The value is the bit number: 0-7
/// on port 1 (the stick), 8-15 on port 4 (bit number - 8).</summary>
public enum SdqInput
{
    /// <summary>
    /// Port 1 carries the stick on its odd bits; the even bits are the cocktail stick and stay high.
    /// </summary>
    P1Left = 1,
    P1Down = 3,
    P1Right = 5,
    P1Up = 7,
    Start1 = 8,
    Start2 = 9,
    Coin1 = 10,
    Coin2 = 11,
    P1Fire = 12,
    P2Fire = 13,
    ServiceMode = 14,
}
