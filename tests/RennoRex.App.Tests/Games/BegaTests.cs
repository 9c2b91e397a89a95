using RennoRex.Boards.Cobra;

namespace RennoRex.App.Tests;

/// <summary>
/// <c>ace rom bega</c> plays the set <see cref="CobraKit" /> writes. Bega's Battle shows
/// disc frame n as picture n - 300; tiles and sprites take the BlueGreenRed gun order from inverted
/// palette bytes, and attribute palette 0 reads palette 1.
/// </summary>
public class BegaTests
{
    [Fact]
    public void PlaysTheCharactersAndSpriteOverTheDiscAndACoinAndButtonChangeWhatItDoes()
        => CobraKit.Plays("bega", BegaGame.Definition, 300, b: (255, 255, 0), sprite: (0, 255, 255), d: (255, 0, 255));
}
