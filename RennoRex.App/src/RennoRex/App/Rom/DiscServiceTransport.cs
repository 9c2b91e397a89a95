using RennoRex.App.Disc;
using RennoRex.Laserdisc;

namespace RennoRex.App.Rom;

/// <summary>
/// Player &lt;-&gt; transport for an emulator game: the disc service in the GAME's own
/// frame numbering (via its <see cref="FrameMap"/>), with an optional step hold-back
/// so a burst of step requests can fold into fewer seeks.
/// </summary>
public sealed class DiscServiceTransport : IDiscTransport
{
    public const double SeekTimeoutSeconds = 2.0;
    static double Now() => System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;

    private readonly DiscService _disc;
    private readonly FrameMap _map;
    private long _seekStarted;
    private readonly StepHoldBack _hold;
    private bool _heldComplete;          // set when the hold-back reports the seek complete at once

    public DiscServiceTransport(DiscService disc, FrameMap map)
    {
        _disc = disc; _map = map;
        FirstFrame = map.FirstDiscFrame;
        LastFrame = map.LastDiscFrame(disc.Info.FrameCount);
        // The hold-back starts disabled, so every request goes straight to SkipToFrame until
        // HoldBackSteps is set.
        _hold = new StepHoldBack(f => disc.SkipToFrame(f, false)) { Enabled = false };
    }

    public int FirstFrame { get; }
    public int LastFrame { get; }
    public int CurrentFrame => _map.ToDisc(_disc.CurrentFrame);

    /// <summary>The step hold-back (Settings). Off → every request issues at once.</summary>
    public bool HoldBackSteps { get => _hold.Enabled; set => _hold.Enabled = value; }

    /// <summary>The hold-back's jump-only option.</summary>
    public bool HoldBackJumpOnly { get => _hold.JumpOnly; set => _hold.JumpOnly = value; }

    /// <summary>Fire any queued seek whose settle time has passed — run from the render loop.</summary>
    public void Service() => _hold.Poll(Now());

    /// <summary>
    /// Complete when the hold-back accepted the move at once, when the picture is ready, or two
    /// seconds after the request. The timeout compares Stopwatch ticks, so seconds are scaled by
    /// Frequency.
    /// </summary>
    public bool IsSeekComplete => _heldComplete
        || _disc.SeekPictureReady || System.Diagnostics.Stopwatch.GetTimestamp() - _seekStarted >
           SeekTimeoutSeconds * System.Diagnostics.Stopwatch.Frequency;

    /// <summary>Translate a seek target between the player's frame space and the game's,
    /// applied to every <see cref="SeekToFrame"/> request when set.</summary>
    public Func<int, int>? SeekAdjust { get; set; }

    public void SeekToFrame(int frame)
    {
        if (SeekAdjust != null)
            frame = SeekAdjust(frame);

        // The timestamp is taken before Offer, so the timeout counts from the request and not from
        // when a held seek fires.
        _seekStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        // SeekAdjust runs first, on player frame numbers, and only the adjusted frame is mapped
        // through the FrameMap.
        _heldComplete = _hold.Offer(_map.ToFile(frame), Now());
    }

    /// <summary>
    /// double.MaxValue makes every settle time count as passed, so Poll flushes any queued seek.
    /// </summary>
    public void Play() { _hold.Poll(double.MaxValue); _disc.Play(); }   // a held move must land before play
    public void Pause() { _hold.Poll(double.MaxValue); _disc.Pause(); }
    public void Stop() { _hold.Poll(double.MaxValue); _disc.Stop(); }
}
