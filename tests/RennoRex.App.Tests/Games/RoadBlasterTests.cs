using RennoRex.Boards.Cobra;

namespace RennoRex.App.Tests;

/// <summary>
/// <c>ace rom roadblaster</c> plays the set <see cref="CobraKit" /> writes. Road Blaster
/// shows disc frame n as picture n - 1; its colours are Bega's (BlueGreenRed, inverted palette
/// bytes, palette 0 read as 1), and its button 1 is the accelerator.
/// </summary>
public class RoadBlasterTests
{
    [Fact]
    public void PlaysTheCharactersAndSpriteOverTheDiscAndACoinAndButtonChangeWhatItDoes()
        => CobraKit.Plays("roadblaster", RoadBlasterGame.Definition, 1, b: (255, 255, 0), sprite: (0, 255, 255), d: (255, 0, 255));
}
