namespace Ace.App.Media;

using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ace.Core.Catalog;
using Ace.Core.Media;

/// <summary>
/// Plays a game's media <b>in the preview</b>.
///
/// WPF has a picture on the screen to play in, so the clip belongs
/// in the preview like everything else.
///
/// Video frames decode on a background task and land in the surface through
/// a WriteableBitmap, paced to the clip's real frame rate; the audio goes
/// through SDL3.
/// </summary>
public sealed class ClipPlayer
{
    private const int MaxClipHeight = 720;
    /// <summary>
    /// 44100 samples × 2 channels × 2 bytes (S16LE) = 176400 bytes, one second of audio.
    /// </summary>
    private const int QueueBytes = 176400; // ~1s of stereo 44.1kHz

    private readonly Dispatcher _ui;
    private CancellationTokenSource _stop;
    private Task _running;

    public ClipPlayer(Dispatcher ui)
    {
        this._ui = ui;
        this.Surface = new Image { Stretch = Stretch.Uniform };
        // Each frame is stretched to the surface, and low-quality scaling keeps that per-frame
        // cost down.
        RenderOptions.SetBitmapScalingMode(this.Surface, BitmapScalingMode.LowQuality);
    }

    public double Volume { get; set; } = 1.0;
    public Image Surface { get; }
    public event Action FirstFrame;

    public void Play(string video, string audio, IReadOnlyList<ClipPart> parts)
    {
        // Only one Run is ever alive. Stop blocks up to ten seconds for the previous clip's task
        // to end.
        this.Stop();
        CancellationTokenSource stop = new();
        this._stop = stop;

        VideoFacts facts = VideoFacts.Read(video);
        // A clip whose facts cannot be read never starts, and the surface stays empty from Stop.
        if (facts is null) { return; }
        // The volume is read once here. A later change to Volume does not reach a clip already
        // playing.
        double volume = this.Volume;
        this._running = Task.Run(() =>
        {
            try
            {
                this.Run(video, audio, facts, parts, volume, stop.Token);
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                // a clip that will not run must never end the screen;
                // the still in the preview says what the game is.
            }
        });
    }

    public void Stop()
    {
        this._stop?.Cancel();
        // This waits at most ten seconds. A task that has not ended by then is let go, and its
        // token is disposed below regardless.
        try { this._running?.Wait(10_000); } catch (AggregateException) { }
        this._running = null;
        this._stop?.Dispose();
        this._stop = null;
        // Clears the last frame so nothing stale stays on the surface.
        this.Surface.Source = null;
    }

