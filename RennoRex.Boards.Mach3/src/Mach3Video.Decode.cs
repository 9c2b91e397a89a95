namespace RennoRex.Boards.Mach3;

public sealed partial class Mach3Video
{
    /// <summary>Object entry <paramref name="i"/> of the foreground RAM: four bytes, Y, X, code and
    /// attribute in that order. A Y of 0xF0 (the picture height) or more puts the object below the
    /// picture, which is how the program hides it; attribute bits 0 and 1 mirror it across and
    /// down.</summary>
    public static Sprite Decode(ReadOnlySpan<byte> fg, int i)
    {
        var entry = fg.Slice(i * 4, 4);
        int y = entry[0];
        int attr = entry[3];
        return new Sprite(entry[1], y, entry[2], (attr & 1) != 0, (attr & 2) != 0, y < Height);
    }
}
