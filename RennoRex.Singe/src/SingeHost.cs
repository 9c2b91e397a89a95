/*
 * Hosts one Lua script, registers host functions that forward script calls to the disc, overlay
 * and sound services, and delivers input, mouse, sound-completion and per-frame callbacks to named
 * script globals. Service input events either run at once under _gate or wait in _pending,
 * depending on DeliverInputImmediately. Sound completions always wait in _pending. DrainPending
 * runs queued actions under _gate, so script code never runs on two threads at once. Asset handles
 * given to the script are tracked per kind, with placeholder ids recorded for failed loads so
 * later draw and play calls skip them. Callbacks do nothing until a script has loaded. Shutdown
 * runs the script's shutdown callback once, and Dispose closes the Lua state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.IO;

namespace RennoRex.Singe;

/// <summary>
/// Declared order fixes the underlying values: Stopped is 0 through Paused 4.
/// </summary>
public enum DiscState { Stopped, Playing, Seeking, Stepping, Paused }

/// <summary>
/// Loads a Singe Lua script and drives it. All script calls and
/// input/audio completions are serialized on one host gate.
/// </summary>
public sealed class SingeHost : IDisposable
{
	private readonly LuaState _lua;
	private readonly SingeServices _svc;
	private readonly SingeHostOptions _opt;
	/// <summary>
	/// Monitor lock taken around every entry into Lua; it is reentrant, so Shutdown can call
	/// InputReleased while already holding it.
	/// </summary>
	private readonly object _gate = new();
	/// <summary>
	/// Filled from service event handlers on any thread and emptied only by DrainPending.
	/// </summary>
	private readonly ConcurrentQueue<Action> _pending = new();

	private readonly HashSet<int> _sprites = new();
	private readonly HashSet<int> _fonts = new();
	private readonly HashSet<int> _sounds = new();
	/// <summary>
	/// Ids made by NewPlaceholder; each one is also in its kind's set so CheckHandle accepts it,
	/// but draw, size and play calls skip it.
	/// </summary>
	private readonly HashSet<int> _placeholders = new();
	/// <summary>
	/// Codes pressed and not yet released; read only by Shutdown.
	/// </summary>
	private readonly HashSet<int> _heldKeys = new();
	/// <summary>
	/// Filled by the prelude's __index hook, and only when ReportUndefinedGlobalReads is set.
	/// </summary>
	private readonly Dictionary<string, int> _undefined = new();
	private readonly Dictionary<string, int> _callCounts = new();
	/// <summary>
	/// Placeholder ids count up from here, one per failed asset load or failed text render.
	/// </summary>
	private int _nextPlaceholder = 1000000;
	/// <summary>
	/// Keys have the form "fn#i:type", so each distinct coercion shape is logged only once.
	/// </summary>
	private readonly HashSet<string> _coerceWarned = new();

	// --- Callback accounting ---
	private int _consecutiveUpdateErrors;
	private bool _shutdownDone;
	private bool _disposed;

	public bool QuitRequested { get; private set; }
	public event Action? QuitRequestedEvent;
	public bool IsHostPaused { get; private set; }
	public bool ScriptLoaded { get; private set; }
	public string? LastError { get; private set; }
	public int ErrorCount { get; private set; }
	public event Action<string, string>? ScriptError;
	public IReadOnlyDictionary<string, int> UndefinedGlobalReads => _undefined;
	public IReadOnlyDictionary<string, int> HostCallCounts => _callCounts;
	public LuaState Lua => _lua;
	public SingeHostOptions Options => _opt;
	// appendix externals (services-layer controls, for tests/player)
	public string? GameName { get; private set; }
	public bool KeyboardCatchQuit { get; private set; }
	/// <summary>
	/// Once set by UpdateOverlay it is never cleared, so onOverlayUpdate stops being called for the
	/// life of the host.
	/// </summary>
	public bool UpdatesDisabled { get; private set; }

	/// <summary>
	/// RegisterAll runs the prelude and defines every host global before any script loads. Input is
	/// optional, but Sound is dereferenced unconditionally.
	/// </summary>
	public SingeHost(SingeServices services, SingeHostOptions? options = null)
	{
		_svc = services;
		_opt = options ?? new SingeHostOptions();
		_lua = new LuaState(openLibs: true);
		RegisterAll();

		var input = _svc.Input;
		if (input is not null)
		{
			input.Pressed += c => Route(() => InputPressed(c));
			input.Released += c => Route(() => InputReleased(c));
			input.MouseMoved += (x, y, dx, dy) => Route(() => MouseMoved(x, y, dx, dy));
		}
		// Sound completions bypass Route, so they wait for DrainPending even when
		// DeliverInputImmediately is set.
		_svc.Sound.Completed += h => _pending.Enqueue(() => SoundCompleted(h));
	}

	// -----------------------------------------------------------------
	// Script loading. The Lua contract is untouched.
	// -----------------------------------------------------------------
	/// <summary>Load a .singe.lua file from disk (path should be readable to the host).</summary>
	public LuaResult LoadScriptFile(string path)
	{
		byte[] buf;
		try
		{
			buf = File.ReadAllBytes(path);
		}
		catch (Exception ex)
		{
			// A read failure is reported through Fail like a Lua error, so ErrorCount and
			// ScriptError cover it too.
			return Fail("load", $"cannot read script '{path}': {ex.Message}");
		}
		// The '@' prefix makes Lua show the bare file name in error messages and tracebacks.
		return LoadScript(buf, "@" + Path.GetFileName(path));
	}

	/// <summary>Load Lua source text (no file needed).</summary>
	public LuaResult LoadScriptText(string code, string chunkName = "=script")
	{
		return LoadScript(Encoding.UTF8.GetBytes(code), chunkName);
	}

	/// <summary>Load compiled bytecode or Lua source.</summary>
	public LuaResult LoadScript(byte[] chunk, string chunkName)
	{
		// Compiles the chunk, then runs its top level with no arguments. Running the top level
		// defines the callback globals, so ScriptLoaded is set only after both steps succeed.
		lock (_gate)
		{
			var lr = _lua.LoadBuffer(chunk, chunkName);
			if (!lr.Ok) return Fail("load", lr.Error!);
			lr = _lua.PCall(0, 0, traceback: true);
			if (!lr.Ok) return Fail("load", lr.Error!);
			ScriptLoaded = true;
			return LuaResult.Success;
		}
	}

	/// <summary>
	/// Shared by loading and by callbacks. Where is "load" or the callback name.
	/// </summary>
	private LuaResult Fail(string where, string message)
	{
		ErrorCount++;
		LastError = message;
		Log("[script error in " + where + "] " + message);
		ScriptError?.Invoke(where, message);
		return new LuaResult(false, message);
	}

	private void Log(string s)
	{
		_opt.Log?.Invoke(s);
	}

	/// <summary>
	/// Queue an input action for delivery on the next DrainPending.
	/// Queued-style delivery is the default: it keeps every Lua callback on
	/// the thread that drains the queue. DeliverInputImmediately switches to
	/// synchronous delivery under the host gate.
	/// </summary>
	private void Route(Action a)
	{
		// Immediate delivery runs the script on the event's own thread, still serialized by _gate.
		if (_opt.DeliverInputImmediately)
		{
			lock (_gate) a();
		}
		else
		{
			_pending.Enqueue(a);
		}
	}

	/// <summary>
	/// One call per app render frame: drains queued callbacks and runs
	/// the overlay update.
	/// </summary>
	public CallbackResult Tick()
	{
		// Queued input drains before the update, so the frame's overlay update sees that frame's
		// input.
		DrainPending();
		return UpdateOverlay();
	}

	// -----------------------------------------------------------------
	// Driving
	// -----------------------------------------------------------------
	public void DrainPending()
	{
		while (_pending.TryDequeue(out var a)) lock (_gate) a();
	}

	/// <summary>
	/// Example with ContinueAfterScriptError true and MaxConsecutiveUpdateErrors 3: errors on two
	/// frames raise the count to 2, and a good frame resets it to 0. Three errors in a row disable
	/// updates. With ContinueAfterScriptError false, the first error disables updates. With the
	/// limit 0 and continuing on, updates are never disabled.
	/// </summary>
	public CallbackResult UpdateOverlay()
	{
		lock (_gate)
		{
			if (UpdatesDisabled) return CallbackResult.NotPresent;
			var r = Invoke("onOverlayUpdate", 0, null, wantResult: true);
			if (r.Called && !r.Ok)
			{
				_consecutiveUpdateErrors++;
				if (!_opt.ContinueAfterScriptError
					|| (_opt.MaxConsecutiveUpdateErrors > 0 && _consecutiveUpdateErrors >= _opt.MaxConsecutiveUpdateErrors))
					UpdatesDisabled = true;
			}
			else if (r.Called)
			{
				_consecutiveUpdateErrors = 0;
			}
			return r;
		}
	}

	/// <summary>
	/// Filtering happens before the key is recorded, so filtered codes never enter _heldKeys.
	/// </summary>
	public CallbackResult InputPressed(int code)
	{
		lock (_gate)
		{
			if (!_opt.DeliverUnusedInputCodes && !IsUsedCode(code))
				return CallbackResult.NotPresent;
			_heldKeys.Add(code);
			return Invoke("onInputPressed", 1, l => l.PushNumber(code));
		}
	}

	public CallbackResult InputReleased(int code)
	{
		lock (_gate)
		{
			// The key is forgotten and the pause toggles before filtering, so the pause key still
			// toggles host pause when it would not reach the script.
			_heldKeys.Remove(code);
			if (_opt.HostHandlesPauseKey && code == _opt.PauseKeyCode)
			{
				IsHostPaused = !IsHostPaused;
				_svc.Disc.SetHostPaused(IsHostPaused);
			}
			if (!_opt.DeliverUnusedInputCodes && !IsUsedCode(code))
				return CallbackResult.NotPresent;
			return Invoke("onInputReleased", 1, l => l.PushNumber(code));
		}
	}

	/// <summary>
	/// Consulted only when DeliverUnusedInputCodes is false.
	/// </summary>
	private static bool IsUsedCode(int c) =>
		c is 0 or 1 or 2 or 3 or 4 or 6 or 9 or 10 or 14 || c == 19;

	public CallbackResult MouseMoved(int x, int y, int xrel, int yrel)
	{
		lock (_gate)
		{
			if (!_opt.DeliverMouseEvents)
				return CallbackResult.NotPresent;
			return Invoke("onMouseMoved", 4, l => { l.PushNumber(x); l.PushNumber(y); l.PushNumber(xrel); l.PushNumber(yrel); });
		}
	}

	public CallbackResult SoundCompleted(int which)
	{
		lock (_gate)
		{
			return Invoke("onSoundCompleted", 1, l => l.PushNumber(which));
		}
	}

	public CallbackResult Shutdown()
	{
		lock (_gate)
		{
			// A second call returns NotPresent without reaching the script.
			if (_shutdownDone) return CallbackResult.NotPresent;
			_shutdownDone = true;
			// The held keys are copied first because InputReleased removes entries from _heldKeys
			// while the loop runs.
			if (_opt.ReleaseHeldKeysOnShutdown)
				foreach (var h in System.Linq.Enumerable.ToArray(_heldKeys))
					InputReleased(h);
			return Invoke("onShutdown", 0, null);
		}
	}

	/// <summary>
	/// Raw lookup skips the _G __index hook, so an absent callback is not counted as an undefined
	/// global read. The stack is put back to restoreTop on every path. If the callback returns 2.5,
	/// Value is 2.5; if it returns a string or nothing, Value is null.
	/// </summary>
	private CallbackResult Invoke(string name, int nargs, Action<LuaState>? pushArgs, bool wantResult = false)
	{
		if (!ScriptLoaded) return CallbackResult.NotPresent;
		int restoreTop = _lua.Top;
		_lua.RawGetGlobal(name);
		if (!_lua.IsFunction(-1))
		{
			_lua.SetTop(restoreTop);
			return CallbackResult.NotPresent;
		}
		pushArgs?.Invoke(_lua);
		// When no result is wanted, PCall keeps none, so the stack is already back at restoreTop.
		var r = _lua.PCall(nargs, wantResult ? 1 : 0, traceback: true);
		if (!r.Ok)
		{
			_lua.SetTop(restoreTop);
			Fail(name, r.Error!);
			return new CallbackResult(Called: true, Ok: false, null, r.Error);
		}
		double? value = null;
		if (wantResult)
		{
			if (_lua.TypeOf(-1) == LuaType.Number) value = _lua.ToNumber(-1);
			_lua.SetTop(restoreTop);
		}
		return new CallbackResult(Called: true, Ok: true, value, null);
	}

	// -----------------------------------------------------------------
	// Host registration
	// -----------------------------------------------------------------
	private static readonly HashSet<string> VoidFunctions = new()
	{
		"discSkipToFrame", "discPause", "discPlay", "discChangeSpeed", "discStop",
		"discSetFPS", "discAudio", "overlayClear", "spriteDraw", "fontSelect",
		"fontQuality", "colorForeground", "fontPrint", "soundPlay", "debugPrint",
		"singeQuit",
		"overlaySetResolution", "spriteUnload", "singeSetGameName", "keyboardCatchQuit",
	};

	/// <summary>
	/// Names in VoidFunctions are registered with a result count of 0, and all other names with 1.
	/// </summary>
	private void Reg(string name, Func<LuaState, int> fn)
	{
		// Every host function gets the trace wrapper.
		_lua.Register(name, WrapCall(name, fn), VoidFunctions.Contains(name) ? 0 : 1);
	}

	// Full-name registration for "ns.fn" table functions (os.clock,
	// random:value), so field-registered entries trace like global ones.
	private void RegField(int tableIdx, string key, string fullName, Func<LuaState, int> fn)
	{
		_lua.RegisterField(tableIdx, key, WrapCall(fullName, fn), results: 1);
	}

	/// <summary>
	/// The count and trace happen before fn runs, so a call that throws is still counted and
	/// traced. FormatArgs is evaluated only when Trace is non-null.
	/// </summary>
	private Func<LuaState, int> WrapCall(string name, Func<LuaState, int> fn)
	{
		return l =>
		{
			_callCounts[name] = _callCounts.GetValueOrDefault(name) + 1;
			_opt.Trace?.Invoke(name, FormatArgs(l));
			return fn(l);
		};
	}

	/// <summary>
	/// Examples: 3.0 gives "3", -2.0 gives "-2", and 0.1234567 gives "0.123457". Whole values of
	/// 1e15 or more take the format path.
	/// </summary>
	private static string FormatNumber(double d)
	{
		if (d == Math.Floor(d) && Math.Abs(d) < 1e15)
			return ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture);
		return d.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Inside a host function the stack holds just the call's arguments, so indexes 1 to Top are
	/// the arguments. Strings longer than 48 characters are cut and given "...", and newlines are
	/// escaped. Tables and functions show as their type name, so (10, "hi", nil) becomes: 10, "hi",
	/// nil.
	/// </summary>
	private string FormatArgs(LuaState l)
	{
		int n = l.Top;
		if (n == 0) return "";
		var sb = new System.Text.StringBuilder();
		for (int i = 1; i <= n; i++)
		{
			if (i > 1) sb.Append(", ");
			switch (l.TypeOf(i))
			{
				case LuaType.Number:
					sb.Append(FormatNumber(l.ToNumber(i))); break;
				case LuaType.String:
					string sv = l.ToStringValue(i) ?? "";
					if (sv.Length > 48) sv = sv.Substring(0, 48) + "...";
					sb.Append('"').Append(sv.Replace("\n", "\\n")).Append('"'); break;
				case LuaType.Boolean:
					sb.Append(l.ToBoolean(i) ? "true" : "false"); break;
				case LuaType.Nil:
					sb.Append("nil"); break;
				default:
					sb.Append(l.TypeName(i)); break;
			}
		}
		return sb.ToString();
	}

	// Argument helpers. Default (lenient) mode: numbers coerced to 0, other
	// values rendered through their display form, each distinct shape warned
	// once. strictArguments throws LuaHostError("bad argument #n to 'fn'").
	private double Num(LuaState l, int i, string fn)
	{
		// In lenient mode a nil at argument 2 of spriteDraw logs one warning and yields 0.
		if (_opt.StrictArguments) return l.CheckNumber(i, fn);
		if (l.IsNumber(i)) return l.ToNumber(i);
		WarnCoerced(fn, i, l.TypeName(i), "0");
		return 0;
	}

	// C(double) semantics: NaN → 0, overflow saturates.
	private int Int(LuaState l, int i, string fn)
	{
		// Examples: 3.9 gives 3, -3.9 gives -3, 1e10 gives int.MaxValue, and NaN gives 0.
		double d = Num(l, i, fn);
		if (double.IsNaN(d)) return 0;
		if (d >= int.MaxValue) return int.MaxValue;
		if (d <= int.MinValue) return int.MinValue;
		return (int)Math.Truncate(d);
	}

	private void WarnCoerced(string fn, int i, string type, string to)
	{
		if (_coerceWarned.Add($"{fn}#{i}:{type}"))
			Log($"[warning] {fn}: argument #{i} is {type}; using {to} (lenient argument handling)");
	}

	/// <summary>
	/// In lenient mode nil gives "", true gives "true", and a table gives "table". Strict mode
	/// throws for anything that is not a string.
	/// </summary>
	private string Text(LuaState l, int i, string fn)
	{
		if (l.IsString(i))
		{
			// Copy-based read: the borrowed buffer from ToStringValue does not
			// pin the underlying Lua string across later stack operations.
			l.PushValue(i);
			string r = l.ToStringValue(-1) ?? "";
			l.Pop(1);
			return r;
		}
		if (_opt.StrictArguments)
			throw new LuaHostError($"bad argument #{i} to '{fn}' (string expected, got {l.TypeName(i)})");
		WarnCoerced(fn, i, l.TypeName(i), "text");
		if (l.IsNil(i)) return "";
		if (l.TypeOf(i) == LuaType.Boolean) return l.ToBoolean(i) ? "true" : "false";
		return l.TypeName(i);
	}

	/// <summary>
	/// Rooted paths, and any path when the root is null or empty, pass through unchanged.
	/// </summary>
	private string ResolvePath(string path)
	{
		var root = _opt.ResourceRoot;
		return (root is not null && root.Length > 0 && !Path.IsPathRooted(path))
			? Path.Combine(root, path)
			: path;
	}

	/// <summary>
	/// Returns 0 under the warning policy, and every caller treats 0 as "skip the service call".
	/// The warning is logged on each such call, not once.
	/// </summary>
	private int CheckHandle(HashSet<int> set, int h, string fn, string kind)
	{
		if (set.Contains(h)) return h;
		string msg = $"bad argument to '{fn}': invalid {kind} handle {h}";
		if (_opt.InvalidHandle == InvalidHandlePolicy.ScriptError)
			throw new LuaHostError(msg);
		Log("[warning] " + msg);
		return 0; // falsy: draw calls become no-ops
	}

	private int NewPlaceholder(HashSet<int> set)
	{
		int id = _nextPlaceholder++;
		_placeholders.Add(id);
		set.Add(id);
		return id;
	}

	/// <summary>
	/// A loader exception counts as a result of 0, and any result of 0 or less is a failure. Under
	/// the ScriptError policy the script gets a Lua error; otherwise it gets a fresh nonzero
	/// placeholder handle.
	/// </summary>
	private int LoadAsset(HashSet<int> set, string fn, string path, Func<string, int> loader)
	{
		string full = ResolvePath(path);
		int h;
		try
		{
			h = loader(full);
		}
		catch (Exception ex)
		{
			h = 0;
			Log($"[warning] {fn}('{path}') failed: {ex.Message}");
		}
		if (h > 0)
		{
			set.Add(h);
			return h;
		}
		string msg = $"{fn}: cannot load '{path}'";
		if (_opt.MissingAsset == MissingAssetPolicy.ScriptError)
			throw new LuaHostError(msg);
		Log("[warning] " + msg);
		return NewPlaceholder(set);
	}

	// -----------------------------------------------------------------
	// Registration
	// -----------------------------------------------------------------
	private void RegisterAll()
	{
		var disc = _svc.Disc;
		var ov = _svc.Overlay;
		var snd = _svc.Sound;

		// Sandbox, redirects, and the undefined-read hook run in Lua itself so
		// they match the runtime's hookless contract handling exactly: the
		// game’s boolean write to undeclared globals must not trip the read
		// observer, while real misspellings still surface.
		PrepareEnvironment();

		// Whether a seek also starts playback comes from SeekStartsPlayback.
		Reg("discSkipToFrame", l => { disc.SkipToFrame(Int(l, 1, "discSkipToFrame"), play: _opt.SeekStartsPlayback); return 0; });
		Reg("discPause", l => { disc.Pause(); return 0; });
		Reg("discPlay", l => { disc.Play(); return 0; });
		Reg("discGetFrame", l => { l.PushNumber(disc.CurrentFrame); return 1; });
		Reg("discGetState", l => { l.PushNumber((double)disc.State); return 1; });
		Reg("discChangeSpeed", l => { disc.SetSpeed(Num(l, 1, "discChangeSpeed"), Num(l, 2, "discChangeSpeed")); return 0; });
		Reg("discStop", l => { disc.Stop(); return 0; });
		Reg("discSetFPS", l => { disc.SetFrameRate(Num(l, 1, "discSetFPS")); return 0; });
		Reg("discAudio", l => { disc.SetAudioChannel(Int(l, 1, "discAudio"), l.ToBoolean(2)); return 0; });

		Reg("overlayClear", l => { ov.Clear(); return 0; });
		Reg("overlayGetWidth", l => { l.PushNumber(ov.Width); return 1; });

		Reg("spriteLoad", l =>
		{
			string path = Text(l, 1, "spriteLoad");
			l.PushNumber(LoadAsset(_sprites, "spriteLoad", path, ov.LoadSprite));
			return 1;
		});
		Reg("spriteDraw", l =>
		{
			double x = Num(l, 1, "spriteDraw");
			double y = Num(l, 2, "spriteDraw");
			int s = Int(l, 3, "spriteDraw");
			// Placeholders pass CheckHandle but are skipped here without a warning.
			if (CheckHandle(_sprites, s, "spriteDraw", "sprite") != 0 && !_placeholders.Contains(s))
				ov.DrawSprite(s, x, y);
			return 0;
		});
		Reg("spriteGetWidth", l =>
		{
			int s = Int(l, 1, "spriteGetWidth");
			int w = (CheckHandle(_sprites, s, "spriteGetWidth", "sprite") != 0 && !_placeholders.Contains(s))
				? ov.GetSpriteWidth(s) : 0;
			l.PushNumber(w);
			return 1;
		});

		Reg("fontLoad", l =>
		{
			string path = Text(l, 1, "fontLoad");
			double size = Num(l, 2, "fontLoad");
			// The size is read before loading and captured by the loader closure.
			int h = LoadAsset(_fonts, "fontLoad", path, full => ov.LoadFont(full, size));
			l.PushNumber(h);
			return 1;
		});
		Reg("fontSelect", l =>
		{
			int f = Int(l, 1, "fontSelect");
			if (CheckHandle(_fonts, f, "fontSelect", "font") != 0 && !_placeholders.Contains(f))
				ov.SelectFont(f);
			return 0;
		});
		Reg("fontQuality", l => { ov.SetFontQuality(Int(l, 1, "fontQuality")); return 0; });
		// Each channel is truncated and clamped, so 300 gives 255, -5 gives 0 and 12.7 gives 12.
		Reg("colorForeground", l => { ov.SetForeground(Clamp255(Num(l, 1, "colorForeground")), Clamp255(Num(l, 2, "colorForeground")), Clamp255(Num(l, 3, "colorForeground"))); return 0; });
		Reg("fontPrint", l =>
		{
			double x = Num(l, 1, "fontPrint");
			double y = Num(l, 2, "fontPrint");
			string s = Text(l, 3, "fontPrint");
			ov.PrintText(x, y, s);
			return 0;
		});
		Reg("fontToSprite", l =>
		{
			string s = Text(l, 1, "fontToSprite");
			int h = ov.TextToSprite(s);
			// This path applies no MissingAsset policy and logs no warning: a failed render always
			// yields a placeholder.
			if (h > 0)
			{
				_sprites.Add(h);
			}
			else
			{
				h = NewPlaceholder(_sprites);
			}
			l.PushNumber(h);
			return 1;
		});

		Reg("soundLoad", l =>
		{
			string path = Text(l, 1, "soundLoad");
			l.PushNumber(LoadAsset(_sounds, "soundLoad", path, snd.Load));
			return 1;
		});
		Reg("soundPlay", l =>
		{
			int s = Int(l, 1, "soundPlay");
			if (CheckHandle(_sounds, s, "soundPlay", "sound") != 0 && !_placeholders.Contains(s))
				snd.Play(s);
			return 0;
		});

		// Text runs only when DebugPrint is set, so no coercion warning is logged otherwise.
		Reg("debugPrint", l => { _opt.DebugPrint?.Invoke(Text(l, 1, "debugPrint")); return 0; });
		Reg("singeVersion", l => { l.PushNumber(_opt.SingeVersion); return 1; });
		// The event fires synchronously on the thread running the script, while _gate is held.
		Reg("singeQuit", l => { QuitRequested = true; QuitRequestedEvent?.Invoke(); return 0; });

		// os.clock equivalent (frame-rate measurement): reads the service clock.
		if (_opt.OsClockUsesServiceClock)
		{
			// os.clock is replaced only when os is a table. The Pop removes the os value either
			// way.
			_lua.GetGlobal("os");
			if (_lua.IsTable(-1))
				RegField(-1, "clock", "os.clock", l => { l.PushNumber(_svc.Clock.Seconds); return 1; });
			_lua.Pop(1);
		}

		RegisterRandom();

		if (_opt.EnableAppendixExtensions)
			RegisterExtensions();
	}

	/// <summary>
	/// NaN gives 0. Other values are truncated toward zero and then clamped to 0 to 255.
	/// </summary>
	private static int Clamp255(double v) => double.IsNaN(v) ? 0 : (int)Math.Clamp(Math.Truncate(v), 0, 255);

	/// <summary>
	/// The prelude receives three arguments: the redirect directory or nil, the sandbox flag, and
	/// the read hook or nil. Sandboxing removes os.execute, os.exit, os.remove, os.rename, io.popen
	/// and package.loadlib. With a directory, opens whose mode contains w, a or + go to dir plus
	/// the file name. Reads use that copy if it opens, else the original path. The hook's __index
	/// returns nothing, so the script still sees nil. Any failure throws out of the constructor.
	/// </summary>
	private void PrepareEnvironment()
	{
		var redir = _opt.IoWriteRedirectDirectory;
		// The directory is created up front so that redirected writes have a target.
		if (redir is not null) Directory.CreateDirectory(redir);
		var lr = _lua.LoadString("local dir, sandbox, undef = ...\r\nif sandbox then\r\n  os.execute = nil; os.exit = nil; os.remove = nil; os.rename = nil\r\n  io.popen = nil\r\n  if package then package.loadlib = nil end\r\nend\r\nif dir then\r\n  local o_input, o_output, o_open, o_lines = io.input, io.output, io.open, io.lines\r\n  local function redir(p) return dir .. \"/\" .. string.match(p, \"([^/\\\\]*)$\") end\r\n  local function rd(p)\r\n    local r = redir(p)\r\n    local f = o_open(r, \"rb\")\r\n    if f then f:close(); return r end\r\n    return p\r\n  end\r\n  io.input = function(f, ...) if type(f) == \"string\" then f = rd(f) end return o_input(f, ...) end\r\n  io.output = function(f, ...) if type(f) == \"string\" then f = redir(f) end return o_output(f, ...) end\r\n  io.lines = function(f, ...) if type(f) == \"string\" then f = rd(f) end return o_lines(f, ...) end\r\n  io.open = function(p, mode, ...)\r\n    if type(p) == \"string\" then\r\n      if mode and string.find(mode, \"[wa+]\") then p = redir(p) else p = rd(p) end\r\n    end\r\n    return o_open(p, mode, ...)\r\n  end\r\nend\r\nif undef then setmetatable(_G, { __index = function(t, k) undef(k) end }) end", "=prelude");
		if (!lr.Ok) throw new InvalidOperationException(lr.Error!);
		// Backslashes become '/' because the prelude joins the directory and file name with "/".
		if (redir is not null) _lua.PushString(redir.Replace('\\', '/')); else _lua.PushNil();
		_lua.PushBoolean(_opt.SandboxLibraries);
		// Keys that are not strings are all counted under "(non-string)".
		if (_opt.ReportUndefinedGlobalReads) _lua.PushHostFunction(l => { string k = l.TypeOf(1) == LuaType.String ? l.ToStringValue(1) ?? "?" : "(non-string)"; _undefined[k] = _undefined.GetValueOrDefault(k) + 1; return 0; }, results: 1);
		else _lua.PushNil();
		var pr = _lua.PCall(3, 0, traceback: true);
		if (!pr.Ok) throw new InvalidOperationException(pr.Error!);
	}

	/// <summary>
	/// Bit mixer applied once to the seed's raw double bits before they are masked to 48 bits.
	/// </summary>
	private static ulong SplitMix(ulong x)
	{
		x += 0x9E3779B97F4A7C15UL;
		x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
		x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
		return x ^ (x >> 31);
	}

	// 48-bit linear congruential generator (the java.util.Random recurrence);
	// the state stays exact in doubles.
	private const ulong Mask48 = (1UL << 48) - 1;
	/// <summary>
	/// Examples: Step(0) is 11, and Step(1) is 25214903928.
	/// </summary>
	private static ulong Step(ulong x) => (x * 25214903917UL + 11) & Mask48;

	/// <summary>
	/// Each generator is a table holding its state in field "s". The generators share one
	/// metatable, kept in the registry under "rennorex.randmeta", whose __index table holds value.
	/// SetField on meta pops the methods table. The registry store pops the copy of meta, and
	/// Pop(1) removes meta itself, leaving only the namespace, which SetGlobal pops.
	/// </summary>
	private void RegisterRandom()
	{
		var l = _lua;
		l.NewTable();                      // [ns]
		int ns = l.Top;
		l.NewTable();                      // [ns, meta]
		int meta = l.Top;
		l.NewTable();                      // [ns, meta, methods]
		RegisterMethod(l, "value", "random.value");
		l.SetField(meta, "__index");       // methods → meta
		l.PushValue(meta);
		l.SetField(LuaNative.LUA_REGISTRYINDEX, "rennorex.randmeta"); // registry; [ns, meta]
		l.Pop(1);                          // [ns]

		RegField(ns, "new", "random.new", l =>
		{
			// Without a numeric seed, the clock is used. The strict check allows a missing or nil
			// argument.
			double seed = l.IsNumber(1) ? l.ToNumber(1) : _svc.Clock.Seconds * 100000.0;
			if (_opt.StrictArguments && l.Top >= 1 && !l.IsNil(1) && !l.IsNumber(1))
				throw new LuaHostError("bad argument #1 to 'new' (number expected, got " + l.TypeName(1) + ")");
			// The state is below 2^48 and so fits exactly in the double stored in "s".
			ulong state = SplitMix(unchecked((ulong)BitConverter.DoubleToInt64Bits(seed))) & Mask48;
			l.NewTable(0, 1);
			l.PushNumber(state);
			l.SetField(-2, "s");
			l.GetField(LuaNative.LUA_REGISTRYINDEX, "rennorex.randmeta");
			l.SetMetatable(-2);
			return 1;
		});
		_lua.SetGlobal("random");
	}

	private void RegisterMethod(LuaState l, string key, string fullName)
	{
		// Each call advances the state twice and keeps the top 32 bits of each step. It joins all
		// 32 bits of u with the top 21 bits of v into a 53-bit integer, which is then scaled into
		// [0, 1). With no range the fraction is returned. value(n) gives an integer from 1 to n,
		// and value(lo, hi) an integer from floor(lo) to floor(hi). Example: value(6) with f 0.5
		// gives 1 + floor(0.5 * 6) = 4. value(0) raises "interval is empty".
		l.RegisterField(-1, key, WrapCall(fullName, s =>
		{
			if (!s.IsTable(1))
				throw new LuaHostError("bad argument #1 to 'value' (generator expected; use ':' to call it)");
			s.GetField(1, "s");
			ulong x = unchecked((ulong)s.ToNumber(-1));
			s.Pop(1);
			x = Step(x); ulong u = x >> 16;
			x = Step(x); ulong v = x >> 16;
			s.PushNumber(x);
			s.SetField(1, "s");
			double f = ((((u & 0xFFFFFFFFUL) << 21) | ((v & 0xFFFFFFFFUL) >> 11)) / 9007199254740992.0); // 2^53

			// Index 1 is the generator, so the range arguments start at index 2.
			int n = s.Top - 1; // arguments after self
			if (n <= 0) { s.PushNumber(f); return 1; }
			double lo = Num(s, 2, "value"), hi;
			if (n == 1) { hi = lo; lo = 1; }
			else hi = Num(s, 3, "value");
			lo = Math.Floor(lo); hi = Math.Floor(hi);
			if (hi < lo) throw new LuaHostError("bad argument #2 to 'value' (interval is empty)");
			s.PushNumber(lo + Math.Floor(f * (hi - lo + 1)));
			return 1;
		}), results: 1);
	}

	/// <summary>
	/// Registered only when EnableAppendixExtensions is set.
	/// </summary>
	private void RegisterExtensions()
	{
		var ov = _svc.Overlay;
		Reg("overlayGetHeight", l => { l.PushNumber(ov.Height); return 1; });
		Reg("overlaySetResolution", l => { ov.SetResolution(Int(l, 1, "overlaySetResolution"), Int(l, 2, "overlaySetResolution")); return 0; });
		Reg("vldpGetWidth", l => { l.PushNumber(ov.VideoWidth); return 1; });
		Reg("vldpGetHeight", l => { l.PushNumber(ov.VideoHeight); return 1; });
		Reg("spriteGetHeight", l => { int s = Int(l, 1, "spriteGetHeight"); l.PushNumber((CheckHandle(_sprites, s, "spriteGetHeight", "sprite") != 0 && !_placeholders.Contains(s)) ? ov.GetSpriteHeight(s) : 0); return 1; });
		// For a placeholder, _placeholders.Remove returns true, so the service is not asked to
		// unload it. Unknown handles change nothing. After an unload, the handle fails
		// CheckHandle.
		Reg("spriteUnload", l => { int s = Int(l, 1, "spriteUnload"); if (_sprites.Remove(s) && !_placeholders.Remove(s)) ov.UnloadSprite(s); return 0; });
		Reg("singeSetGameName", l => { GameName = Text(l, 1, "singeSetGameName"); return 0; });
		Reg("keyboardCatchQuit", l => { KeyboardCatchQuit = l.ToBoolean(1); return 0; });
		Reg("discAudioSuffix", l => { l.PushBoolean(_svc.Disc.SetAudioSuffix(Text(l, 1, "discAudioSuffix"))); return 1; });
	}

	/// <summary>
	/// Taken under _gate so the Lua state is not closed while a callback is running. Repeated calls
	/// return early.
	/// </summary>
	public void Dispose()
	{
		lock (_gate)
		{
			if (_disposed) return;
			_disposed = true;
			_lua.Dispose();
		}
	}
}
