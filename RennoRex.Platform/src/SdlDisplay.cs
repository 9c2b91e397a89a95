using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using RennoRex.Platform.Native;

namespace RennoRex.Platform;

/// <summary>
/// The window + compositor: one SDL_Renderer doing a full-window
/// clear (the letterbox), an aspect-fit picture texture, and a scaled
/// overlay canvas on top. Visual semantics live in the tested
/// managed core (AspectFit/AspectMargins); this class only translates
/// to SDL calls.
///
/// Thread rule: created and used on ONE thread — the creator; also the
/// SDL video rule. Not thread-safe.
/// </summary>
public sealed class SdlDisplay : IDisplay, IDisposable
{
	private readonly int _ownerThread = Environment.CurrentManagedThreadId;
	private readonly bool _linear;
	/// <summary>
	/// Maps the SDL gamepad instance id to the handle this class opened. It owns those handles and
	/// closes them on removal or in Cleanup.
	/// </summary>
	private readonly Dictionary<uint, nint> _gamepads = [];

	private nint _window;
	private nint _renderer;
	private bool _videoInit;
	private bool _gamepadInit;
	private bool _disposed;

	private nint _videoTex;
	private VideoPixelFormat _videoFormat;
	private int _videoW, _videoH;
	private OverlayCanvas _overlay;
	private nint _overlayTex;
	private int _overlayTexW, _overlayTexH;
	private int _uploadedOverlayVersion;

	private bool _fullscreen;
	private bool _vsync;
	private bool _cursorVisible = true;
	private double _aspect;
	private string _title;
	private OverlayCanvas _hud;
	private nint _hudTex;
	private int _hudTexW, _hudTexH;
	private int _uploadedHudVersion;

	private OverlayCanvas _top;
	private nint _topTex;
	private int _topTexW, _topTexH;
	private int _uploadedTopVersion;

	private bool _presentedOnce;

