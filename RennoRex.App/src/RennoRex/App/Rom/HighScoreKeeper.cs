namespace RennoRex.App.Rom;

using System.Diagnostics;
using RennoRex.Machine.Memory;
using RennoRex.App.Cli;

/// <summary>keeps a game's high scores in a file: put in the saved scores at the start (before the game has a chance to format
/// its nvram), taken out every half second and when the game exits. The file is only written when it holds real scores, so
/// a freshly formatted nvram (default names, colourful ordering, the show's number 1) is never saved over scores the game
/// might have earned</summary>
public sealed class HighScoreKeeper
{
    const long MinSaveIntervalMs = 2000;  // never write the file more often than this; force (game end) ignores it
    const long CheckIntervalMs = 500;     // how often tick looks at the table for a score add

    readonly ScoreTable _table;
    readonly Action<string> _log;

    /// <summary>
    /// This stays null until a file is loaded or written, and until then Save compares against the
    /// table's Baseline.
    /// </summary>
    byte[] _saved;       // the bytes on disc, for telling a real score apart from the formatted nvram
    long _lastCheck;
    long _lastSave;

    HighScoreKeeper(string path, ScoreTable table, Action<string> log)
        { Path = path; _table = table; _log = log; }

    public string Path { get; }

    /// <summary>the directory a game's data lives under: the write directory, else the per-user data directory</summary>
    public static string DataRoot(AppOptions o)
        => o.WriteDirectory == null
            ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ace")
            : System.IO.Path.GetFullPath(o.WriteDirectory);

    /// <summary>the file the game's high scores are saved in: the write directory's highscores folder, as one file per game</summary>
    public static string FileFor(AppOptions o, string gameId)
        => o.NvramFile == null ? System.IO.Path.Combine(DataRoot(o), "highscores", gameId + ".bin")
                               : System.IO.Path.GetFullPath(o.NvramFile);

    /// <summary>puts the saved high scores in at the start; returns null when they are not saved (--no-save-scores)</summary>
    public static HighScoreKeeper Start(AppOptions o, string gameId, ScoreTable table, Action<string> log)
    {
        if (o.NoSaveScores) { log("high scores: not saved (--no-save-scores)"); return null; }
        var keeper = new HighScoreKeeper(FileFor(o, gameId), table, log);
        keeper.Load();
        // Both clocks start here, so the first check waits half a second and the first unforced
        // write two seconds.
        keeper._lastCheck = keeper._lastSave = Stopwatch.GetTimestamp();
        return keeper;
    }

    void Load()
    {
        byte[] bytes = null;
        try { if (File.Exists(Path)) bytes = File.ReadAllBytes(Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { _log("WARNING: high scores not read: " + ex.Message); }
        // A missing or unreadable file is treated alike, and nothing is kept to compare against.
        if (bytes == null)
        {
            _table.Preload(ReadOnlySpan<byte>.Empty);
            _log("no saved high scores yet (" + Path + " is written when a score is earned)");
            return;
        }
        // An empty or rejected file is ignored and the table preloaded empty, so it is replaced
        // once a real score is earned.
        if (bytes.Length > 0 && _table.Preload(bytes))
        {
            _saved = bytes;
            _log($"high scores loaded from {Path} ({bytes.Length} bytes)");
        }
        else
        {
            _table.Preload(ReadOnlySpan<byte>.Empty);
            _log($"WARNING: the saved high scores in {Path} are not a table of this game ({bytes.Length} bytes); ignored");
        }
    }

    /// <summary>taken out every half second: saves new scores, never writes the file more often than the minimum interval</summary>
    public void Tick()
    {
        var now = Stopwatch.GetTimestamp();
        // Multiplying both sides keeps the test in whole ticks instead of dividing by Frequency.
        if ((now - _lastCheck) * 1000 < CheckIntervalMs * Stopwatch.Frequency) return;
        _lastCheck = now;
        Save(force: false);
    }

    /// <summary>taken out when the game exits; ignores the minimum interval</summary>
    public void Flush() => Save(force: true);

    void Save(bool force)
    {
        if (!_table.Ready) return;
        var current = _table.Current;
        if (current.SequenceEqual(_saved ?? _table.Baseline)) return;      // nothing earned since the file was written
        if (!_table.IsValid(current)) return;                              // does not add up: nothing earned yet
        var now = Stopwatch.GetTimestamp();
        // The interval is tested last, so a change it holds back is retried on a later tick rather
        // than lost.
        if (!force && (now - _lastSave) * 1000 < MinSaveIntervalMs * Stopwatch.Frequency) return;
        var bytes = current.ToArray();
        try
        {
            WriteAtomic(Path, bytes);
            // _saved moves only after a successful write, so a failed one leaves the change
            // pending.
            _saved = bytes;
            _lastSave = now;
            _log("high scores saved to " + Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log("WARNING: high scores not saved: " + ex.Message);
            _lastSave = now;   // do not retry (and log) every half second
        }
    }

    /// <summary>writes the file as a new file and moves it over the existing one, so a crash never leaves it cut short</summary>
    public static void WriteAtomic(string path, byte[] bytes)
    {
        var dir = System.IO.Path.GetDirectoryName(path);
        // GetDirectoryName gives an empty string for a bare file name. Missing folders such as
        // highscores are created on the first save.
        if (dir.Length > 0) Directory.CreateDirectory(dir);
        // The temporary file sits beside the target, and a leftover .tmp is simply overwritten
        // next time.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }
}
