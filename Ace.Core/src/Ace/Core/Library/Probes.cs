using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Ace.Core.Emulator;
using Ace.Core.Play;
using Ace.Core.Settings;
using IOPath = System.IO.Path;
using PFile = System.IO.File;
using IODirectory = System.IO.Directory;

namespace Ace.Core.Library;

/// <summary>
/// What ace said about a disc.
/// </summary>
public sealed record ProbeResult(
    int ExitCode,
    string Stderr,
    IReadOnlyList<DiscWarning> Warnings,
    IReadOnlyList<string>? CalibrateArgs = null)
{
    public bool Ok => ExitCode == 0;
    /// <summary>
    /// Only entries whose severity is exactly "warning" are shown; "info" and others never are.
    /// This is null when there is none.
    /// </summary>
    public string? ShownWarning => Warnings.FirstOrDefault(w => w.Severity == "warning")?.Text;
}

/// <summary>Asks the calibration tool about a game, by running it the way the player would.</summary>
public sealed class DiscProbe(
    EmulatorLocation ace, AppPaths paths, Func<AceSettings> settings,
    Func<PlayTarget, string?>? bindings = null) : IDiscProbe
{
    public async Task<ProbeResult> CheckAsync(PlayTarget target)
    {
        // One settings read supplies both the per-game entry and the global settings, so the two
        // agree.
        var snapshot = settings();
        snapshot.Games.TryGetValue(target.SettingsKey, out var mine);
        var args = CommandBuilder.Build(target, mine, snapshot, paths,
            dryRun: true, json: true, bindings: bindings?.Invoke(target));
        var startInfo = new ProcessStartInfo(ace.AceExe, ArgvQuote.Join(args)) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = ace.Folder
        };
        try
        {
            using var process = Process.Start(startInfo)!;
            // Read both at once, so a flood on one cannot fill its pipe.
            var stderr = process.StandardError.ReadToEndAsync();
            var stdout = await process.StandardOutput.ReadToEndAsync();
            var errText = await stderr;
            // Both streams are at their end by now; this waits for the exit so ExitCode can be
            // read.
            process.WaitForExit();
            var (warnings, calibrateArgs) = ReadReport(stdout);
            return new(process.ExitCode, errText.Trim(), warnings, calibrateArgs);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            // -1 stands for "never ran", so Ok is false. Exceptions other than these two
            // propagate.
            return new(-1, "Couldn't start ace: " + ex.Message, Array.Empty<DiscWarning>());
        }
    }

    // ace prints one JSON object: the warnings and, when the timing table is missing,
    // the arguments that would build it.
    private static (IReadOnlyList<DiscWarning> Warnings, IReadOnlyList<string>? CalibrateArgs)
        ReadReport(string stdout)
    {
        var empty = (Array.Empty<DiscWarning>(), (IReadOnlyList<string>?)null);
        // Output that is not a JSON object, including empty output, yields no warnings and no
        // calibration arguments.
        if (!stdout.TrimStart().StartsWith("{", StringComparison.Ordinal)) return empty;
        try
        {
            var report = Json.ParseObject(stdout);
            // Non-object entries are skipped. A missing severity becomes "info", so that entry
            // never becomes ShownWarning.
            var warnings = report.TryGetValue("warnings", out var raw) && raw is object[] items
                ? items.OfType<Dictionary<string, object?>>()
                    .Select(x => new DiscWarning(
                        JsonDictionary.Get(x, "code") ?? "",
                        JsonDictionary.Get(x, "severity") ?? "info",
                        JsonDictionary.Get(x, "text") ?? ""))
                    .ToList()
                : new List<DiscWarning>();
            IReadOnlyList<string>? calibrate = null;
            // Arguments are returned only when status is exactly "missing" and buildArgs is an
            // array. Non-string elements are dropped.
            if (report.TryGetValue("timingTable", out var t) && t is Dictionary<string, object?> table
                && JsonDictionary.Get(table, "status") == "missing"
                && table.TryGetValue("buildArgs", out var b) && b is object[] args)
            {
                calibrate = args.OfType<string>().ToList();
            }
            return (warnings, calibrate);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidCastException or InvalidOperationException)
        {
            // A report that fails in these ways reads the same as an empty one.
            return empty;
        }
    }
}

/// <summary>Dictionary access for what ReadReport reads out of it.</summary>
internal static class JsonDictionary
{
    /// <summary>
    /// A value that is not a string reads as null, the same as a missing key.
    /// </summary>
    public static string? Get(this Dictionary<string, object?> d, string key)
        => d.TryGetValue(key, out var v) ? v as string : null;
}

/// <summary>One finding of <c>ace ... --dry-run --json</c>, as it writes its <c>warnings</c>.</summary>
/// <param name="Code">The finding's code, such as "index-missing".</param>
/// <param name="Severity">"warning" or "info".</param>
/// <param name="Text">The words shown to the player.</param>
public sealed record DiscWarning(string Code, string Severity, string Text);

/// <summary>One disc as the probe identified it.</summary>
public sealed record ProbeMatch(string GameId, string? Label);

