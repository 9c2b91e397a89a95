namespace RennoRex.App.Rom;

using RennoRex.Boards.Lair;
using RennoRex.Laserdisc;

/// <summary>
/// Wall-time pacing between real time and machine time.
///
/// Real-time mode advances the board to a machine-time target derived from
/// the wall time handed in by the caller. Fast boot mode
/// runs at a configurable real-time multiple until the first frame search is
/// asserted (or a wall-time cap expires, or it is ended explicitly), then
/// returns to normal playback automatically.
/// </summary>
public sealed class BootPacer
{
    /// <summary>Maximum simulated slice per host tick (coarse but responsive).</summary>
    public const double SliceSeconds = 0.005;

    public const double DefaultSpeed = 24.0;
    public const double DefaultMaxWallSeconds = 20.0;

    readonly LairFamilyBoard _board;
    readonly double _speed;
    readonly double _maxWall;
    double _target;
    double _wall;
    long _enterPs = -1;

    public double TimeScale { get; set; } = 1.0; // real-time multiplier

    public BootPacer(LairFamilyBoard board, double speed = DefaultSpeed, double maxWallSeconds = DefaultMaxWallSeconds)
    {
        _board = board;
        _speed = speed;
        _maxWall = maxWallSeconds;
        Fast = speed > 1.0;
        board.Player.CommandReceived += c =>
        {
            // Remember when an Enter arrives before the first search.
            if (c.Kind == LdpCommandKind.Enter && _board.Player.SearchCount == 0) _enterPs = _board.NowPs;
        };
    }

    public bool Fast { get; private set; }
    public string? EndReason { get; private set; }
    public double EndedAtMachineSeconds { get; private set; }
    public double FastWallSeconds => _wall;

    /// <summary>Times the wall target was snapped forward because the machine
    /// fell too far behind in real-time mode.</summary>
    public long LagResets { get; private set; }

    public void EndFast(string reason)
    {
        EndFast(reason, false);
    }

    void EndFast(string reason, bool bySearch)
    {
        // Only the first end counts; later calls keep its reason and time.
        if (!Fast) return;
        Fast = false;
        EndReason = reason;
        EndedAtMachineSeconds = _board.NowPs / 1_000_000_000_000.0;
        // A search ending fast boot resumes real-time pacing from the Enter
        // timestamp when one was recorded.
        long p = bySearch && _enterPs >= 0 && _enterPs <= _board.NowPs ? _enterPs : _board.NowPs;
        _target = p / 1e12;
    }

    /// <summary>Advance the machine by the given wall time.</summary>
    public void Advance(double wallSeconds)
    {
        if (wallSeconds < 0) wallSeconds = 0;
        double speedNow = Fast ? _speed : TimeScale;
        if (Fast)
        {
            _wall += wallSeconds;
            // Once the cap is hit, this whole call's wall time runs at TimeScale.
            if (_wall >= _maxWall) { EndFast("time limit"); speedNow = TimeScale; }
        }
        _target += wallSeconds * speedNow;
        long goal = (long)(_target * 1e12);
        // A large gap between target and machine time must not be paid back
        // as a catch-up burst: bound how far the machine may run per call.
        long allowedBehind = (long)(1e12 * (Fast ? 0.25 * speedNow : speedNow));
        if (goal - _board.NowPs > allowedBehind)
        {
            goal = _board.NowPs + allowedBehind;
            // In fast mode the target is pulled back, so skipped time is dropped rather than owed.
            if (Fast) _target = goal / 1e12; else LagResets++;
        }
        if (!Fast)
        {
            // Real time: run straight to the goal.
            _board.RunUntil(goal);
            return;
        }
        // Fast boot: run in bounded slices and end the moment a search is
        // asserted (small overshoot only).
        const long timedChunk = 5_000_000_000; // 5 ms of machine time
        // Checking Fast stops the loop right after a search, so overshoot stays within one 5 ms
        // slice.
        while (_board.NowPs < goal && Fast)
        {
            _board.RunUntil(Math.Min(goal, _board.NowPs + timedChunk));
            if (_board.Player.SearchCount > 0) EndFast("first search", bySearch: true);
        }
    }
}
