using System;
using RennoRex.Singe;

namespace RennoRex.App.Rom
{
    /// <summary>
    /// Boot integrator. While fast-booting it runs machine time at 'Speed' x real time in 4 ms
    /// slices, probing the injected boot-complete check after each, until it passes or
    /// 'MaxWallSeconds' elapses. EndFast then freezes the machine's boot-end timestamp, and Step
    /// keeps the machine at wall time plus OffsetPs from there on. The machine clock and the
    /// run-until quantum are injected, so nothing here is ROM-specific.
    /// </summary>
    public sealed class FastBoot
    {
        /// <summary>
        /// Each 4 ms slice is 4_000_000_000 ps, so a boot end is seen within 4 ms of machine time.
        /// </summary>
        public const double SliceSeconds = 0.004;

        private readonly Func<long> _nowPs;
        private readonly Action<long> _runUntil;
        private readonly Func<string?> _endCheck;
        private readonly Func<long>? _endEventPs;
        private long _endAtPs;
        private bool _offsetPending;
        private readonly double _speed;
        private readonly double _maxWall;
        private double _wall, _wallAtEnd;
        private long _lastPs;   // the machine time after the last step

        public FastBoot(Func<long> nowPs, Action<long> runUntil, Func<string?> endCheck, double speed,
                        double maxWallSeconds = 20, Func<long>? endEventPs = null)
        {
            _nowPs = nowPs; _runUntil = runUntil; _endCheck = endCheck;
            _speed = speed; _maxWall = maxWallSeconds; _endEventPs = endEventPs;
            // With a speed of 1 or less the fast phase never starts: EndReason stays null,
            // OffsetPs stays 0 and Step never returns true.
            Fast = speed > 1.0;
        }

        public bool Fast { get; private set; }
        public string? EndReason { get; private set; }
        public double EndedAtMachineSeconds { get; private set; }   // machine time when the fast phase ended

        /// <summary>
        /// Wall seconds spent fast-booting; frozen at the value reached when the fast phase ended.
        /// </summary>
        public double FastWallSeconds => Fast ? _wall : _wallAtEnd;

        /// <summary>End the fast phase now, recording the given reason.</summary>
        public void EndFast(string reason)
        {
            EndFast(reason, false);
        }

        private void EndFast(string reason, bool byEvent)
        {
            // Only the first end counts; later calls keep the first reason and timestamps.
            if (!Fast) return;
            Fast = false; EndReason = reason;
            _wallAtEnd = _wall;
            EndedAtMachineSeconds = _nowPs() / 1e12;
            // When the end was detected by the check, use the machine time of the event itself if
            // one is reported and it is not in the future; otherwise the current machine time.
            _endAtPs = byEvent && _endEventPs != null && _endEventPs() is var ep && ep >= 0 && ep <= _nowPs()
                ? ep
                : _nowPs();
            _offsetPending = true;
        }

        /// <summary>wall_ps + OffsetPs = machine ps, captured at the boot end; until then the frame
        /// loop keeps whatever it had.</summary>
        public long OffsetPs { get; private set; }
        public long LagResets { get; private set; }   // lag-guard snaps (0 in a healthy frame loop)

        /// <summary>Called per frame: while fast, integrates at the boot speed and returns false; the
        /// first call after the boot ends sets the offset from the boot-end timestamp and returns true;
        /// afterwards runs the machine up to wall time plus the offset and returns false.</summary>
        public bool Step(double stepSeconds, long wallPs)
        {
            // Example: boot ends at machine 5e12 ps with wall at 2e12 ps, so OffsetPs is 3e12, and
            // a later wall of 2.016e12 targets machine 5.016e12.
            if (Fast) { Advance(stepSeconds); if (Fast) return false; }
            if (_offsetPending) { _offsetPending = false; OffsetPs = _endAtPs - wallPs; return true; }
            // A reset set the machine clock back: the offset is taken again, so the restarted
            // machine runs at real time from here.
            if (_nowPs() < _lastPs) OffsetPs = _nowPs() - wallPs;
            // Never run more than one second of machine time in a single step.
            long target = wallPs + OffsetPs;
            // The offset is left as it is, so a machine that stays behind is capped again on every
            // step and LagResets keeps rising.
            if (target - _nowPs() > 1_000_000_000_000L) { target = _nowPs() + 1_000_000_000_000L; LagResets++; }
            _runUntil(target);
            _lastPs = _nowPs();
            return false;
        }

        private void Advance(double wallSeconds)
        {
            if (!Fast) return;
            if (wallSeconds < 0) wallSeconds = 0;
            _wall += wallSeconds;
            // Computed before running, so the last step still runs and the check can still name
            // the end before "time limit" does.
            bool timeOut = _wall >= _maxWall;
            // One call runs at most 0.25 s of wall time at boot speed; at 8x, a 1 s stall gives 2
            // s of machine time. _wall still counts the full step.
            double advance = Math.Min(wallSeconds, 0.25) * _speed;
            long target = _nowPs() + (long)(advance * 1e12);
            long slice = (long)(SliceSeconds * 1e12);
            while (_nowPs() < target)
            {
                // The last slice is trimmed so the run never passes the target.
                _runUntil(Math.Min(target, _nowPs() + slice));
                string? end = _endCheck();
                if (end != null) { EndFast(end, true); break; }
            }
            if (Fast && timeOut) EndFast("time limit");
        }
    }
}
