using System.Globalization;
using RennoRex.Platform.Native;

namespace RennoRex.Platform;

/// <summary>
/// Values are checked by the SdlAudioOut constructor: SampleRate must be 8000 to 384000 and
/// Channels 1 to 8, or it throws.
/// </summary>
public sealed class AudioOptions
{
	public int SampleRate { get; set; } = 48000;
	public int Channels { get; set; } = 2;

	/// <summary>
	/// The device period requested through the `SDL_AUDIO_DEVICE_SAMPLE_FRAMES`
	/// hint, in sample frames. Best effort: SDL may adjust it to what the device
	/// supports. 0 leaves SDL's default.
	/// </summary>
	public int DeviceBufferFrames { get; set; }

	/// <summary>Create the stream paused (submitted audio waits instead of sounding).</summary>
	public bool StartPaused { get; set; }

	/// <summary>Folder for the bundled native library. Null lets it be found by the
	/// ordinary OS rules.</summary>
	public string NativeLibraryDirectory { get; set; }
}

/// <summary>
/// The desktop audio output: the default playback device behind SDL3's
/// *stream* layer. Submitted data is resampled to the device format and
/// queued; SDL paces the device itself, so the app does not need its own
/// audio-side thread — only a bounded amount submitted per frame.
///
/// The requested stream format is exposed through SampleRate / Channels.
/// </summary>
public sealed class SdlAudioOut : IAudioOut, IDisposable
{
	public int SampleRate { get; }
	public int Channels { get; }

	private readonly object _gate = new();
	private nint _stream; // 0 once disposed
	private bool _paused;
	private float _volume = 1;
	private readonly int _bytesPerFrame;

	public SdlAudioOut(AudioOptions options = null)
	{
		options ??= new AudioOptions();
		if (options.SampleRate < 8000 || options.SampleRate > 384000)
			throw new ArgumentOutOfRangeException(nameof(options), "Sample rate must be between 8000 and 384000.");
		if (options.Channels is < 1 or > 8)
			throw new ArgumentOutOfRangeException(nameof(options), "Channel count must be between 1 and 8.");

		SampleRate = options.SampleRate;
		Channels = options.Channels;
		// One sample frame holds one 2-byte sample per channel, so stereo gives 4 bytes per frame.
		// QueuedSeconds divides by this.
		_bytesPerFrame = Channels * 2; // 16-bit PCM

		PlatformLibrary.EnsureLoaded(options.NativeLibraryDirectory);
		if (!Sdl.InitSubSystem(Sdl.INIT_AUDIO))
			throw Sdl.Fail("SDL audio initialisation failed");

		try
		{
			if (options.DeviceBufferFrames > 0)
				Sdl.SetHint(Sdl.HINT_AUDIO_DEVICE_SAMPLE_FRAMES,
					options.DeviceBufferFrames.ToString(CultureInfo.InvariantCulture));

			var spec = new Sdl.AudioSpec
			{
				Format = Sdl.AUDIO_S16LE, Channels = Channels, Freq = SampleRate,
			};
			_stream = Sdl.OpenAudioDeviceStream(Sdl.AUDIO_DEVICE_DEFAULT_PLAYBACK, in spec, 0, 0);
			if (_stream == 0)
				throw Sdl.Fail("Opening the default audio playback device failed");

			// Marked paused before the optional Resume, so IsPaused reads true when StartPaused
			// skips it.
			_paused = true;
			if (!options.StartPaused)
				Resume();
		}
		catch
		{
			// Undoes the stream and the subsystem reference taken above, so a failed construction
			// leaves nothing open; the original exception is rethrown.
			if (_stream != 0) { Sdl.DestroyAudioStream(_stream); _stream = 0; }
			Sdl.QuitSubSystem(Sdl.INIT_AUDIO);
			throw;
		}
	}

	public unsafe void Submit(ReadOnlySpan<short> samples)
	{
		if (samples.Length == 0) return;
		// A partial frame is rejected: with 2 channels the count must be even.
		if (samples.Length % Channels != 0)
			throw new ArgumentException(
				$"Sample count must be a multiple of the channel count ({Channels}).", nameof(samples));

		lock (_gate)
		{
			ThrowIfDisposed();
			fixed (short* p = &samples.GetPinnableReference())
			{
				// SDL takes a byte count, two bytes per short.
				if (!Sdl.PutAudioStreamData(_stream, p, samples.Length * 2))
					throw Sdl.Fail("Queueing audio failed");
			}
		}
	}

	public int QueuedBytes
	{
		get
		{
			lock (_gate)
			{
				ThrowIfDisposed();
				int n = Sdl.GetAudioStreamQueued(_stream);
				return n < 0 ? 0 : n; // an error yields -1
			}
		}
	}

	/// <summary>
	/// Example: at 48000 Hz stereo (4 bytes per frame), 19200 queued bytes give 0.1 s. Throws after
	/// Dispose, as QueuedBytes does.
	/// </summary>
	public double QueuedSeconds => (double)QueuedBytes / (_bytesPerFrame * SampleRate);

	public bool IsPaused { get { lock (_gate) return _paused; } }

	public void Pause()
	{
		lock (_gate)
		{
			ThrowIfDisposed();
			if (!Sdl.PauseAudioStreamDevice(_stream)) throw Sdl.Fail("Pausing audio failed");
			_paused = true;
		}
	}

	public void Resume()
	{
		lock (_gate)
		{
			ThrowIfDisposed();
			if (!Sdl.ResumeAudioStreamDevice(_stream)) throw Sdl.Fail("Resuming audio failed");
			_paused = false;
		}
	}

	public void Clear()
	{
		lock (_gate)
		{
			ThrowIfDisposed();
			Sdl.ClearAudioStream(_stream);
		}
	}

	public float Volume
	{
		get { lock (_gate) return _volume; }
		set
		{
			// NaN needs its own test because NaN < 0 is false. Values above 1 are accepted.
			if (float.IsNaN(value) || value < 0)
				throw new ArgumentOutOfRangeException(nameof(value), "Volume must be 0 or greater.");
			lock (_gate)
			{
				ThrowIfDisposed();
				if (!Sdl.SetAudioStreamGain(_stream, value)) throw Sdl.Fail("Setting the volume failed");
				// Stored only after SDL accepts the gain, so the getter returns the last value
				// that was applied.
				_volume = value;
			}
		}
	}

	private void ThrowIfDisposed()
		=> ObjectDisposedException.ThrowIf(_stream == 0, this);

	public void Dispose()
	{
		lock (_gate)
		{
			// Repeated Dispose calls do nothing, so QuitSubSystem runs once, matching the
			// constructor's InitSubSystem.
			if (_stream == 0) return;
			Sdl.DestroyAudioStream(_stream);
			_stream = 0;
			Sdl.QuitSubSystem(Sdl.INIT_AUDIO);
		}
	}
}
