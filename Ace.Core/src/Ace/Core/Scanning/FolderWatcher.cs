using System;
using System.Collections.Generic;
using System.IO;

namespace Ace.Core.Scanning;

/// <summary>
/// Watches the library folders for file changes so the list can refresh on its own.
///
/// Every handler is wrapped in a try/catch because an exception inside a FileSystemWatcher callback kills the
/// watcher silently, and the list just stops updating with no obvious cause.
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    public FolderWatcher(IEnumerable<string> folders, Action onChange)
    {
        foreach (var folder in folders)
        {
            // A missing folder gets no watcher, and one created later is not seen until a new
            // FolderWatcher is built.
            if (!Directory.Exists(folder))
            {
                continue;
            }

            try
            {
                // Only name changes are watched, so editing a file's contents raises nothing; that
                // is why no Changed handler is attached. 64 KB is the largest buffer
                // FileSystemWatcher accepts, which makes overflow during bulk copies less likely.
                var watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                    InternalBufferSize = 64 * 1024
                };
                watcher.Created += (_, _) => Fire(onChange);
                watcher.Deleted += (_, _) => Fire(onChange);
                watcher.Renamed += (_, _) => Fire(onChange);
                // Error is raised when the buffer overflows and events are lost, so a refresh then
                // picks up whatever went unreported.
                watcher.Error += (_, _) => Fire(onChange);
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // A folder that can't be watched is skipped, not fatal.
            }
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this list exists when watchers are
    /// added above.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = [];

    public void Dispose()
    {
        foreach (var w in _watchers)
        {
            w.Dispose();
        }

        // Clearing the list makes a second Dispose do nothing.
        _watchers.Clear();
    }

    /// <summary>
    /// Swallows handler exceptions. An unhandled one here does not crash the app, it stops the watcher delivering
    /// events for the rest of the session, which is far harder to notice.
    /// </summary>
    private static void Fire(Action onChange)
    {
        try
        {
            onChange();
        }
        catch (Exception)
        {
            // Must never reach the caller.
        }
    }
}
