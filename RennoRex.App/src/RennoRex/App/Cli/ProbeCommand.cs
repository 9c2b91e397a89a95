/*
 * Parses and runs 'ace probe', which reports what a disc file is without starting a game. Parse
 * walks the argument list into a ProbeOptions, or returns a help or error ParseResult. Run reads
 * the disc facts behind the frame file and collects findings, which are warnings and notes. Unless
 * a script is given, it also recognises the game from the video header, the picture count and
 * hints taken from the file names. With a script it works out the Singe folder details instead,
 * then hands facts, recognition, Singe details and findings to Json or Text to build the report.
 */
using System.Text;
using System.Text.Json;
using RennoRex.App.Disc;
using RennoRex.Video;

namespace RennoRex.App.Cli;

/// <summary>
/// The parsed and validated arguments of 'ace probe'.
/// </summary>
public sealed class ProbeOptions
{
  /// <summary>The disc's .txt frame file, when one was given ( --framefile ).</summary>
  public string? FrameFile { get; set; }

  /// <summary>The .singe script, when one was given ( --script ). Selects the Singe path.</summary>
  public string? Script { get; set; }

  /// <summary>Print the JSON report instead of the text report ( --json ).</summary>
  public bool Json { get; set; }

  /// <summary>Count the file's pictures by reading the whole video ( --scan ).</summary>
  public bool Scan { get; set; }

  /// <summary>Where the frame-index cache lives ( --write-dir ); the default when null.</summary>
  public string? WriteDirectory { get; set; }
}

/// <summary>
/// ace probe: says what a disc file is — which game it is from the video file alone, or what a Singe package needs —
/// before anything runs.
/// </summary>
public static class ProbeCommand
{
  /// <summary>The command's usage line.</summary>
  public const string UsageLine = "ace probe [--script <file.singe>] --framefile <file.txt> [--json] [--scan] [--write-dir <dir>]";

  /// <summary>Parses 'ace probe' and its options.</summary>
  public static ParseResult Parse(IReadOnlyList<string> args)
  {
    var p = new ProbeOptions();
    // Reading starts at index 1, so the first entry is never treated as an option.
    int i = 1;
    while (i < args.Count)
    {
      string name = args[i];
      string? inline = null;
      // Only "--name=value" is split: "--framefile=disc.txt" gives name "--framefile" and inline
      // "disc.txt", while "-h=x" stays whole and falls to the unknown-option error.
      int eq = name.IndexOf('=');
      if (name.StartsWith("--") && eq > 0)
      {
        inline = name[(eq + 1)..];
        name = name[..eq];
      }
      // Names match case-insensitively, but error messages quote the name as typed.
      switch (name.ToLowerInvariant())
      {
        // Flags take no value, so an inline value is ignored: "--json=false" still sets Json to
        // true.
        case "--json":
          p.Json = true;
          break;
        case "--scan":
          p.Scan = true;
          break;
        case "--framefile":
          // A missing value (TakeValue gives null at the end of the list) and an empty inline
          // value ("--framefile=") both become "" and fail the same way; a repeated option
          // overwrites the earlier one.
          p.FrameFile = TakeValue(name, args, ref i, inline) ?? "";
          if (p.FrameFile.Length == 0)
          {
            return Fail("Option --framefile needs a value.");
          }
          break;
        case "--script":
          p.Script = TakeValue(name, args, ref i, inline) ?? "";
          if (p.Script.Length == 0)
          {
            return Fail("Option --script needs a value.");
          }
          break;
        case "--write-dir":
          p.WriteDirectory = TakeValue(name, args, ref i, inline) ?? "";
          if (p.WriteDirectory.Length == 0)
          {
            return Fail("Option --write-dir needs a value.");
          }
          break;
        case "--help" or "-h":
          // Help returns at once and later arguments are not examined; options before it were
          // already accepted or had failed.
          return new ParseResult { ShowHelp = true };
        default:
          return Fail("Unknown option '" + name + "' for 'ace probe'. Usage: " + UsageLine);
      }
      // This moves past the option itself; TakeValue has already stepped over a separate value.
      i++;
    }
    // Either option alone passes here, so --script without --framefile reaches Run with no frame
    // file.
    if (p.FrameFile is null && p.Script is null)
    {
      return Fail("'ace probe' needs --framefile (a ROM game disc) or --script and --framefile (a Singe package). Usage: " + UsageLine);
    }
    return new ParseResult { Probe = p };
  }