	public SdlDisplay(DisplayOptions options = null)
	{
		options ??= new DisplayOptions();
		if (options.WindowWidth <= 0 || options.WindowHeight <= 0)
			throw new ArgumentOutOfRangeException(nameof(options), "Window size must be positive.");

		_linear = options.LinearScaling;
		_aspect = options.DisplayAspect;
		_title = options.Title ?? "";
		_overlay = new OverlayCanvas(options.OverlayWidth, options.OverlayHeight);

		// The native library must be loaded before the first Sdl call below.
		PlatformLibrary.EnsureLoaded(options.NativeLibraryDirectory);

		try
		{
			// Used on the controller-support branch: deliver joystick
			// events while the window does not hold focus (hint read when
			// the subsystem starts).
			Sdl.SetHint(Sdl.HINT_JOYSTICK_ALLOW_BACKGROUND_EVENTS, "1");

			if (!Sdl.InitSubSystem(Sdl.INIT_VIDEO | Sdl.INIT_EVENTS))
				throw Sdl.Fail("SDL video initialisation failed");
			_videoInit = true;

			// Output destination: the preference selects the
			// display the window is placed on — created hidden, centred
			// there, then shown — and full screen targets that display;
			// the command line may override it on this launch
			// only, without rewriting the stored setting. A stale stored
			// index falls back to primary with a diagnostic.
			DisplayBounds? target = null;
			// The per-launch option wins over the stored setting. When both are null, no placement
			// is attempted and SDL positions the window.
			if ((options.DisplayIndex ?? PlatformSettings.DisplayIndex) is { } wanted)
			{
				var displays = EnumerateDisplays();
				int resolved = DisplayPlacement.Resolve(wanted, displays.Count, out string warning);
				if (warning != null) PlatformSettings.Warning(warning);
				// A negative result means no usable display, so target stays null and creation
				// proceeds as if no display was asked for.
				if (resolved >= 0) target = displays[resolved];
			}

			// Full screen goes into the creation flags only when there is no target display. With
			// a target, the window starts hidden so it is never shown at the default position, and
			// full screen is switched on after it has been moved.
			ulong flags = Sdl.WINDOW_RESIZABLE
				| (options.Fullscreen && target == null
					? Sdl.WINDOW_FULLSCREEN : 0)
				| (target != null ? Sdl.WINDOW_HIDDEN : 0);

			_window = Sdl.CreateWindow(options.Title ?? "",
				options.WindowWidth, options.WindowHeight, flags);
			if (_window == 0)
				throw Sdl.Fail("Creating the window failed");

			if (target is { } d)
			{
				var (x, y) = DisplayPlacement.CenterOn(
					d, options.WindowWidth, options.WindowHeight);
				Sdl.SetWindowPosition(_window, x, y);
				Sdl.ShowWindow(_window);
				// A command-line full-screen request is
				// honoured once, at launch, on the designated display.
				if (options.Fullscreen && !Sdl.SetWindowFullscreen(_window, true))
					throw Sdl.Fail("Switching to full screen failed");
			}
			Sdl.SetWindowMinimumSize(_window, 160, 120);
			// Records the request on both paths: set by flag at creation, or by
			// SetWindowFullscreen after placement.
			_fullscreen = options.Fullscreen;

			if (!options.ShowCursor)
			{
				_cursorVisible = false;
				Sdl.HideCursor();
			}

			_renderer = Sdl.CreateRenderer(_window, 0);   // NULL name → default
			if (_renderer == 0)
				throw Sdl.Fail("Creating the renderer failed");

			_vsync = options.VSync;
			Sdl.SetRenderVSync(_renderer, _vsync ? 1 : 0);

			// Controllers: OPEN + RECEIVE + REMAP. The subsystem's
			// init failure is non-fatal — the emulator runs unplugged.
			if (Sdl.InitSubSystem(Sdl.INIT_GAMEPAD))
			{
				_gamepadInit = true;
				OpenExistingGamepads();
			}
		}
		catch
		{
			// Cleanup releases only what was created, since every handle is tested for non-zero
			// and every subsystem by its flag. The rethrow keeps the original exception.
			Cleanup();
			throw;
		}
	}

	public InputState Input { get; } = new();

	public IOverlayCanvas Overlay => _overlay;
	public bool OverlayVisible { get; set; } = true;
	public (int Width, int Height) VideoSize => (_videoW, _videoH);
	public RectF PictureRect { get; private set; }

	public string Title
	{
		get => _title;
		set { ThrowIfBad(); _title = value ?? ""; Sdl.SetWindowTitle(_window, _title); }
	}

	public (int Width, int Height) WindowSize
	{
		get { ThrowIfBad(); Sdl.GetWindowSize(_window, out int w, out int h); return (w, h); }
	}

	public bool Fullscreen
	{
		get => _fullscreen;
		set
		{
			ThrowIfBad();
			// When the value is unchanged, no SDL call is made. _fullscreen changes only after SDL
			// succeeds, so a failure leaves the old state.
			if (value == _fullscreen) return;
			if (!Sdl.SetWindowFullscreen(_window, value))
				throw Sdl.Fail("Changing fullscreen mode failed");
			_fullscreen = value;
		}
	}

	public bool VSync
	{
		get => _vsync;
		set { ThrowIfBad(); _vsync = value; Sdl.SetRenderVSync(_renderer, value ? 1 : 0); }
	}

	/// <summary>
	/// There is no thread or disposal check here; the value only takes effect at the next Present
	/// or CurrentMargins.
	/// </summary>
	public double DisplayAspect { get => _aspect; set => _aspect = value; }

	public bool CursorVisible
	{
		get => _cursorVisible;
		set { ThrowIfBad(); _cursorVisible = value; if (value) Sdl.ShowCursor(); else Sdl.HideCursor(); }
	}

	public IOverlayCanvas Hud => _hud;
	public bool HudVisible { get; set; } = true;

