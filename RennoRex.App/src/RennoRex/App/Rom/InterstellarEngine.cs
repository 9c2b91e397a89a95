using System.Diagnostics;
using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Disc;
using RennoRex.App.Graphics;
using RennoRex.App.Input;
using RennoRex.Boards.Interstellar;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;
using RennoRex.Platform;
using RennoRex.Sound;
using RennoRex.Video;

namespace RennoRex.App.Rom;

/// <summary>
/// The "Inter Stellar Laser Fantasy" driver. It loads the ROM set and the disc (the frame
/// file, the video, an optional audio track) and runs the Z80 board against the disc
/// transport. It shows the disc picture under the board's video overlay and mixes the
/// board's two SN76489 PSGs over the disc sound. The start-up phase can run fast and muted
/// until the first PLAY command. The two DIP banks can be edited in the settings menu.
/// </summary>
public sealed partial class InterstellarEngine
{
    private readonly AppOptions _o;

    public InterstellarEngine(AppOptions options)
    {
        _o = options;
    }

    private readonly long _startTicks = Stopwatch.GetTimestamp();

    private void Log(string message)
    {
        // Seconds since this engine was built, read from the monotonic Stopwatch, so 1.5 s prints
        // as "[  1.500]".
        double seconds = (Stopwatch.GetTimestamp() - _startTicks) / (double)Stopwatch.Frequency;
        Console.WriteLine($"[{seconds,7:0.000}] {message}");
    }

    /// <summary>
    /// Set by the pause input in OnArcade. The main loop clears it and toggles the pause gate once
    /// per press.
    /// </summary>
    private bool _pauseToggle;
}