  private static ParseResult Fail(string message)
  {
    return new ParseResult { Error = message };
  }

  /// <summary>Probes a disc and prints the report as text or JSON.</summary>
  public static int Run(ProbeOptions p, TextWriter stdout, TextWriter stderr)
  {
    var findings = new List<Finding>();
    string? resolvedScript = null;
    // Singe mode is chosen only by the presence of --script.
    bool singe = p.Script is not null;
    if (singe)
    {
      // The full path is what the error message, SingeProbe's folder walk and the report all use.
      resolvedScript = Path.GetFullPath(p.Script!);
      if (!File.Exists(resolvedScript))
      {
        stderr.WriteLine("Script not found: " + resolvedScript);
        return ExitCodes.MissingFiles;
      }
    }

    DiscFacts? facts = null;
    Recognition? rec = null;
    if (p.FrameFile is not null)
    {
      facts = DiscFactsReader.Read(p.FrameFile, p.WriteDirectory, p.Scan);
      // Any reading problem stops the probe: each message goes to stderr and no report is printed.
      if (facts.Problems.Count > 0)
      {
        foreach (string m in facts.Problems)
        {
          stderr.WriteLine("Error: " + m);
        }
        return ExitCodes.MissingFiles;
      }
      var loc = facts.Location;
      // A missing header and an unsupported header are separate warnings; only one of the two can
      // be raised.
      if (facts.Header is null)
      {
        findings.Add(new Finding("video-header-unreadable", "warning",
            "The video does not start with an MPEG-2 sequence header, so it cannot be recognised."));
      }
      else if (facts.Header.UnsupportedReason is { } bad)
      {
        findings.Add(new Finding("video-format-unsupported", "warning", bad));
      }
      // The index is reported missing only when there is neither a .dat beside the video nor a
      // cached one.
      if (loc.IndexPath is null && facts.CachedIndexPath is null)
      {
        findings.Add(new Finding("index-missing", "info",
            "No index (.dat) next to the video and none cached: the picture count is unknown (use --scan to count) and the first start scans the whole video once."));
      }
      if (loc.AudioPath is null)
      {
        findings.Add(new Finding("audio-missing", "info", "No audio (.ogg) next to the video: the game is silent."));
      }

      // Singe mode uses no name hints, because the script rather than the file names decides the
      // game.
      var hints = singe
        ? new List<NameHint>()
        : DiscRecognizer.HintsFromNames(new string?[] { facts.FrameFilePath, loc.VideoPath }).ToList()!;
      rec = DiscRecognizer.Recognize(facts.Header, facts.Pictures, singe ? Array.Empty<NameHint>() : hints);
      if (!singe)
      {
        var best = rec.Best;
        if (best.GameId is not null)
        {
          // Supported is a nullable bool, so an unknown support state (null) raises no warning.
          if (best.Supported == false)
          {
            findings.Add(new Finding("video-unsupported-variant", "warning", UnsupportedText(best, facts)));
          }
          // The mismatch note needs at least one hint with a game id, and none of those ids may
          // equal the best match; hints for games A and B with a best match of C gives "The names
          // suggest A / B, but the video looks like C".
          var conflictIds = hints.Where(h => h.GameId is not null).Select(h => h.GameId!).Distinct().ToList();
          if (conflictIds.Count > 0 && !conflictIds.Contains(best.GameId!))
          {
            findings.Add(new Finding("name-video-mismatch", "info",
                "The names suggest " + string.Join(" / ", hints.Where(h => h.GameId is not null).Select(h => h.Title)) + ", but the video looks like " + best.Label + "."));
          }
        }
        else if (facts.Header is not null)
        {
          findings.Add(new Finding("video-unrecognized", "info", best.Reason));
        }
        // A hint without a game id names a game that ace has no support for, and each such hint
        // becomes a warning.
        foreach (NameHint unknown in hints.Where(h => h.GameId is null))
        {
          findings.Add(new Finding("name-suggests-unsupported-game", "warning",
              "The names suggest " + unknown.Title + "; " + unknown.Evidence + "."));
        }
      }
    }

    // SingeProbe runs even when no frame file was given; facts is then null and no known disc can
    // be matched.
    SingeInfo? sg = singe ? SingeProbe(resolvedScript!, facts) : null;
    string report = p.Json ? Json(p, facts, rec, sg, findings) : Text(p, facts, rec, sg, findings);
    stdout.Write(report);
    // The report always ends with a newline, whichever renderer built it.
    if (!report.EndsWith('\n'))
    {
      stdout.WriteLine();
    }
    return ExitCodes.Ok;
  }

