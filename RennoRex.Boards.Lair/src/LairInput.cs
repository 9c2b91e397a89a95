namespace RennoRex.Boards.Lair;

/// <summary>
/// The game's inputs.
/// </summary>
public enum LairInput
{
    /// <summary>
    /// Numbered 0 to 11 without gaps, in this order.
    /// </summary>
    Coin1 = 0, Coin2 = 1, Start1 = 2, Start2 = 3,
    Up = 4, Down = 5, Left = 6, Right = 7,
    Sword = 8, Skill0 = 9, Skill1 = 10, Skill2 = 11,
}