	public IOverlayCanvas SetHudSize(int width, int height)
	{
		ThrowIfBad();
		_hud = new OverlayCanvas(width, height);
		// -1 marks nothing as uploaded, so the new canvas is uploaded on the next draw even if its
		// Version equals the old canvas's.
		_uploadedHudVersion = -1;
		return _hud;
	}

	/// <summary>
	/// The "presentation surface dimensions" for the
	/// diagnostics to distinguish from the window's client area —
	/// queried from SDL, not tracked, so it can never drift from what
	/// the renderer actually did.
	/// </summary>
	public (int Width, int Height) RenderSize
	{
		get
		{
			ThrowIfBad();
			Sdl.GetRenderOutputSize(_renderer, out int w, out int h);
			return (w, h);
		}
	}

	/// <summary>The display aspect the picture is fit to right now.</summary>
	private double CurrentAspect() => _aspect > 0 ? _aspect
		: _videoTex != 0 ? (double)_videoW / _videoH
		: (double)_overlay.Width / _overlay.Height;

	/// <summary>
	/// The "computed letterbox/pillarbox margins", reported
	/// from the same aspect the renderer fits the picture to.
	/// </summary>
	public Margins CurrentMargins
	{
		get
		{
			var (w, h) = RenderSize;
			return AspectMargins.Compute(CurrentAspect(), w, h);
		}
	}

	private unsafe void DrawHud(int outW, int outH)
	{
		if (!HudVisible || _hud == null) return;

		// A texture's size is fixed when it is created, so a resized canvas needs a new texture.
		if (_hudTex != 0 && (_hudTexW != _hud.Width || _hudTexH != _hud.Height))
		{
			Sdl.DestroyTexture(_hudTex);
			_hudTex = 0;
		}
		if (_hudTex == 0)
		{
			_hudTex = Sdl.CreateTexture(_renderer, Sdl.PIXELFORMAT_ABGR8888,
				Sdl.TEXTUREACCESS_STREAMING, _hud.Width, _hud.Height);
			if (_hudTex == 0) throw Sdl.Fail("Creating the HUD texture failed");
			Sdl.SetTextureBlendMode(_hudTex, Sdl.BLENDMODE_BLEND);
			Sdl.SetTextureScaleMode(_hudTex, Sdl.SCALEMODE_NEAREST);
			_hudTexW = _hud.Width; _hudTexH = _hud.Height;
			_uploadedHudVersion = -1;
		}
		if (_uploadedHudVersion != _hud.Version)
		{
			// The canvas rows are tightly packed RGBA32, so the pitch is the width times 4 bytes.
			fixed (byte* px = _hud.Data)
				if (!Sdl.UpdateTexture(_hudTex, 0, px, _hud.Width * 4))
					throw Sdl.Fail("Uploading the HUD failed");
			_uploadedHudVersion = _hud.Version;
		}

		// Whole-window placement, independent of the picture letterbox:
		// a guest frame change never moves or resizes it.
		var dst = new Sdl.FRect { X = 0, Y = 0, W = outW, H = outH };
		Sdl.RenderTexture(_renderer, _hudTex, 0, in dst);
	}

	public IOverlayCanvas Top => _top;
	public bool TopVisible { get; set; } = true;

	public IOverlayCanvas SetTopSize(int width, int height)
	{
		ThrowIfBad();
		_top = new OverlayCanvas(width, height);
		_uploadedTopVersion = -1;
		return _top;
	}