  /// <summary>
  /// Looks up the known fingerprint for the best game and variant and prefers its mapping warning.
  /// Otherwise it uses a generic text, for example "720x480, 29.97 fps", which requires
  /// facts.Header to be present.
  /// </summary>
  private static string UnsupportedText(DiscCandidate best, DiscFacts facts)
  {
    var fp = DiscRecognizer.Known.FirstOrDefault(k => k.GameId == best.GameId && k.VariantId == best.VariantId);
    string? mapping = fp is null ? null : VariantCheck.MapFor(fp.GameId, fp.Info, null, null, null, "")?.Warning;
    return mapping ?? $"This video ({facts.Header!.Width}x{facts.Header.Height}, {facts.Header.FrameRate.ToDouble():0.###} fps) is not a file the frame mapping was measured on; scenes may start at the wrong picture.";
  }

  /// <summary>
  /// The values SingeProbe works out for a script, which both renderers read.
  /// </summary>
  private sealed record SingeInfo(
      string Script, string ScriptName, string ScriptFolderName, string SuggestedId, string Root, bool RootFound, string? KnownDisc);

  /// <summary>
  /// Turns a script's folder name into a game id: lower case, every run of other characters becomes one '-'
  /// ("dle_21_lair_hd" → "dle-21-lair-hd"); falls back to "game" when nothing is left.
  /// </summary>
  public static string Slug(string name)
  {
    // "Dragon's Lair II" becomes "dragon-s-lair-ii"; the trim turns "__x__" into "x", and
    // non-ASCII letters count as other characters, so "café" becomes "caf".
    string slug = System.Text.RegularExpressions.Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
    return slug.Length == 0 ? "game" : slug;
  }

  private static SingeInfo SingeProbe(string script, DiscFacts? facts)
  {
    string dir = Path.GetDirectoryName(script) ?? ".";
    // The suggested id and the reported folder name both come from the folder that holds the
    // script.
    string name = new DirectoryInfo(dir).Name;

    string root = Engine.DeriveRoot(script);
    bool rootFound = false;
    // Walks from the script's folder up to the filesystem root and stops at the first folder named
    // "singe" (any case) that has a parent; a "singe" folder at the very top of the tree does not
    // count.
    for (var d = new DirectoryInfo(dir); d is not null && !rootFound; d = d.Parent)
    {
      rootFound = d.Name.Equals("singe", StringComparison.OrdinalIgnoreCase) && d.Parent is not null;
    }

    // A singe script plays on any disc it ships for; the video can still say it is one of the shipped ones.
    string? known = null;
    // A known disc can be matched only when both the header and the picture count are known.
    if (facts?.Header is { } h && facts.Pictures is { } pic)
    {
      foreach ((string gameId, int w, int height, var rate, int count) in DiscRecognizer.KnownSinge)
      {
        // Width and height must be equal, the frame rates may differ by less than 0.02 fps, and
        // CountMatches judges the picture count; no loop breaks, so the last matching entry wins.
        if (h.Width == w && h.Height == height && Math.Abs(h.FrameRate.ToDouble() - rate.ToDouble()) < 0.02
            && DiscRecognizer.CountMatches(pic, count))
        {
          known = gameId;
        }
      }
    }
    return new SingeInfo(script, Path.GetFileNameWithoutExtension(script), name, Slug(name), root, rootFound, known);
  }

