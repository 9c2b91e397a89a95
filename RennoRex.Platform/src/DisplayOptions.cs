using RennoRex.Platform.Native;

namespace RennoRex.Platform;

/// <summary>
/// Nothing here validates the values.
/// </summary>
public sealed class DisplayOptions
{
	public string Title { get; set; } = "RennoRex";
	/// <summary>
	/// With DisplayAspect left at 0, these defaults give an aspect of 640/480 = 4:3.
	/// </summary>
	public int WindowWidth { get; set; } = 640;
	public int WindowHeight { get; set; } = 480;
	public bool Fullscreen { get; set; }
	public bool ShowCursor { get; set; } = true;
	public bool VSync { get; set; } = true;

	/// <summary>
	/// Use linear interpolation instead of nearest neighbour lookup during
	/// scaling.
	/// </summary>
	public bool LinearScaling { get; set; } = true;

	/// <summary>
	/// OSD canvas resolution in LOGICAL pixels.
	/// </summary>
	public int OverlayWidth { get; set; } = 320;
	/// <summary>
	/// The overlay size is a separate setting from WindowWidth/WindowHeight.
	/// </summary>
	public int OverlayHeight { get; set; } = 240;

	/// <summary>
	/// Display aspect ratio (width/height) that the presented picture is
	/// fitted to. 0 = use WindowWidth/WindowHeight.
	/// </summary>
	public double DisplayAspect { get; set; }

	/// <summary>
	/// Index into the system's video-output list to open the window on — null
	/// leaves placement to the window system.
	/// </summary>
	public int? DisplayIndex { get; set; }

	/// <summary>
	/// Folder for the bundled native library; null lets the loader fall back
	/// to the ordinary probe paths.
	/// </summary>
	public string NativeLibraryDirectory { get; set; }
}