/// <summary>
/// Remembers probe answers per game key, optionally kept in a cache file.
/// </summary>
public sealed class AceProbe
{
    private readonly EmulatorLocation _ace;
    private bool _unavailable;
    private readonly string? _cacheFile;
    public AceProbe(EmulatorLocation ace, string? cacheFile = null)
    {
        _ace = ace;
        _cacheFile = cacheFile;
        if (cacheFile == null || !PFile.Exists(cacheFile)) return;
        try
        {
            // Field initializers run before the constructor body, so _known is ready here although
            // it is declared below.
            foreach (var line in PFile.ReadAllLines(cacheFile))
            {
                var f = line.Split('\t');
                // Lines without exactly four tab-separated fields or valid ticks are skipped. A
                // later line with the same key, ignoring case, replaces an earlier one. An empty
                // third field means asked with no match.
                if (f.Length == 4 && long.TryParse(f[1], out var t))
                    _known[f[0]] = (new DateTime(t, DateTimeKind.Utc),
                        f[2].Length == 0 ? null : new ProbeMatch(f[2], f[3].Length == 0 ? null : f[3]));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A cache that cannot be read is one less cache.
        }
    }
    // Per key: when it was asked and what matched.
    private readonly Dictionary<string, (DateTime At, ProbeMatch? Match)> _known = new(StringComparer.OrdinalIgnoreCase);

    private void SaveCache()
    {
        if (_cacheFile == null) return;
        try
        {
            IODirectory.CreateDirectory(IOPath.GetDirectoryName(_cacheFile)!);
            // Tab-separated key, UTC ticks, game id and label. A null match or label writes empty
            // fields, which the constructor reads back as null. None of these may contain a tab or
            // line break, or the line won't read back.
            PFile.WriteAllLines(_cacheFile, _known.Select(k =>
                $"{k.Key}\t{k.Value.At.Ticks}\t{k.Value.Match?.GameId}\t{k.Value.Match?.Label}"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A cache that cannot be written is one that is asked again.
        }
    }

    /// <summary>
    /// The game a ROM disc's frame file holds, as <c>ace probe --json</c> recognises it from the video; null when
    /// ace names no game or could not be asked. Answers are kept until the frame file changes.
    /// </summary>
    public ProbeMatch? Identify(string frameFile)
    {
        var key = IOPath.GetFullPath(frameFile);
        if (Cached(key, frameFile) is { } known) return known.Match;
        if (Ask(["probe", "--framefile", frameFile, "--json", "--scan"]) is not { } answer) return null;
        ProbeMatch? match;
        try
        {
            // The video alone decides: a match with no game id is no match.
            match = Json.ParseObject(answer).TryGetValue("match", out var m) && m is Dictionary<string, object?> found
                    && found.Get("gameId") is { } id
                ? new ProbeMatch(id, found.Get("label")) : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        Remember(key, match);
        return match;
    }

    /// <summary>
    /// Whether ace knows the disc a Singe script plays (<c>ace probe --script --framefile --json</c>); null when it
    /// could not be asked or its answer could not be read, which is not remembered.
    /// </summary>
    public bool? IsKnownSinge(string script, string frameFile)
    {
        var key = "singe:" + IOPath.GetFullPath(script) + "|" + IOPath.GetFullPath(frameFile);
        if (Cached(key, script, frameFile) is { } known) return known.Match is not null;
        if (Ask(["probe", "--script", script, "--framefile", frameFile, "--json", "--scan"]) is not { } answer
            || ParseSingeAnswer(answer) is not { } isKnown)
            return null;
        Remember(key, isKnown ? new ProbeMatch("singe", null) : null);
        return isKnown;
    }

    /// <summary>A remembered answer, while it is newer than every file it was about.</summary>
    private (DateTime At, ProbeMatch? Match)? Cached(string key, params string[] files)
    {
        lock (_known)
            return _known.TryGetValue(key, out var k) && files.All(f => PFile.GetLastWriteTimeUtc(f) <= k.At) ? k : null;
    }

    private void Remember(string key, ProbeMatch? match)
    {
        lock (_known)
        {
            _known[key] = (DateTime.UtcNow, match);
            SaveCache();
        }
    }

    /// <summary>Runs ace and returns what it printed, or null when it failed; an ace that cannot start is not asked again.</summary>
    private string? Ask(string[] args)
    {
        if (_unavailable) return null;
        var startInfo = new ProcessStartInfo(_ace.AceExe, ArgvQuote.Join(args))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = _ace.Folder
        };
        try
        {
            using var process = Process.Start(startInfo)!;
            // Read both at once, so a flood on one cannot fill its pipe.
            var stderr = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEnd();
            stderr.Wait();
            process.WaitForExit();
            return process.ExitCode == 0 ? stdout : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            _unavailable = true;
            return null;
        }
    }

    public static bool? ParseSingeAnswer(string json)
    {
        try
        {
            if (!Json.ParseObject(json).TryGetValue("match", out var m) || m is not Dictionary<string, object?> match)
                return null;
            // Null means no readable match object, true means knownDisc is a string, and false
            // means any other value.
            return match.Get("knownDisc") != null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidCastException or InvalidOperationException)
        {
            return null;
        }
    }
}