	/// <summary>
	/// The top layer: composited after the HUD, over the
	/// whole window, so a top-layer notification stays visible above
	/// everything else drawn.
	/// </summary>
	private unsafe void DrawTop(int outW, int outH)
	{
		if (!TopVisible || _top == null) return;

		if (_topTex != 0 && (_topTexW != _top.Width || _topTexH != _top.Height))
		{
			Sdl.DestroyTexture(_topTex);
			_topTex = 0;
		}
		if (_topTex == 0)
		{
			_topTex = Sdl.CreateTexture(_renderer, Sdl.PIXELFORMAT_ABGR8888,
				Sdl.TEXTUREACCESS_STREAMING, _top.Width, _top.Height);
			if (_topTex == 0) throw Sdl.Fail("Creating the top layer texture failed");
			Sdl.SetTextureBlendMode(_topTex, Sdl.BLENDMODE_BLEND);
			Sdl.SetTextureScaleMode(_topTex, Sdl.SCALEMODE_NEAREST);
			_topTexW = _top.Width; _topTexH = _top.Height;
			_uploadedTopVersion = -1;
		}
		if (_uploadedTopVersion != _top.Version)
		{
			fixed (byte* px = _top.Data)
				if (!Sdl.UpdateTexture(_topTex, 0, px, _top.Width * 4))
					throw Sdl.Fail("Uploading the top layer failed");
			_uploadedTopVersion = _top.Version;
		}

		var dst = new Sdl.FRect { X = 0, Y = 0, W = outW, H = outH };
		Sdl.RenderTexture(_renderer, _topTex, 0, in dst);
	}

	public IOverlayCanvas SetOverlaySize(int width, int height)
	{
		ThrowIfBad();
		_overlay = new OverlayCanvas(width, height);
		_uploadedOverlayVersion = -1;
		return _overlay;
	}

	public unsafe void SubmitI420(int width, int height,
		ReadOnlySpan<byte> yPlane, int yStride,
		ReadOnlySpan<byte> uPlane, int uStride,
		ReadOnlySpan<byte> vPlane, int vStride)
	{
		ThrowIfBad();
		if (width <= 0 || height <= 0)
			throw new ArgumentOutOfRangeException(nameof(width), "Frame size must be positive.");
		int cw = PixelMath.ChromaWidth(width), ch = PixelMath.ChromaHeight(height);
		// Strides are checked before lengths because the minimum length is derived from the
		// stride.
		if (yStride < width || uStride < cw || vStride < cw)
			throw new ArgumentException("A stride is smaller than the plane's row width.");
		if (yPlane.Length < PixelMath.MinPlaneLength(width, height, yStride))
			throw new ArgumentException("Y plane buffer is too small for the given size and stride.", nameof(yPlane));
		if (uPlane.Length < PixelMath.MinPlaneLength(cw, ch, uStride))
			throw new ArgumentException("U plane buffer is too small for the given size and stride.", nameof(uPlane));
		if (vPlane.Length < PixelMath.MinPlaneLength(cw, ch, vStride))
			throw new ArgumentException("V plane buffer is too small for the given size and stride.", nameof(vPlane));

		EnsureVideoTexture(width, height, VideoPixelFormat.I420);
		fixed (byte* y = &yPlane.GetPinnableReference())
		fixed (byte* u = &uPlane.GetPinnableReference())
		fixed (byte* v = &vPlane.GetPinnableReference())
			if (!Sdl.UpdateYUVTexture(_videoTex, 0, y, yStride, u, uStride, v, vStride))
				throw Sdl.Fail("Uploading the YUV frame failed");
	}

	public unsafe void SubmitPacked(int width, int height, VideoPixelFormat format,
		ReadOnlySpan<byte> pixels, int stride)
	{
		ThrowIfBad();
		if (format == VideoPixelFormat.I420)
			throw new ArgumentException("Use SubmitI420 for planar frames.", nameof(format));
		if (width <= 0 || height <= 0)
			throw new ArgumentOutOfRangeException(nameof(width), "Frame size must be positive.");
		// Packed formats are 4 bytes per pixel, so a row is width times 4 bytes.
		if (stride < width * 4)
			throw new ArgumentException("Stride is smaller than the row width.", nameof(stride));
		if (pixels.Length < PixelMath.MinPlaneLength(width * 4, height, stride))
			throw new ArgumentException("Pixel buffer is too small for the given size and stride.", nameof(pixels));

		EnsureVideoTexture(width, height, format);
		fixed (byte* p = &pixels.GetPinnableReference())
			if (!Sdl.UpdateTexture(_videoTex, 0, p, stride))
				throw Sdl.Fail("Uploading the frame failed");
	}

