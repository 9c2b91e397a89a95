namespace RennoRex.Platform;

/// <summary>
/// A rectangle in pixels. Width/Height zero means "nothing to draw" (the picture is
/// hidden, so there are no margins either).
/// </summary>
public readonly record struct RectF(float X, float Y, float Width, float Height)
{
	public float Right => X + Width;
	public float Bottom => Y + Height;

	/// <summary>
	/// Half-open: points on the right or bottom edge are outside, so touching rectangles never both
	/// contain a point.
	/// </summary>
	public bool Contains(float px, float py) => px >= X && px < Right && py >= Y && py < Bottom;
}

/// <summary>
/// Fitting a picture of a given aspect ratio into an output, centred and as
/// large as possible.
/// </summary>
public static class AspectFit
{
	/// <summary>
	/// Where to draw, in the OUTPUT's pixel coordinates with top-left origin, so
	/// that a picture with the given aspect appears as large as the output allows
	/// and centred. Layout is independent of the source resolution.
	/// </summary>
	/// <param name="aspect">Width / height. Must be &gt; 0; anything else yields zero-size.</param>
	public static RectF Compute(double aspect, int dstWidth, int dstHeight)
	{
		// !(aspect > 0) also rejects NaN, which fails every comparison.
		if (dstWidth <= 0 || dstHeight <= 0 || !(aspect > 0) || double.IsInfinity(aspect))
			return new RectF(0, 0, 0, 0);

		// Fit into the output we're given: if the output is relatively wider than
		// the picture, then the picture's height is fitted to the output
		// height and width is scaled to match the aspect ratio (leftover space
		// on the left and right); otherwise fit to width and scale height,
		// leaving top/bottom bars.
		// This is the "pillarbox"/"letterbox" adaptation: the physical screen
		// stays the same and the picture is centred within it.
		double width, height;
		// Example: a 1920x1080 output with aspect 4/3 takes this branch (1.78 ≥ 1.33), so height
		// is 1080, width 1440 and x is 240. An equal ratio also lands here.
		if ((double)dstWidth / dstHeight >= aspect)
		{
			height = dstHeight;
			width = Math.Round(height * aspect); // width = height × aspect
		}
		else
		{
			width = dstWidth;
			height = Math.Round(width / aspect); // height = width / aspect
		}

		// At least one pixel, never larger than the output
		width = Math.Clamp(width, 1, dstWidth);
		// Rounding at extreme aspects can reach 0 or pass the output size; the clamp keeps the
		// picture between 1 pixel and the output.
		height = Math.Clamp(height, 1, dstHeight);

		// Centre within the output
		double x = Math.Floor((dstWidth - width) / 2), y = Math.Floor((dstHeight - height) / 2);
		// Flooring puts an odd spare pixel on the right or bottom. For example, 1921 wide with a
		// 1440-wide picture gives x = 240.
		return new RectF((float)x, (float)y, (float)width, (float)height);
	}

	/// <summary>
	/// Map a point in OUTPUT pixels onto the picture's canvas coordinates.
	/// Returns false when the point is outside `rect`.
	/// </summary>
	public static bool TryMapToCanvas(
		RectF rect, float px, float py, int canvasWidth, int canvasHeight,
		out float cx, out float cy)
	{
		cx = cy = 0;
		// Rejecting zero-size rects here also keeps the divisions below from dividing by zero.
		if (rect.Width <= 0 || rect.Height <= 0 || !rect.Contains(px, py)) return false;
		// Example: a rect at x 240, 1440 wide, and a 320-wide canvas map px 960 to 720 × 320 /
		// 1440 = 160.
		cx = (px - rect.X) * canvasWidth / rect.Width;
		cy = (py - rect.Y) * canvasHeight / rect.Height;
		return true;
	}
}

/// <summary>
/// What a horizontal fit leaves uncovered on the left and right.
/// </summary>
public readonly record struct Margins(RectF Left, RectF Right)
{
	/// <summary>Smaller of the two side widths.</summary>
	public float MinSideWidth => Math.Min(Left.Width, Right.Width);
}

/// <summary>Bar rectangles in OUTPUT coordinates for a horizontal fit.</summary>
public static class AspectMargins
{
	public static Margins Compute(double aspect, int outWidth, int outHeight)
	{
		RectF fit = AspectFit.Compute(aspect, outWidth, outHeight);
		// Only side bars are produced. When the fit spans the width, both are zero wide. With an
		// odd leftover, Right is one pixel wider than Left.
		return new Margins(
			Left: new RectF(0, 0, fit.X, outHeight),
			Right: new RectF(fit.Right, 0, Math.Max(0, outWidth - fit.Right), outHeight));
	}
}