  private static string Json(ProbeOptions p, DiscFacts? facts, Recognition? rec, SingeInfo? sg, List<Finding> findings)
  {
    return JsonOut.Build(w =>
    {
      w.WriteStartObject();
      // This output always has schema version 1 and "ok" true, because failures return before any
      // report is built.
      w.WriteNumber("schemaVersion", 1);
      w.WriteBoolean("ok", true);
      w.WriteString("kind", sg is not null ? "singe" : "rom-disc");
      w.WriteStartObject("files");
      JsonOut.NullableString(w, "script", sg?.Script);
      JsonOut.NullableString(w, "frameFile", facts?.FrameFilePath);
      JsonOut.NullableString(w, "video", facts?.Location?.VideoPath);
      JsonOut.NullableString(w, "index", facts?.Location?.IndexPath);
      JsonOut.NullableString(w, "indexCache", facts?.CachedIndexPath);
      JsonOut.NullableString(w, "audio", facts?.Location?.AudioPath);
      w.WriteEndObject();
      // With no frame file, facts is null and the byte count is written as 0.
      JsonOut.Video(w, "video", facts?.Header, facts?.Pictures, facts?.PicturesSource, facts?.VideoBytes ?? 0);
      if (sg is not null)
      {
        // In Singe mode the match block is fixed and says only which known disc, if any, the video
        // resembles.
        w.WriteStartObject("match");
        w.WriteString("gameId", "singe");
        w.WriteNull("variant");
        w.WriteString("label", "Singe package");
        w.WriteString("confidence", "high");
        w.WriteBoolean("supported", true);
        w.WriteString("reason", "a script was given: the script decides what the disc is, ace has no game id for it");
        JsonOut.NullableString(w, "knownDisc", sg.KnownDisc);
        w.WriteEndObject();
        w.WriteStartObject("singe");
        w.WriteString("script", sg.Script);
        w.WriteString("scriptName", sg.ScriptName);
        w.WriteString("scriptFolder", sg.ScriptFolderName);
        w.WriteString("suggestedId", sg.SuggestedId);
        w.WriteString("root", sg.Root);
        w.WriteBoolean("rootFound", sg.RootFound);
        w.WriteString("commandTemplate", "ace singe --script <file.singe> --framefile <file.txt> [options]");
        w.WriteEndObject();
      }
      else if (rec is not null)
      {
        var best = rec.Best;
        w.WriteStartObject("match");
        JsonOut.NullableString(w, "gameId", best.GameId);
        JsonOut.NullableString(w, "variant", best.VariantId);
        w.WriteString("label", best.Label);
        if (best.GameId is not null)
        {
          // The title comes from the game catalog when the id is listed, otherwise from the
          // candidate label.
          w.WriteString("title", GameCatalog.Find(best.GameId)?.Title ?? best.Label);
        }
        else
        {
          w.WriteNull("title");
        }
        w.WriteString("confidence", best.Confidence);
        w.WriteNumber("score", best.Score);
        if (best.Supported is { } sup)
        {
          w.WriteBoolean("supported", sup);
        }
        else
        {
          w.WriteNull("supported");
        }
        w.WriteBoolean("ambiguous", rec.Ambiguous);
        w.WriteString("reason", best.Reason);
        if (best.GameId is not null)
        {
          // This assumes every recognised game id has an entry in the catalog.
          w.WriteString("commandTemplate", GameCatalog.Find(best.GameId)!.UsageLine);
        }
        else
        {
          w.WriteNull("commandTemplate");
        }
        w.WriteEndObject();
        w.WriteStartArray("candidates");
        foreach (DiscCandidate c in rec.Candidates)
        {
          w.WriteStartObject();
          JsonOut.NullableString(w, "gameId", c.GameId);
          JsonOut.NullableString(w, "variant", c.VariantId);
          w.WriteString("label", c.Label);
          w.WriteString("confidence", c.Confidence);
          w.WriteNumber("score", c.Score);
          if (c.Supported is { } csup)
          {
            w.WriteBoolean("supported", csup);
          }
          else
          {
            w.WriteNull("supported");
          }
          w.WriteString("reason", c.Reason);
          w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("nameHints");
        foreach (NameHint hint in rec.Hints)
        {
          w.WriteStartObject();
          JsonOut.NullableString(w, "gameId", hint.GameId);
          w.WriteString("title", hint.Title);
          w.WriteString("evidence", hint.Evidence);
          w.WriteEndObject();
        }
        w.WriteEndArray();
      }
      // Findings of every severity, notes included, are written under the "warnings" key.
      JsonOut.Findings(w, "warnings", findings);
      w.WriteEndObject();
    });
  }

  private static string Text(ProbeOptions p, DiscFacts? facts, Recognition? rec, SingeInfo? sg, List<Finding> findings)
  {
    var sb = new StringBuilder();
    // Invariant culture keeps the picture line using '.' as the decimal separator, as in "29.97".
    var inv = System.Globalization.CultureInfo.InvariantCulture;
    if (sg is not null)
    {
      sb.AppendLine($"script: {sg.Script}");
      sb.AppendLine($"script folder: {sg.ScriptFolderName} (suggested game id: {sg.SuggestedId})");
      // The missing-folder note is added only when the walk in SingeProbe found no 'singe' folder.
      sb.AppendLine($"root folder: {sg.Root}" + (sg.RootFound ? "" : " (no 'singe' folder above the script; the script's own folder is used)"));
    }
    if (facts is not null)
    {
      sb.AppendLine($"frame file: {facts.FrameFilePath}");
      // This assumes Location is set whenever facts were read.
      sb.AppendLine($"video: {facts.Location!.VideoPath}");
      // A sidecar index is shown ahead of a cached one.
      sb.AppendLine($"index: {facts.Location.IndexPath ?? facts.CachedIndexPath ?? "none"}");
      sb.AppendLine($"audio: {facts.Location.AudioPath ?? "none"}");
      if (facts.Header is { } h)
      {
        sb.AppendLine(string.Create(inv, $"picture: {h.Width}x{h.Height}, {h.FrameRate.ToDouble():0.###} fps, aspect {h.DisplayAspectRatio.Num}:{h.DisplayAspectRatio.Den}, {(h.ProgressiveSequence ? "progressive" : "interlaced")}, pictures {(facts.Pictures is { } pc ? pc.ToString(inv) : "unknown")}{(facts.PicturesSource is { } ps ? " (" + ps + ")" : "")}"));
      }
      else
      {
        sb.AppendLine("picture: unreadable (not an MPEG-2 elementary stream)");
      }
    }
    if (sg is not null)
    {
      sb.AppendLine("game: singe (the script decides what the disc is)" + (sg.KnownDisc is not null ? "; the video looks like the " + sg.KnownDisc : ""));
    }
    else if (rec is not null)
    {
      var best = rec.Best;
      sb.AppendLine($"game: {best.GameId ?? "unknown"}{(best.VariantId is not null ? " / " + best.VariantId : "")} - {best.Label}");
      // Supported has three states: "yes", "NO" when false, and "unknown" when null.
      sb.AppendLine($"confidence: {best.Confidence}; supported: {(best.Supported is { } sup ? (sup ? "yes" : "NO") : "unknown")}");
      sb.AppendLine($"because: {best.Reason}");
      if (rec.Hints.Count > 0)
      {
        sb.AppendLine("names: " + string.Join("; ", rec.Hints.Select(h => h.Title + " (" + h.Evidence + ")")));
      }
    }
    foreach (Finding f in findings)
    {
      // Every severity other than "warning" is printed as "note".
      sb.AppendLine($"{(f.Severity == "warning" ? "warning" : "note")}: {f.Code}: {f.Text}");
    }
    return sb.ToString();
  }

  /// <summary>
  /// An inline value wins. Otherwise the next argument is consumed and i advances past it, even
  /// when that argument looks like an option, so "--framefile --json" takes "--json" as the file.
  /// It returns null when no argument follows.
  /// </summary>
  private static string? TakeValue(string name, IReadOnlyList<string> args, ref int i, string? inline)
  {
    if (inline is not null)
    {
      return inline;
    }
    return i + 1 < args.Count ? args[++i] : null;
  }
}
