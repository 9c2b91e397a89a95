using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Ace.Core.Emulator;

namespace Ace.Core.Play;

/// <summary>
/// Runs one ace process for the player and waits for it: the window shows once ace writes <c>ace-ready</c>, and
/// the settings the player changed inside the game come back on the line ace writes at exit.
/// </summary>
public sealed class PlaySession(EmulatorLocation ace)
{
    /// <summary>The line ace writes once its first picture is on screen.</summary>
    public const string ReadyLine = "ace-ready";

    /// <summary>The start of the line ace writes at exit, followed by a JSON object of the changed settings.</summary>
    public const string SettingsLine = "ace-settings";

    /// <summary>
    /// How long ace may take to show its first picture before it is stopped; zero waits for as long as it runs
    /// (a run with no window, such as building a timing table).
    /// </summary>
    public TimeSpan WindowTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Starts ace with <paramref name="args"/>, without a shell, and returns when it has ended. <paramref
    /// name="onWindow"/> is called once, on a pool thread, when the game's window has its first picture.
    /// Cancelling stops ace.
    /// </summary>
    public async Task<PlayResult> RunAsync(IReadOnlyList<string> args, Action onWindow, CancellationToken token)
    {
        var startInfo = new ProcessStartInfo(ace.AceExe, ArgvQuote.Join(args))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = ace.Folder
        };
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var stderr = new StringBuilder();
        PlayerChoices? chosen = null;
        Process process;
        try
        {
            process = new Process { StartInfo = startInfo };
            // Both streams are read as they come, so neither pipe fills and stalls the game.
            process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (stderr) stderr.AppendLine(e.Data); };
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is not { } line) return;
                if (line.Trim() == ReadyLine) ready.TrySetResult();
                else if (line.StartsWith(SettingsLine + " ", StringComparison.Ordinal)) chosen = ReadChoices(line[(SettingsLine.Length + 1)..]) ?? chosen;
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            // -1 stands for "never ran".
            return new PlayResult(-1, "", false, false, "Couldn't start ace: " + ex.Message);
        }

        using (process)
        using (token.Register(() => stopped.TrySetResult()))
        {
            // Waiting for the exit also waits for both streams to reach their end, so the settings line is read.
            var exited = process.WaitForExitAsync(CancellationToken.None);
            var timeout = WindowTimeout > TimeSpan.Zero ? Task.Delay(WindowTimeout) : Task.Delay(Timeout.Infinite);
            var first = await Task.WhenAny(ready.Task, exited, stopped.Task, timeout);
            if (first == ready.Task)
            {
                onWindow();
                first = await Task.WhenAny(exited, stopped.Task);
            }
            // A game that showed nothing in time, or that the player gave up on, is stopped with what it started.
            if (first != exited)
            {
                try { process.Kill(entireProcessTree: true); }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
            }
            await exited;

            var errText = stderr.ToString().Trim();
            var cancelled = first == stopped.Task;
            string? message = cancelled ? null
                : first == timeout ? $"ace showed no picture within {WindowTimeout.TotalSeconds:0} seconds, so it was stopped."
                : process.ExitCode == 0 ? null
                // The last line ace wrote says what stopped it; with none, the exit code does.
                : errText.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0)
                  ?? $"ace stopped with exit code {process.ExitCode}.";
            return new PlayResult(process.ExitCode, errText, ready.Task.IsCompleted, cancelled, message, chosen);
        }
    }

    /// <summary>The settings line's object: <c>volume</c> (1 is full) and <c>fullscreen</c>, each only when changed.</summary>
    private static PlayerChoices? ReadChoices(string json)
    {
        try
        {
            var o = Json.ParseObject(json);
            var volume = o.TryGetValue("volume", out var v) && v is int or long or double
                ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : (double?)null;
            var fullScreen = o.TryGetValue("fullscreen", out var f) ? f as bool? : null;
            return new PlayerChoices(volume, fullScreen);
        }
        catch (ArgumentException)
        {
            // A line that cannot be read changes nothing.
            return null;
        }
    }
}
