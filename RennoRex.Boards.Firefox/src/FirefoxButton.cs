namespace RennoRex.Boards.Firefox;

/// <summary>
/// The panel switches. The values index the board's hold arrays, so they run from 0 without
/// gaps; the coin switches come from <see cref="CoinLeft"/> on and take the coin pulse length.
/// </summary>
public enum FirefoxButton
{
    /// <summary>0x4100 bit 7; also starts a game.</summary>
    LeftTrigger,
    /// <summary>0x4100 bit 6.</summary>
    RightTrigger,
    /// <summary>0x4100 bit 5.</summary>
    LeftThumb,
    /// <summary>0x4100 bit 4.</summary>
    RightThumb,
    /// <summary>0x4101 bit 0.</summary>
    CoinLeft,
    /// <summary>0x4101 bit 1.</summary>
    CoinRight,
    /// <summary>0x4101 bit 2.</summary>
    CoinAux,
}
