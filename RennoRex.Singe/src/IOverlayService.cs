/*
 * Declares an overlay drawing surface. Sprites and fonts are loaded from paths and used afterward
 * through the int values those loads return. Text is either printed directly at a position or
 * converted by TextToSprite into an int that is typed like a sprite.
 */
namespace RennoRex.Singe;

public interface IOverlayService
{
    int Width { get; }
    int Height { get; }
    void Clear();
    int LoadSprite(string path);
    void UnloadSprite(int sprite);
    int GetSpriteWidth(int sprite);
    int GetSpriteHeight(int sprite);
    void DrawSprite(int sprite, double x, double y);
    int LoadFont(string path, double size);
    void SelectFont(int font);
    void SetFontQuality(int quality);
    void SetForeground(int r, int g, int b);
    void PrintText(double x, double y, string text);
    int TextToSprite(string text);
    /// <summary>
    /// VideoWidth and VideoHeight are separate properties from Width and Height.
    /// </summary>
    void SetResolution(int width, int height);
    int VideoWidth { get; }
    int VideoHeight { get; }
}
