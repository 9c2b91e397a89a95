using System.ComponentModel;
using System.Diagnostics;

namespace RennoRex.App.Rom;

/// <summary>Milliseconds since the host process started, or 0 where the
/// process start time cannot be read.</summary>
public static class StartupClock
{
    public static double ProcessAgeMs()
    {
        try
        {
            using var p = Process.GetCurrentProcess();
            // Clamped at zero, so a wall clock set back after start never gives a negative age.
            return Math.Max(0, (DateTime.UtcNow - p.StartTime.ToUniversalTime()).TotalMilliseconds);
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return 0; // no process information available; hold nothing
        }
    }
}
