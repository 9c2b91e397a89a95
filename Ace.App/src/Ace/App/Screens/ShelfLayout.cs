namespace Ace.App.Screens;

/// <summary>A square on the shelf canvas: left, top and side, in the canvas's own units.</summary>
public readonly record struct ShelfRect(double X, double Y, double Size);

/// <summary>
/// Where the couch puts things. The shelf is drawn on a 1280-wide canvas: the sleeve at offset 0
/// stands large at the left, the others follow it small along one baseline, and a sleeve between
/// two places (a fractional offset, mid-move) is between them in place and size.
/// </summary>
public static class ShelfLayout
{
    /// <summary>How long the shelf takes to slide to a new sleeve.</summary>
    public static readonly TimeSpan MoveTime = TimeSpan.FromMilliseconds(250);

    /// <summary>One full turn of the disc.</summary>
    public static readonly TimeSpan TurnTime = TimeSpan.FromSeconds(4);

    private const double Big = 320;        // the sleeve at offset 0
    private const double Small = 200;      // every sleeve a whole place or more away
    private const double Gap = 24;
    private const double Left = 96;        // the big sleeve's left edge
    private const double Baseline = 640;   // every sleeve stands on this line
    private const double DiscScale = 0.92; // the disc is a little smaller than its sleeve
    private const double DiscTravel = 0.55; // how far out of its sleeve it comes, in sleeve sides

    /// <summary>Eases a 0..1 progress out: fast at first, settling at the end.</summary>
    public static double EaseOut(double p)
    {
        var q = 1 - Math.Max(0, Math.Min(1, p));
        return 1 - q * q * q;
    }

    /// <summary>
    /// The sleeve <paramref name="offset"/> places from the current one: 0 is the current one,
    /// negative to its left. A sleeve to the right is pushed past the big one's extra width.
    /// </summary>
    public static ShelfRect Sleeve(double offset)
    {
        var near = Math.Min(1, Math.Abs(offset));
        var size = Big - (Big - Small) * near;
        var x = Left + offset * (Small + Gap) + (offset > 0 ? near * (Big - Small) : 0);
        return new ShelfRect(x, Baseline - size, size);
    }

    /// <summary>
    /// The disc of <paramref name="sleeve"/>, slid <paramref name="slide"/> (0 = all in, 1 = all
    /// out) to the right of it.
    /// </summary>
    public static ShelfRect Disc(ShelfRect sleeve, double slide)
    {
        var size = sleeve.Size * DiscScale;
        var inset = (sleeve.Size - size) / 2;
        return new ShelfRect(sleeve.X + inset + slide * sleeve.Size * DiscTravel, sleeve.Y + inset, size);
    }
}
