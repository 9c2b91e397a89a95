using RennoRex.Boards.Cobra;

namespace RennoRex.App.Tests;

/// <summary>
/// <c>ace rom cobra</c> plays the set <see cref="CobraKit" /> writes. Cobra Command shows
/// disc frame n as picture n - 3 at 29.97 fps; its tiles take the GreenRedBlue gun order and its
/// sprites RedGreenBlue, palette bytes as they are.
/// </summary>
public class CobraTests
{
    [Fact]
    public void PlaysTheCharactersAndSpriteOverTheDiscAndACoinAndButtonChangeWhatItDoes()
        => CobraKit.Plays("cobra", CobraGame.Definition, 3, b: (0, 255, 0), sprite: (0, 0, 255), d: (255, 0, 0));
}