	private void EnsureVideoTexture(int w, int h, VideoPixelFormat format)
	{
		// The texture is reused only when size and format are both unchanged; a change in either
		// recreates it.
		if (_videoTex != 0 && _videoW == w && _videoH == h && _videoFormat == format)
			return;
		if (_videoTex != 0) { Sdl.DestroyTexture(_videoTex); _videoTex = 0; }
		uint sdlFormat = format switch
		{
			VideoPixelFormat.I420 => Sdl.PIXELFORMAT_IYUV,
			VideoPixelFormat.Bgra32 => Sdl.PIXELFORMAT_ARGB8888,
			VideoPixelFormat.Rgba32 => Sdl.PIXELFORMAT_ABGR8888,
			_ => throw new ArgumentOutOfRangeException(nameof(format)),
		};
		_videoTex = Sdl.CreateTexture(_renderer, sdlFormat, Sdl.TEXTUREACCESS_STREAMING, w, h);
		if (_videoTex == 0) throw Sdl.Fail($"Creating a {w}x{h} video texture failed");
		Sdl.SetTextureScaleMode(_videoTex, _linear ? Sdl.SCALEMODE_LINEAR : Sdl.SCALEMODE_NEAREST);
		// No blending, so the black clear never shows through the picture.
		Sdl.SetTextureBlendMode(_videoTex, Sdl.BLENDMODE_NONE);   // opaque frame
		_videoW = w; _videoH = h; _videoFormat = format;
	}

	public void Present()
	{
		ThrowIfBad();

		Sdl.SetRenderDrawColor(_renderer, 0, 0, 0, 255);
		Sdl.RenderClear(_renderer);

		Sdl.GetRenderOutputSize(_renderer, out int outW, out int outH);
		// This must match CurrentAspect so that the reported margins describe what is drawn. An
		// aspect of zero or less means automatic: for example, a 720x480 frame gives 1.5.
		double aspect = _aspect > 0 ? _aspect
			: _videoTex != 0 ? (double)_videoW / _videoH
			: (double)_overlay.Width / _overlay.Height;
		RectF pic = AspectFit.Compute(aspect, outW, outH);
		// Stored in output pixels for TryWindowToOverlay to map pointer positions back onto the
		// overlay.
		PictureRect = pic;
		var dst = new Sdl.FRect { X = pic.X, Y = pic.Y, W = pic.Width, H = pic.Height };

		// A zero-width fit skips the picture and the overlay, but the black clear, the HUD and the
		// top layer are still drawn and presented.
		if (pic.Width > 0)
		{
			if (_videoTex != 0)
				Sdl.RenderTexture(_renderer, _videoTex, 0, in dst);
			if (OverlayVisible)
			{
				UploadOverlayIfNeeded();
				// The overlay shares the picture's rectangle, so its canvas is stretched to the
				// picture and not to the window.
				Sdl.RenderTexture(_renderer, _overlayTex, 0, in dst);
			}
		}

		// The HUD is composited over the finished picture,
		// after the picture and the overlay.
		DrawHud(outW, outH);

		// Top layer: last of all, over the HUD.
		DrawTop(outW, outH);

		if (!Sdl.RenderPresent(_renderer))
			throw Sdl.Fail("Presenting the frame failed");

		// After the first frame is actually put on screen.
		if (!_presentedOnce)
		{
			// The flag is set before the callback runs, so a failing callback is never retried.
			// Only IOException is swallowed; any other exception leaves Present.
			_presentedOnce = true;
			try { PlatformSettings.FirstPicturePresented?.Invoke(); }
			catch (IOException) { }
		}
	}

	// ---------------------------------------------------------------
	// displays
	// ---------------------------------------------------------------