    /// <summary>
    /// The whole clip <b>sequence</b>: every part in the game's own declared
    /// order, each seeking and playing its span, each with its own audio.
    /// The audio is handed to SDL3 in chunks, and SDL3's queue is a push
    /// model — unthrottled it races ahead of playback.  So it is only
    /// queued as far ahead as the device needs.
    /// </summary>
    private void Run(string videoPath, string audioPath,
        VideoFacts facts, IReadOnlyList<ClipPart> parts,
        double volume, CancellationToken stop)
    {
        using VideoDecoder video = new(videoPath, facts, MaxClipHeight);
        AudioTrack audio = null;
        Sdl3Stream output = null;
        Task pump = null;
        CancellationTokenSource partStop = null;
        try
        {
            if (audioPath is not null)
            {
                try
                {
                    audio = new AudioTrack(audioPath);
                    // The audio is always opened as 44.1 kHz stereo, which is what QueueBytes is
                    // sized for.
                    output = new Sdl3Stream(44100, 2) { Gain = (float)volume };
                }
                catch (Exception audioFailure) when (audioFailure is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
                {
                    // the picture still plays without its sound
                    audio?.Dispose();
                    audio = null;
                    output = null;
                }
            }

            int framesPlayed = 0;
            // One reusable frame buffer. Dispatcher.Invoke is synchronous, so the UI copy finishes
            // before the decoder writes the next frame into it.
            byte[] frame = new byte[video.Stride * video.Height];
            WriteableBitmap bitmap = null;
            Int32Rect rect = new(0, 0, video.Width, video.Height);

            // At 30 fps this is about 0.0333 s, so frame 10 is due at 0.333 s after its part
            // starts.
            double frameSeconds = 1.0 / facts.Fps;
            bool first = true;

            // The sequence LOOPS while the launcher sits on the game; every
            // pass seeks each part to its own start.
            while (!stop.IsCancellationRequested)
            {
                int sequenceFrames = 0;
                foreach (ClipPart part in parts)
                {
                    if (stop.IsCancellationRequested) { break; }
                    double partStart = part.Start;
                    video.Seek(partStart);
                    // This token is linked to the clip's, so the pump stops at the end of the part
                    // or when the whole clip stops.
                    partStop = CancellationTokenSource.CreateLinkedTokenSource(stop);
                    if (audio is not null && output is not null)
                    {
                        // Drops audio still queued from the previous part so it does not play over
                        // this one.
                        output.Clear();
                        audio.Seek(partStart);
                        AudioTrack track = audio;
                        Sdl3Stream speaker = output;
                        CancellationToken quiet = partStop.Token;

                        // throttled audio: never further ahead of the clock
                        // than the device needs
                        pump = Task.Run(() => PumpAudio(track, speaker, quiet), quiet);
                    }

                    Stopwatch clock = Stopwatch.StartNew();
                    framesPlayed = 0;
                    double span = part.End - partStart;
                    // A part ends when its span has elapsed on the wall clock or the decoder runs
                    // dry, whichever comes first.
                    while (!stop.IsCancellationRequested && clock.Elapsed.TotalSeconds < span)
                    {
                        if (!video.Next(frame)) { break; }

                        double due = framesPlayed * frameSeconds;
                        framesPlayed++;

                        double lead = due - clock.Elapsed.TotalSeconds;
                        // A frame more than two frame-times late (about 0.067 s at 30 fps) is
                        // decoded but not drawn, so the picture catches up with the audio. It
                        // still counts toward framesPlayed.
                        if (lead < -frameSeconds * 2) { continue; }
                        if (lead > 0) { Thread.Sleep(TimeSpan.FromSeconds(lead)); }
                        if (stop.IsCancellationRequested) { break; }

                        // The bitmap is created and written inside this call, so it belongs to the
                        // UI thread. Passing the token lets a queued frame be abandoned once Stop
                        // cancels.
                        this._ui.Invoke(() =>
                        {
                            if (stop.IsCancellationRequested) { return; }
                            if (bitmap is null)
                            {
                                bitmap = new(video.Width, video.Height, 96, 96, PixelFormats.Bgra32, null);
                                this.Surface.Source = bitmap;
                            }

                            bitmap.WritePixels(rect, frame, video.Stride, 0);
                            if (first)
                            {
                                first = false;
                                this.FirstFrame?.Invoke();
                            }
                        }, DispatcherPriority.Render, stop);
                    }

                    // The pump must be finished before the next part clears and seeks the stream,
                    // so that two pumps never feed it at once.
                    partStop.Cancel();
                    try { pump?.Wait(); } catch (AggregateException) { }
                    partStop.Dispose();
                    partStop = null;
                    sequenceFrames += framesPlayed;
                }
                // A pass that drew no frame at all ends the loop instead of seeking forever.
                if (sequenceFrames == 0) { return; }   // not one frame to show — the still will say it
            }
        }
        finally
        {
            // Stops a pump left running by a part that exited early, before its stream and track
            // are disposed.
            partStop?.Cancel();
            try { pump?.Wait(); } catch (AggregateException) { }
            output?.Dispose();
            audio?.Dispose();
        }
    }

    /// <summary>
    /// Keeps SDL's queue topped up, but no further ahead than about one
    /// second of audio.
    /// </summary>
    private static void PumpAudio(AudioTrack track, Sdl3Stream output, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            // Decoding only resumes once the queue drops to one second or less, checked every 50
            // ms.
            if (output.QueuedBytes > QueueBytes) { Thread.Sleep(50); continue; }
            if (!track.Next(output.Put)) { return; }
        }
    }
}

/// <summary>
/// One SDL audio stream on the default playback device.
/// </summary>
public sealed class Sdl3Stream : IDisposable
{
    private IntPtr _stream;

    /// <summary>The stream's playback gain.</summary>
    public float Gain { set { if (this.IsOpen) { Sdl3Api.SDL_SetAudioStreamGain(this._stream, value); } } }

    public Sdl3Stream(int rate, int channels)
    {
        Sdl3Api.SDL_AudioSpec spec = new()
        {
            format = Sdl3Api.SDL_AUDIO_S16LE,
            channels = channels,
            freq = rate,
        };

        this._stream = Sdl3Api.SDL_OpenAudioDeviceStream(Sdl3Api.SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK, ref spec, 0, 0);
        if (this._stream != 0)
        {
            // SDL3 opens a device stream with its device paused, so it is resumed here. If the
            // open failed, the handle stays zero and every member below becomes a no-op.
            _ = Sdl3Api.SDL_ResumeAudioStreamDevice(this._stream);
        }
    }

    public bool IsOpen => this._stream != 0;
    public int QueuedBytes => this.IsOpen ? Sdl3Api.SDL_GetAudioStreamQueued(this._stream) : 0;

    public unsafe void Put(byte[] data, int count)
    {
        if (!this.IsOpen) { return; }

        // Pins the array for the native call, which reads count bytes from its start.
        fixed (byte* handle = data)
        {
            _ = Sdl3Api.SDL_PutAudioStreamData(this._stream, handle, count);
        }
    }

    public void Clear()
    {
        if (this.IsOpen) { Sdl3Api.SDL_ClearAudioStream(this._stream); }
    }

    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose harmless and turns IsOpen false.
        if (this._stream != 0) { Sdl3Api.SDL_DestroyAudioStream(this._stream); }
        this._stream = 0;
    }
}
