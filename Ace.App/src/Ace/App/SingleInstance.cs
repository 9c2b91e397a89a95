using System;
using System.Threading;

namespace Ace.App;

/// <summary>
/// Single-instance hand-off for launcher apps: the first process owns a named mutex and
/// listens for "show yourself" requests; every later one just signals the first, which
/// then runs its show callback.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly RegisteredWaitHandle _wait;

    public SingleInstance(string instance, Action showFirst)
    {
        string name = "ACE-launcher-" + (instance ?? "main");
        // initiallyOwned is true, but only the process whose call creates the mutex gets
        // ownership; `first` reports that, and a later process gets a handle without owning it.
        _mutex = new Mutex(true, name, out bool first);
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-show");
        IsFirst = first;
        if (first)
            _wait = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => showFirst(), null, Timeout.Infinite, false);
        else
            _show.Set();
    }

    /// <summary>True when this process owns the instance and should become the entry.</summary>
    public bool IsFirst { get; }

    public void Dispose()
    {
        _wait?.Unregister(null);
        _show.Dispose();
        // Only the owner may release; releasing a mutex this process does not own throws.
        if (IsFirst) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
