using System.Diagnostics;

namespace TestKit;

/// <summary>
/// Runs the built <c>ace</c> as a user does and captures what it printed and its exit code. The
/// program is looked for beside the test (a test project that references the ace project gets
/// it copied there). With a window, it runs under <c>xvfb-run -a</c> with SDL's dummy audio
/// driver; Debian's Lua 5.1 is handed over through <c>RENNOREX_LUA51</c> in every run.
/// </summary>
public static class AceRunner
{
    /// <summary>What one run of ace gave.</summary>
    public sealed record Result(int ExitCode, string Stdout, string Stderr);

    /// <summary>The path of Debian's Lua 5.1 library, or null when it is not installed.</summary>
    public static string? Lua51 { get; } = Directory.Exists("/usr/lib")
        ? Directory.EnumerateDirectories("/usr/lib").Select(d => Path.Combine(d, "liblua5.1.so.0")).FirstOrDefault(File.Exists)
        : null;

    /// <summary>The ace program beside the test: the native launcher when there is one, else ace.dll.</summary>
    public static string Program
    {
        get
        {
            var host = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ace.exe" : "ace");
            return File.Exists(host) ? host : Path.Combine(AppContext.BaseDirectory, "ace.dll");
        }
    }

    /// <summary>
    /// Runs ace with <paramref name="args" />; <paramref name="window" /> puts it under a virtual
    /// display; <paramref name="environment" /> adds variables (ACE_DEBUG_WAV, say). The process is
    /// killed after <paramref name="timeoutSeconds" />.
    /// </summary>
    public static Result Run(IEnumerable<string> args, bool window = false, int timeoutSeconds = 60,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // xvfb-run -a, then dotnet where there is only ace.dll, then ace and its arguments.
        var command = new List<string>();
        if (window) command.AddRange(["xvfb-run", "-a"]);
        if (Program.EndsWith(".dll", StringComparison.Ordinal)) command.Add("dotnet");
        command.Add(Program);
        command.AddRange(args);
        start.FileName = command[0];
        foreach (var a in command.Skip(1)) start.ArgumentList.Add(a);
        start.Environment["SDL_AUDIO_DRIVER"] = "dummy";
        if (Lua51 != null) start.Environment["RENNOREX_LUA51"] = Lua51;
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            start.Environment[name] = value;

        using var process = Process.Start(start)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeoutSeconds * 1000))
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }
        return new Result(process.ExitCode, stdout.Result, stderr.Result);
    }
}