	/// <summary>
	/// Display bounds in SDL enumeration order, so the preference's
	/// index means one thing everywhere. A display whose bounds cannot
	/// be read is listed with empty bounds.
	/// </summary>
	private static unsafe List<DisplayBounds> EnumerateDisplays()
	{
		var list = new List<DisplayBounds>();
		uint* ids = Sdl.GetDisplays(out int count);
		if (ids == null) return list;
		try
		{
			for (int i = 0; i < count; i++)
			{
				// Unreadable displays keep a placeholder so that list indices stay aligned with
				// SDL's enumeration order.
				list.Add(Sdl.GetDisplayBounds(ids[i], out Sdl.Rect r)
					? new DisplayBounds(r.X, r.Y, r.W, r.H)
					: new DisplayBounds(0, 0, 0, 0));
			}
		}
		finally { Sdl.Free(ids); }
		return list;
	}

		private unsafe void UploadOverlayIfNeeded()
		{
			if (_overlayTex != 0 && (_overlayTexW != _overlay.Width || _overlayTexH != _overlay.Height))
			{
				Sdl.DestroyTexture(_overlayTex);
				_overlayTex = 0;
				_uploadedOverlayVersion = -1;
			}
			if (_overlayTex == 0)
			{
				_overlayTex = Sdl.CreateTexture(_renderer, Sdl.PIXELFORMAT_ABGR8888,
					Sdl.TEXTUREACCESS_STREAMING, _overlay.Width, _overlay.Height);
				if (_overlayTex == 0) throw Sdl.Fail("Creating the overlay texture failed");
				Sdl.SetTextureBlendMode(_overlayTex, Sdl.BLENDMODE_BLEND);
				Sdl.SetTextureScaleMode(_overlayTex, _linear ? Sdl.SCALEMODE_LINEAR : Sdl.SCALEMODE_NEAREST);
				_overlayTexW = _overlay.Width; _overlayTexH = _overlay.Height;
				_uploadedOverlayVersion = -1;
			}
			if (_uploadedOverlayVersion == _overlay.Version) return;

			fixed (byte* p = _overlay.Data)
				if (!Sdl.UpdateTexture(_overlayTex, 0, p, _overlay.Width * 4))
					throw Sdl.Fail("Uploading the overlay failed");
			_uploadedOverlayVersion = _overlay.Version;
		}

		public bool TryWindowToOverlay(float windowX, float windowY, out float overlayX, out float overlayY)
		{
			overlayX = overlayY = 0;
			// After disposal this returns false instead of throwing, and unlike the other members
			// it skips the thread check.
			if (_disposed) return false;
			Sdl.GetWindowSize(_window, out int ww, out int wh);
			Sdl.GetRenderOutputSize(_renderer, out int rw, out int rh);
			if (ww <= 0 || wh <= 0) return false;
			// Window points → output pixels → back through the presented
			// rect (which was recorded in output pixels).
			float outX = windowX * rw / ww, outY = windowY * rh / wh;
			return AspectFit.TryMapToCanvas(PictureRect, outX, outY,
				_overlay.Width, _overlay.Height, out overlayX, out overlayY);
		}

		public unsafe bool TryPollEvent(out PlatformEvent evt)
		{
			ThrowIfBad();
			// SDL3's SDL_Event union is 128 bytes, so this one stack buffer can hold any event
			// PollEvent writes.
			byte* buf = stackalloc byte[Sdl.EventSize];
			// Events that Translate does not recognise are dropped and polling continues. A single
			// call can drain several events, but it returns at the first translated one and leaves
			// the rest queued.
			while (Sdl.PollEvent(buf))
			{
				if (Translate(buf, out evt))
				{
					// The input state is updated from every event handed out, so the caller never
					// has to feed it.
					Input.Apply(in evt);
					return true;
				}
			}
			evt = default;
			return false;
		}

