using System.Diagnostics;

namespace RennoRex.Platform;

/// <summary>
/// A monotonic clock for host-side pacing only.
/// </summary>
public interface IClock
{
	/// <summary>Current time in ticks.</summary>
	long Ticks { get; }

	/// <summary>Ticks per second.</summary>
	long TicksPerSecond { get; }

	/// <summary>Block (sleep/spin) until Ticks reaches `targetTicks`.</summary>
	void WaitUntil(long targetTicks);
}

/// <summary>
/// Conversions between ticks of an IClock and seconds.
/// </summary>
public static class ClockExtensions
{
	/// <summary>The clock's current time, in seconds.</summary>
	public static double Seconds(this IClock clock) => (double)clock.Ticks / clock.TicksPerSecond;

	/// <summary>Ticks corresponding to `seconds` on this clock (truncated toward zero).</summary>
	public static long TicksFromSeconds(this IClock clock, double seconds)
		=> (long)(seconds * clock.TicksPerSecond);

	/// <summary>Difference between two tick values, as seconds on this clock.</summary>
	public static double SecondsBetween(this IClock clock, long fromTicks, long toTicks)
		=> (double)(toTicks - fromTicks) / clock.TicksPerSecond;
}

/// <summary>
/// Ticks are Stopwatch timestamps, and their rate is host-dependent, so convert through
/// TicksPerSecond or the ClockExtensions helpers.
/// </summary>
public sealed class MonotonicClock : IClock
{
	public static MonotonicClock Instance { get; } = new();

	public long Ticks => Stopwatch.GetTimestamp();
	public long TicksPerSecond => Stopwatch.Frequency;

	// Coarse sleep, then spin: Thread.Sleep granularity varies by host, and
	// a bounded spin keeps the last stretch accurate without burning a core
	// for the whole frame.
	public void WaitUntil(long targetTicks)
	{
		// Example: at 10,000,000 ticks per second the margin is 15,000 ticks.
		long margin = TicksPerSecond * 3 / 2000; // 1.5 ms
		while (true)
		{
			long remaining = targetTicks - Ticks;
			if (remaining <= 0) return;
			// Sleeps only while more than two margins (3 ms) remain, and for at least 1 ms. With
			// 10 ms left it sleeps 8 ms (8.5 truncated). The loop re-checks afterwards because
			// Sleep may wake early or late.
			if (remaining > margin * 2)
				Thread.Sleep(Math.Max((int)((remaining - margin) * 1000 / TicksPerSecond), 1));
			else
				Thread.SpinWait(50);
		}
	}
}
