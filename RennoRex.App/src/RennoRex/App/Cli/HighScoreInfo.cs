using System.Text.Json;

namespace RennoRex.App.Cli;

/// <summary>
/// Where a game keeps its "high scores" (the original's HIGH SCORE table), as a
/// launcher needs to know: does the game keep a table at all, in which file, through
/// which option is the file given, which option turns it off, how large is it, and
/// what will be in it. The original keeps it in whatever the game keeps: RAM that
/// does not survive a power-off (put back from a file when the game starts and
/// written when it changes), a non-volatile RAM, or the files and folders a
/// Singe script writes. A game with none shows only the scores of the current game.
/// </summary>
public sealed record HighScoreInfo(
    bool Supported,
    string Kind,
    string? File,
    string? Option,
    string? DisableOption,
    int? Bytes,
    string Notes)
{
    private const string Rule =
        "<write dir>\\highscores\\<game id>.bin; <write dir> is --write-dir, else %LOCALAPPDATA%\\ace";

    /// <summary>The high-score information of one game (by its identifier).</summary>
    public static HighScoreInfo For(string gameId) => gameId switch
    {
        "cliff" => new HighScoreInfo(
            true, "ram-table",
            "highscores\\cliff.bin (<write dir>\\highscores\\<game id>.bin; <write dir> is --write-dir, else %LOCALAPPDATA%\\ace)",
            "--nvram-file", "--no-save-scores", 80,
            "The all-time \"Highest Scores\" table (10 entries) is put back into the program's "
            + "RAM at start-up and written when it changes (at the latest two seconds after a new entry is "
            + "complete, and at exit). The \"High Scores Today\" table is not kept. The same file for the 24p "
            + "and 30i discs and for every DIP setting."),
        "cobra" => new HighScoreInfo(
            true, "ram-table",
            "highscores\\cobra.bin (<write dir>\\highscores\\<game id>.bin; <write dir> is --write-dir, else %LOCALAPPDATA%\\ace)",
            "--nvram-file", "--no-save-scores", 50,
            "The \"BEST5 PLAYERS\" table (5 entries) is put back into the program's RAM at start-up and "
            + "written when it changes (at the latest two seconds after it changed, and at exit). The same "
            + "file for every DIP setting."),
        "firefox" => new HighScoreInfo(
            true, "nvram",
            "highscores\\firefox.bin (<write dir>\\highscores\\<game id>.bin; <write dir> is --write-dir, else %LOCALAPPDATA%\\ace); an older firefox.nvr in <write dir> is read when firefox.bin does not exist",
            "--nvram-file", "--no-save-scores", 256,
            "The program's 256-byte non-volatile RAM (high scores, bookkeeping and the two switch "
            + "bytes it keeps there) is loaded at power-on and written when it changes (at the latest two "
            + "seconds later) and at exit."),
        "singe" => new HighScoreInfo(
            true, "script-files",
            "saved\\<script file name without .singe>\\ under %LOCALAPPDATA%\\ace", null, null, null,
            "The script itself keeps its scores, in the files it writes (for example its .cfg file). "
            + "ace redirects those writes to %LOCALAPPDATA%\\ace\\saved\\<script name>\\ and reads that copy first; "
            + "the game's own folder is never written (unless --allow-game-writes). With --write-dir <dir> a Singe game writes straight "
            + "into <dir> (no saved\\<script name> below it), so give each Singe game its own folder."),
        _ => new HighScoreInfo(
            false, "none", null, null, null, null,
            "No high-score table in the original: the LED shows only the current scores of the "
                + "two players. Nothing is kept between runs."),
    };

    /// <summary>The object for this game in the catalog (a "highScores" member).</summary>
    public void Write(Utf8JsonWriter w)
    {
        // This writes a named member, so the caller must have an object open; the writer's
        // validation throws otherwise.
        w.WriteStartObject("highScores");
        // Supported is false only in the default entry, which covers every id not matched in For,
        // unknown ones included.
        w.WriteBoolean("supported", Supported);
        // Kind is one of "ram-table", "nvram", "script-files" or "none", as set in For.
        w.WriteString("kind", Kind);
        // Missing values are written as null instead of being left out, so every game's object has
        // the same seven members.
        if (File is not null) w.WriteString("file", File); else w.WriteNull("file");
        // fileOption and disableOption are null for singe, whose scores live in the files its
        // script writes.
        if (Option is not null) w.WriteString("fileOption", Option); else w.WriteNull("fileOption");
        if (DisableOption is not null) w.WriteString("disableOption", DisableOption); else w.WriteNull("disableOption");
        // Bytes is set only for cliff, cobra and firefox (80, 50 and 256); singe and the default
        // entry write null.
        if (Bytes is { } bytes) w.WriteNumber("bytes", bytes); else w.WriteNull("bytes");
        w.WriteString("notes", Notes);
        w.WriteEndObject();
    }
}