		private unsafe bool Translate(byte* e, out PlatformEvent r)
		{
			r = default;
			// The event type is the first 32-bit field and the timestamp the 64-bit field at +8,
			// in nanoseconds. Every case below reads from these fixed offsets, so they must match
			// the SDL3 event layout that is loaded.
			uint type = *(uint*)e;
			r.TimestampNs = (ulong)(*(long*)(e + 8));
			switch (type)
			{
				case Sdl.EVENT_QUIT:
				case Sdl.EVENT_WINDOW_CLOSE_REQUESTED:
					r.Kind = PlatformEventKind.CloseRequested;
					return true;
				case Sdl.EVENT_WINDOW_RESIZED:
					r.Kind = PlatformEventKind.Resized;
					// The window event's data1 and data2 at +20 and +24 carry the new size,
					// reported here in X and Y.
					r.X = *(int*)(e + 20); r.Y = *(int*)(e + 24);
					return true;
				case Sdl.EVENT_WINDOW_EXPOSED:
					r.Kind = PlatformEventKind.Exposed; return true;
				case Sdl.EVENT_WINDOW_FOCUS_GAINED:
					r.Kind = PlatformEventKind.FocusGained; return true;
				case Sdl.EVENT_WINDOW_FOCUS_LOST:
					r.Kind = PlatformEventKind.FocusLost; return true;
				case Sdl.EVENT_KEY_DOWN:
				case Sdl.EVENT_KEY_UP:
				{
					// Sdl.Event layout: KeyboardEvent.scancode at +24
					// (int), the keyboard key (SDL_Keycode) at +28,
					// modifiers at +32, repeat at +37.
					r.Kind = type == Sdl.EVENT_KEY_DOWN
						? PlatformEventKind.KeyDown : PlatformEventKind.KeyUp;
					r.Scancode = *(int*)(e + 24);
					uint key = *(uint*)(e + 28);
					r.Repeat = e[37] != 0;
					// Layout-aware label: what the key means in the
					// current keyboard layout, falling back to the
					// scancode's own name; the scancode remains the
					// stable identity.
					string label = Sdl.GetKeyName(key);
					r.KeyName = label.Length > 0 ? label
						: Sdl.GetScancodeName(r.Scancode);
					return true;
				}
				case Sdl.EVENT_MOUSE_MOTION:
					r.Kind = PlatformEventKind.MouseMove;
					// Position and relative motion are floats, in window coordinates rather than
					// output pixels.
					r.X = *(float*)(e + 28); r.Y = *(float*)(e + 32);
					r.DeltaX = *(float*)(e + 36); r.DeltaY = *(float*)(e + 40);
					return true;
				case Sdl.EVENT_MOUSE_BUTTON_DOWN:
				case Sdl.EVENT_MOUSE_BUTTON_UP:
					r.Kind = type == Sdl.EVENT_MOUSE_BUTTON_DOWN
						? PlatformEventKind.MouseButtonDown : PlatformEventKind.MouseButtonUp;
					r.Button = e[24];
					r.Clicks = e[26];
					r.X = *(float*)(e + 28); r.Y = *(float*)(e + 32);
					return true;

				// ---- controllers ----
				case Sdl.EVENT_GAMEPAD_ADDED:
				{
					// The gamepad instance id at +16 is the key used in _gamepads and reported as
					// GamepadId.
					uint id = *(uint*)(e + 16);
					r.Kind = PlatformEventKind.GamepadAdded;
					r.GamepadId = id;
					// The added event is reported even when opening fails; the name is then empty.
					r.DeviceName = OpenGamepad(id) ?? "";
					return true;
				}
				case Sdl.EVENT_GAMEPAD_REMOVED:
				{
					uint id = *(uint*)(e + 16);
					r.Kind = PlatformEventKind.GamepadRemoved;
					r.GamepadId = id;
					// The handle is closed only if this class opened it. An unknown id still
					// yields a removed event.
					if (_gamepads.Remove(id, out nint h)) Sdl.CloseGamepad(h);
					return true;
				}
				case Sdl.EVENT_GAMEPAD_BUTTON_DOWN:
				case Sdl.EVENT_GAMEPAD_BUTTON_UP:
					r.Kind = type == Sdl.EVENT_GAMEPAD_BUTTON_DOWN
						? PlatformEventKind.GamepadButtonDown
						: PlatformEventKind.GamepadButtonUp;
					r.GamepadId = *(uint*)(e + 16);
					r.Button = e[20];
					return true;
				case Sdl.EVENT_GAMEPAD_AXIS_MOTION:
					r.Kind = PlatformEventKind.GamepadAxis;
					r.GamepadId = *(uint*)(e + 16);
					r.Axis = e[20];
					// The axis value is a signed 16-bit reading, -32768 to 32767.
					r.AxisValue = *(short*)(e + 24);
					return true;
				default:
					return false;
			}
		}

