using RennoRex.Platform.Native;

namespace RennoRex.Platform;

/// <summary>
/// One output's bounds in the OS's virtual-screen coordinate space (the same
/// origin the window coordinates live in, so subtracting X/Y gives a position
/// relative to that output).
/// </summary>
public readonly record struct DisplayBounds(int X, int Y, int Width, int Height);

/// <summary>
/// Picking which output a window opens on — a plain rule so the argument
/// handling stays testable without SDL.
/// </summary>
public static class DisplayPlacement
{
	/// <summary>
	/// The output to open on, as an output index or -1 for "let the OS
	/// decide" — a warning accompanies any fallback, so a typo'd number is
	/// visible instead of silently ignored.
	/// </summary>
	public static int Resolve(int? requested, int displayCount, out string warning)
	{
		warning = null;
		// No request means default placement with no warning.
		if (requested == null) return -1;
		if (displayCount <= 0)
		{
			// The OS reported no output list — leave placement to the window
			// system rather than guess.
			warning = $"--display {requested}: the system reports no monitor list; using the default placement.";
			return -1;
		}
		// Negative and too-large indices both fall back. With 3 monitors the warning lists numbers
		// 0 to 2.
		if (requested < 0 || requested >= displayCount)
		{
			warning = $"--display {requested}: there {(displayCount == 1 ? "is 1 monitor (number 0)" : $"are {displayCount} monitors (numbers 0 to {displayCount - 1})")}; using the default monitor.";
			return -1;
		}
		return requested.Value;
	}

	/// <summary>
	/// Top-left a window of the given size takes so it sits centred on the
	/// output. Windows larger than the output are pinned to the output's
	/// top-left corner.
	/// </summary>
	public static (int X, int Y) CenterOn(DisplayBounds bounds, int width, int height)
	{
		// Example: an output at X 1920, 1920 wide, and a 640-wide window give x = 2560. Integer
		// division drops an odd spare pixel, and Max pins an oversize window to the left edge.
		int x = bounds.X + Math.Max(0, (bounds.Width - width) / 2);
		int y = bounds.Y + Math.Max(0, (bounds.Height - height) / 2);
		return (x, y);
	}
}

/// <summary>
/// Process-wide output settings and hooks that are set before the window
/// exists.
/// </summary>
public static class PlatformSettings
{
	public static int? DisplayIndex { get; set; }

	/// <summary>Where output warnings go; until bound, warnings go to stderr.</summary>
	public static Action<string> Warn { get; set; }

	/// <summary>Raised when the first video picture is presented. Null until
	/// someone subscribes.</summary>
	public static Action FirstPicturePresented { get; set; }

	internal static void Warning(string text)
	{
		// Read once into a local, so clearing Warn between the check and the call cannot cause a
		// null call.
		var w = Warn;
		if (w != null) w(text);
		else Console.Error.WriteLine("Warning: " + text);
	}
}
