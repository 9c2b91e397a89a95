namespace RennoRex.Boards.Badlands;

/// <summary>The bits of the input port (active low).</summary>
public enum BadlandsInput
{
    /// <summary>
    /// Bit numbers on the port read at $1800; bits 6 and 7 have no input here and stay high.
    /// </summary>
    Coin1 = 0,
    Coin2 = 1,
    Service = 2,
    Pass = 3,
    Start = 4,
    Shoot = 5,
}