	// ---------------------------------------------------------------
	// controllers
	// ---------------------------------------------------------------

	/// <summary>
	/// Opens every controller already connected at start-up and feeds
	/// each one into the input state as an added device. A controller
	/// that is already open is not opened a second time.
	/// </summary>
	private unsafe void OpenExistingGamepads()
	{
		uint* ids = Sdl.GetGamepads(out int count);
		if (ids == null) return;
		try
		{
			for (int i = 0; i < count; i++)
			{
				string name = OpenGamepad(ids[i]);
				if (name != null)
					Input.Apply(new PlatformEvent
					{
						Kind = PlatformEventKind.GamepadAdded,
						GamepadId = ids[i],
						DeviceName = name,
					});
			}
		}
		finally
		{
			Sdl.Free(ids);
		}
	}

	private string OpenGamepad(uint id)
	{
		// An id that is already open returns its name without being reopened, so a second added
		// notice for the same controller reuses the handle.
		if (_gamepads.ContainsKey(id)) return Sdl.GetGamepadName(_gamepads[id]);
		nint h = Sdl.OpenGamepad(id);
		if (h == 0) return null;   // hot-plugged device couldn't open — non-fatal
		_gamepads[id] = h;
		return Sdl.GetGamepadName(h);
	}

	private void ThrowIfBad()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (Environment.CurrentManagedThreadId != _ownerThread)
			throw new InvalidOperationException(
				"The display must be used on the thread that created it (SDL video rule).");
	}

	private void Cleanup()
	{
		// Closed before the subsystems are shut down — a controller
		// handle leaking past quit is a classic test-hang source.
		foreach (nint h in _gamepads.Values) Sdl.CloseGamepad(h);
		_gamepads.Clear();

		if (_overlayTex != 0) Sdl.DestroyTexture(_overlayTex);
		_overlayTex = 0;
		if (_hudTex != 0) Sdl.DestroyTexture(_hudTex);
		_hudTex = 0;
		if (_topTex != 0) Sdl.DestroyTexture(_topTex);
		_topTex = 0;
		if (_videoTex != 0) Sdl.DestroyTexture(_videoTex);
		_videoTex = 0;
		if (_renderer != 0) Sdl.DestroyRenderer(_renderer);
		_renderer = 0;
		if (_window != 0) Sdl.DestroyWindow(_window);
		_window = 0;
		// Subsystems are shut down in reverse order of start-up, after every window, renderer and
		// texture handle has been released.
		if (_gamepadInit) { Sdl.QuitSubSystem(Sdl.INIT_GAMEPAD); _gamepadInit = false; }
		if (_videoInit) { Sdl.QuitSubSystem(Sdl.INIT_VIDEO | Sdl.INIT_EVENTS); _videoInit = false; }
	}

	public void Dispose()
	{
		// Repeat calls return before the thread check, so a second Dispose from any thread does
		// nothing.
		if (_disposed) return;
		if (Environment.CurrentManagedThreadId != _ownerThread)
			throw new InvalidOperationException(
				"The display must be disposed on the thread that created it.");
		// Marked disposed before cleanup, so if Cleanup throws, later calls still fail fast
		// instead of reusing half-released handles.
		_disposed = true;
		Cleanup();
		GC.SuppressFinalize(this);
	}
}
