namespace RennoRex.Boards.Firefox;

/// <summary>Which of the two overlay layers lies on top.</summary>
public enum LayerOrder
{
    /// <summary>The alpha (text and panel) surface over the sprites, as the board draws it.</summary>
    SurfaceAboveSprites,
    SpritesAboveSurface,
}
