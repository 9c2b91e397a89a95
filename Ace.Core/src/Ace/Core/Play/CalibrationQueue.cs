using System.ComponentModel;
using System.Diagnostics;
using Ace.Core.Emulator;

namespace Ace.Core.Play;

/// <summary>
/// Runs ypaul2i calibrations in the background, one at a time and at low priority.
/// </summary>
public sealed class CalibrationQueue : IDisposable
{
    private readonly EmulatorLocation _ace;
    private readonly Func<bool> _busy;
    private readonly Thread _thread;
    private readonly Queue<string[]> _pending = new();
    /// <summary>
    /// Keys are never removed, so each argument vector is queued at most once for the life of the
    /// queue, even after it runs or is forgotten.
    /// </summary>
    private readonly HashSet<string> _seen = new();
    /// <summary>
    /// Starts set because nothing is pending. Only the worker sets it, and only when it finds the
    /// queue empty.
    /// </summary>
    private readonly ManualResetEventSlim _idle = new(initialState: true);
    private volatile bool _stop;

    public CalibrationQueue(EmulatorLocation ace, Func<bool> busy)
    {
        _ace = ace;
        _busy = busy;
        _thread = new Thread(Work) { IsBackground = true, Name = "calibration", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    /// <summary>Queue calibration arguments.</summary>
    public void Add(IEnumerable<string> args)
    {
        var item = args.ToArray();
        lock (_pending)
        {
            if (!_seen.Add(ArgvQuote.Join(item))) return;   // already queued
            _pending.Enqueue(item);
            _idle.Reset();
        }
    }

    /// <summary>Drop a queued item the player no longer wants computed. A run that is already in
    /// progress completes.</summary>
    public void Forget(IEnumerable<string> args)
    {
        var key = ArgvQuote.Join(args);
        lock (_pending)
        {
            var kept = _pending.Where(a => ArgvQuote.Join(a) != key).ToList();
            _pending.Clear();
            foreach (var a in kept) _pending.Enqueue(a);
        }
    }

    public bool WaitIdle(TimeSpan timeout) => _idle.Wait(timeout);

    private void Work()
    {
        while (!_stop)
        {
            string[]? next;
            lock (_pending)
                next = _pending.Count > 0 && !_busy() ? _pending.Peek() : null;
            if (next is null)
            {
                // The count is checked again under the lock so an item added meanwhile is not
                // reported idle.
                lock (_pending) if (_pending.Count == 0) _idle.Set();
                Thread.Sleep(250);
                continue;
            }

            if (Run(next))
                lock (_pending) { if (_pending.Count > 0 && _pending.Peek() == next) _pending.Dequeue(); }
        }
    }

    /// <summary>Returns false if the run was interrupted, so the item stays queued for another try.</summary>
    private bool Run(string[] args)
    {
        var psi = new ProcessStartInfo(_ace.AceExe, ArgvQuote.Join(args))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = _ace.Folder,
        };
        try
        {
            using var process = new Process { StartInfo = psi };
            // Both streams must be drained while the process runs, or its pipes fill and it stalls.
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Low priority keeps the game smooth; best effort, as a child may have exited already.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (InvalidOperationException) { }

            // Polls every 250 ms so the run is killed as soon as a game starts or the queue is
            // disposed.
            while (!process.WaitForExit(250))
            {
                if (_busy() || _stop)
                {
                    process.Kill();
                    process.WaitForExit();
                    return false;
                }
            }
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return true;   // a broken ace.exe won't succeed on a retry either
        }
    }

    public void Dispose()
    {
        _stop = true;
        // Bounded wait. A run may take up to 250 ms to see _stop, and the thread is background so
        // it cannot block exit.
        _thread.Join(2_000);
        _idle.Dispose();
    }
}
