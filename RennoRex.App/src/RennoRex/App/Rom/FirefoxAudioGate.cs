using System;

namespace RennoRex.App.Rom;

/// <summary>
/// Game audio gating driven by a frame-numbered pin. Audio passes only while the observed frame
/// numbers advance at about real-time rate over a qualifying run, while a carry holds the gate
/// open after a large jump, or while free-running.
/// </summary>
public sealed class FirefoxAudioGate
{
    /// <summary>The qualifying run length while in flight.</summary>
    public const double QualifySeconds = 0.6;

    /// <summary>The qualifying run length outside flight.</summary>
    public const double ShotQualifySeconds = 0.15;

    /// <summary>A run drops when the pin does not change for longer than this.</summary>
    public const double HoldSeconds = 0.25;

    /// <summary>Within a qualifying run, at most this many frames may pass between pin changes.</summary>
    public const int MaxStep = 6;

    /// <summary>The forward frame jump range that may start a carry.</summary>
    public const int JumpMin = 20, JumpMax = 300;

    /// <summary>How long a carry holds the gate open outside flight.</summary>
    public const double CarrySeconds = 0.5;

    /// <summary>Bound of a piece jump: forwards from JumpMin up to (not including) this, or
    /// backwards past MaxBackStep down to minus this.</summary>
    public const int PieceJumpMin = 60;

    /// <summary>In flight, only a forward jump within this range starts a carry.</summary>
    public const int GroundJumpMin = 76, GroundJumpMax = 84;

    /// <summary>In flight, at least this many frames must have stepped within the run before it
    /// can qualify.</summary>
    public const int QualifyFrames = 18;

    /// <summary>While active in flight, a backward step of at most this many frames stays in the run.</summary>
    public const int MaxBackStep = 2;

    private readonly Func<double> _now;
    private readonly double _frameSeconds;
    /// <summary>
    /// int.MinValue means no frame has been seen; the wrapped difference from it is never used,
    /// because sameRun is false.
    /// </summary>
    private int _lastFrame = int.MinValue;
    private double _lastChange = double.NegativeInfinity;   // time of the last pin change observed
    /// <summary>
    /// NaN means no run is in progress.
    /// </summary>
    private double _runStart = double.NaN;
    private int _runStartFrame;
    private int _pieceFrames;                               // frames stepped within the current run
    private bool _carry;
    private bool _freeOn;
    private int _freeFrame;
    private double _freeStart;

    /// <summary>Free-run mode: gate continuously regardless of pulse cadence, with the frame
    /// derived from elapsed time since free-running began.</summary>
    public bool FreeRun { get; set; }

    /// <summary>Selects the flight rules (longer qualifying run, frame count requirement,
    /// backward steps and piece jumps tolerated, carry held without time limit).</summary>
    public bool Flight { get; set; } = true;

    public FirefoxAudioGate(Func<double> now, double frameSeconds = 0.03336666666666667)   // one 1001/30000 s frame
    { _now = now; _frameSeconds = frameSeconds; }

    /// <summary>True while the live pin cadence is qualified; the caller keeps or restores
    /// the previous audio source otherwise.</summary>
    public bool Active { get; private set; }

    /// <summary>Feed the current pin frame; returns (gate open, frame to render).</summary>
    public (bool On, int Frame) Evaluate(int frame)
    {
        double nowSeconds = _now();
        if (FreeRun)
        {
            if (!_freeOn)
            {
                _freeOn = true;
                _freeFrame = frame;
                _freeStart = nowSeconds;
                _lastFrame = frame;
                _lastChange = nowSeconds;
                _runStart = double.NaN;
                _carry = false;
            }
            Active = true;
            // Example: started at frame 100, 1 s later gives 100 + (int)29.97 = 129.
            return (true, _freeFrame + (int)((nowSeconds - _freeStart) / _frameSeconds));
        }
        else if (_freeOn) { _freeOn = false; _lastFrame = int.MinValue; _runStart = double.NaN; _carry = false; }  // leaving free-run restarts the run
        if (frame != _lastFrame)
        {
            int step = frame - _lastFrame;
            bool sameRun = _lastFrame != int.MinValue && nowSeconds - _lastChange <= HoldSeconds;
            // Forward steps of 1 to 6 frames continue the run; backward steps of 1 or 2 frames
            // also do, but only in flight with the gate already open.
            bool qualifies = sameRun && ((step >= 1 && step <= MaxStep)
                                         || (Flight && Active && step < 0 && step >= -MaxBackStep));
            // a piece jump keeps the run but shifts its start frame so the jump does not count
            bool pieceJump = qualifies == false && sameRun && Flight && Active
                             && ((step >= JumpMin && step < PieceJumpMin)
                                 || (step < -MaxBackStep && step >= -PieceJumpMin));
            // Carries start only from an open gate. In flight, jumps of 20 to 59 are piece jumps,
            // and 60 to 75 or 85 to 300 restart the run.
            bool carryJump = qualifies == false && sameRun && Active && step >= JumpMin
                             && step <= JumpMax && (Flight == false || (step >= GroundJumpMin && step <= GroundJumpMax));
            // Example: start frame 100, last frame 130, a jump of +40 to 170 moves the start to
            // 140, so 30 frames still count.
            if (pieceJump) { _runStartFrame += step; }
            else if (carryJump) { _runStart = nowSeconds; _runStartFrame = frame; _carry = true; _pieceFrames = 0; }
            else if (qualifies == false || double.IsNaN(_runStart)) { _runStart = qualifies ? _lastChange : nowSeconds; _runStartFrame = qualifies ? _lastFrame : frame; _carry = false; _pieceFrames = 0; }
            else _pieceFrames += step;
            _lastFrame = frame;
            _lastChange = nowSeconds;
        }
        bool holding = nowSeconds - _lastChange > HoldSeconds;
        bool active = false;
        if (holding) _carry = false;                       // try again at the next pin change
        if (holding == false && double.IsNaN(_runStart) == false)
        {
            double run = nowSeconds - _runStart;
            // In flight the carry lasts as long as the pin keeps changing; otherwise it lasts 0.5
            // s from the jump.
            if (_carry && (Flight || run < CarrySeconds)) active = true;
            else if (run >= (Flight ? QualifySeconds : ShotQualifySeconds)) { if (Flight == false || _pieceFrames >= QualifyFrames) {
                    // Example: 18 frames over 0.6 s gives 18 * 0.03337 / 0.6 = 1.001, which lies
                    // inside 0.7 to 1.4.
                    double observed = (_lastFrame - _runStartFrame) * _frameSeconds / run;   // frame rate relative to real time
                    active = observed >= 0.7 && observed <= 1.4;
                    if (active) _carry = false;                  // the live run qualifies on its own
                }
            }
        }
        // The next call reads Active to allow backward steps, piece jumps and carries.
        Active = active;
        // While open, the frame runs ahead of the last pin frame by at most 3; 0.07 s after a
        // change gives lastFrame + 2.
        int renderFrame = _lastFrame + (active ? Math.Clamp((int)((nowSeconds - _lastChange) / _frameSeconds), 0, 3) : 0);
        return (active, renderFrame);
    }
}
