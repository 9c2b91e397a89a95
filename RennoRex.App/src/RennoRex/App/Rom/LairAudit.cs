/*
 * Writes a CSV event log: a header row, then one row per call, stamped with seconds since
 * construction, with up to four integer fields, -1 where unused and bools as 1 or 0.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace RennoRex.App.Rom;

// One CSV line per interesting moment, timestamped from a stopwatch started
// with the audit: clock and file pictures, stepping, freezes, the bot's
// decisions, cues and squelch changes.
public sealed class LairAudit : IDisposable
{
    private readonly StreamWriter _w;
    /// <summary>
    /// The field initialiser runs before the constructor body, so Now counts from construction.
    /// </summary>
    private readonly long _t0 = Stopwatch.GetTimestamp();

    public LairAudit(string path)
    {
        // Overwrites any existing file. With AutoFlush off, rows stay buffered until Flush or
        // Dispose.
        _w = new StreamWriter(path, false) { AutoFlush = false };
        _w.WriteLine("t,event,a,b,c,d");
    }

    /// <summary>
    /// Ticks divided by Frequency give seconds, e.g. 30,000,000 ticks at 10,000,000 per second give
    /// 3.0.
    /// </summary>
    public double Now => (double)(Stopwatch.GetTimestamp() - _t0) / Stopwatch.Frequency;

    private void Line(double t, string ev,
                      long a = -1, long b = -1, long c = -1, long d = -1)
    {
        // Invariant culture keeps the decimal separator a dot, so commas only split fields;
        // 3.14159 prints as 3.1416.
        _w.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"{t:0.0000},{ev},{a},{b},{c},{d}"));
    }

    public void Enter(int clockPicture, int shownPicture)
        => Line(Now, "enter", clockPicture, shownPicture);

    public void Done(int discFrame, int filePicture, bool ok, int clockPicture)
        => Line(Now, "done", discFrame, filePicture, ok ? 1 : 0, clockPicture);

    public void Play(int clockPicture) => Line(Now, "play", clockPicture);

    public void Shown(int filePicture) => Line(Now, "shown", filePicture);

    public void StepStart(int frame, int length, int pictures, int startFile)
        => Line(Now, "step", frame, length, pictures, startFile);

    public void StepEnd(int shown, int endFile, int error, bool bySearch)
        => Line(Now, "stepend", shown, endFile, error, bySearch ? 1 : 0);

    public void Freeze(int held, int clockPicture)
        => Line(Now, "freeze", held, clockPicture);

    public void Unknown(int frame, int counter) => Line(Now, "unknown", frame, counter);

    public void Bot(int frame, int code) => Line(Now, "bot", frame, code);

    public void Cue(int register, int value) => Line(Now, "cue", register, value);

    public void Squelch(bool on) => Line(Now, "squelch", on ? 1 : 0);

    public void Flush() => _w.Flush();

    public void Dispose() => _w.Dispose();
}
