/*
 * Checks an ace command line without starting the game. Run loads the bindings, the ROM set or
 * script and the frame file with its video, and looks for the native libraries. It sorts what it
 * finds into problems that end with exit code 3, notes that are plain report lines, and findings
 * that are warnings or info. DiscFindings and TimingTable add what a real start would say about
 * the video, its frame mapping and the per-step timing table. The report goes out as text lines
 * or, with --json, as one JSON object from Json and WriteDip, with errors on stderr either way.
 */
using System.Text.Json;
using RennoRex.App.Disc;
using RennoRex.App.Input;
using RennoRex.App.Rom;
using RennoRex.Boards.Badlands;
using RennoRex.Boards.Cliff;
using RennoRex.Boards.Cobra;
using RennoRex.Boards.Esh;
using RennoRex.Boards.Firefox;
using RennoRex.Boards.Interstellar;
using RennoRex.Boards.Lair;
using RennoRex.Boards.Mach3;
using RennoRex.Boards.Sdq;
using RennoRex.Machine.Roms;
using RennoRex.Platform;
using RennoRex.Singe;
using RennoRex.Video;

namespace RennoRex.App.Cli;

/// <summary>Described checking of a command line, without starting a game.</summary>
/// <remarks>
/// Shows what <c>ace</c> would use: which files it would read, which settings, what it would
/// print and which exit code. Missing or unusable files end the check with exit code 3.
/// </remarks>
public static class DryRun
{
	/// <summary>The settings that are used while making a per-step timing table.</summary>
	private static readonly string[] CalibrationOptions =
	[
		"--roms", "--framefile", "--write-dir", "--fps", "--frame-offset", "--frame-scale",
	];

	/// <summary>Checks the command line and writes the report; returns the exit code.</summary>
	public static int Run(AppOptions o, TextWriter stdout, TextWriter stderr)
	{
		// Resolves relative paths against the current directory, so every path in the report and
		// in the suggested commands is absolute.
		string Full(string? path) => Path.GetFullPath(path!);

		// The catalog entry supplies the title, the fixed arguments and the ROM set name that
		// appear in the report.
		var entry = GameCatalog.Find(o.GameId);
		// Any entry here turns the exit code into MissingFiles; all of them are written to stderr
		// as "Error:" lines.
		var problems = new List<string>();
		// Notes reach only the text report; the JSON form carries the same facts in its own
		// fields.
		var notes = new List<string>();
		// Findings are printed as "warning:" or "note:" lines and go into the JSON "warnings"
		// array.
		var findings = new List<Finding>();

		// The DIP plan of this game, so a --dip/--setting the game does not have shows up down
		// below as "ignored" instead of only in the output of a real start.
		var dip = GameSettings.Plan(o, game: null);
		// A null plan means the game has no DIP switches to report: the text has no "dip:" line
		// and the JSON writes "dip": null.
		if (dip != null)
			findings.AddRange(GameSettings.Findings(dip));

		// A bad --inject value is a plain argument error.
		try { InjectSchedule.Parse(o.Inject); }
		catch (FormatException e) { stderr.WriteLine("--inject: " + e.Message); return ExitCodes.BadArguments; }

		// --bindings is loaded with the same code a real start uses (BindingsFile.Load).
		if (o.BindingsPath != null)
		{
			string bindingsFull = Path.GetFullPath(o.BindingsPath);
			BindingsResult bindings = BindingsFile.Load(bindingsFull, o.GameId);
			// A missing bindings file is collected like the other missing files, but a file that
			// fails to parse ends the run at once with exit code 2, before anything else is
			// checked.
			if (bindings.FileMissing)
			{
				problems.Add("Bindings file not found: " + bindingsFull);
			}
			else if (!bindings.Ok)
			{
				foreach (var error in bindings.Errors)
					stderr.WriteLine("--bindings " + bindingsFull + ": " + error);
				// Returning here writes no report at all, only the parse errors.
				return ExitCodes.BadArguments;
			}
			else
			{
				findings.AddRange(bindings.Warnings);
				notes.Add("bindings: " + bindingsFull);
			}
		}

		// A headless sound export (--wav-out) opens no disc and no window: the disc files are
		// not needed for it.
		bool headlessWavOut = o.GameId == "firefox" && o.WavOut != null;

		// ---- the game's files -------------------------------------------------------------
		string? roms = null;
		// These stay null when their check is skipped or fails, and the JSON writes null for each
		// of them.
		string? script = null;
		string? framefile = null;
		DiscFacts? facts = null;
		VideoInfo? videoInfo = null;
		VariantCheck.Result? mapping = null;
		TimingTableStatus? timingTable = null;

		// ROM mode checks a ROM set; every other mode checks a script, and only that mode later
		// needs lua51.dll.
		if (o.RomMode)
		{
			// The ROM set may be a file or a directory, so either one existing is enough to try
			// loading it.
			var path = roms = Full(o.RomsPath);
			if (!File.Exists(path) && !Directory.Exists(path))
			{
				problems.Add("ROM set not found: " + path);
			}
			else
			{
				try
				{
					// The set counts as usable only if LoadRoms returns; a failed load throws, and
					// the failure is turned into a problem below.
					var count = LoadRoms(o.GameId, path);
					notes.Add($"roms: {path} ({entry.RomSet!.Zip}: {count} files, checksums match)");
				}
				catch (RomLoadException e)
				{
					// FormatReport may end in line breaks, which are trimmed so the problem stays
					// one entry.
					problems.Add("ROM set unusable: " + e.Result.FormatReport().TrimEnd());
				}
				catch (Exception e) when (ExitCodes.IsExpected(e))
				{
					// Exceptions that IsExpected does not accept are not caught and propagate out
					// of Run.
					problems.Add("ROM set unusable: " + e.Message);
				}
			}
		}
		else
		{
			var path = script = Full(o.ScriptPath);
			if (!File.Exists(path)) problems.Add("Script not found: " + path);
			else notes.Add("script: " + path);
		}

		// Every check from here to the library search applies only when a disc will be opened.
		if (!headlessWavOut)
		{
			var path = framefile = Full(o.FrameFilePath);
			if (!File.Exists(path))
			{
				problems.Add("Frame file not found: " + path);
			}
			else
			{
				// The write directory is passed along because cached data kept there, such as a
				// cached index, is part of the facts.
				facts = DiscFactsReader.Read(path, o.WriteDirectory);
				// A null location means the frame file could not be resolved to a video, and the
				// reasons come from facts.Problems instead.
				var loc = facts.Location;
				if (loc != null)
				{
					notes.Add($"framefile: {path} (first disc frame {loc.StartFrame})");
					// The size is whole MiB by integer division: for example 1,610,612,736 bytes
					// is reported as 1536 MB.
					if (!facts.VideoExists) problems.Add("Video file not found: " + loc.VideoPath);
					else notes.Add($"video: {loc.VideoPath} ({facts.VideoBytes / (1024 * 1024)} MB)");
					notes.Add(loc.IndexPath != null
						? "index: " + loc.IndexPath
						: "index: none next to the video (ace scans the video once and caches the index)");
					notes.Add(loc.AudioPath != null
						? "audio: " + loc.AudioPath
						: "audio: none next to the video (the game is silent)");
				}
				else
				{
					foreach (var p in facts.Problems) problems.Add(p);
				}
			}

			// Disc findings need both a resolved location and an existing video file; otherwise
			// videoInfo, mapping and timingTable stay null.
			if (facts is { VideoExists: true, Location: { } loc2 })
				findings.AddRange(DiscFindings(o, facts, loc2, out videoInfo, out mapping, out timingTable));

			// It is a problem only when none of the candidate paths exists. The list is built a
			// second time just to name the searched paths in the message.
			if (PlatformLibrary.CandidatePaths(o.SdlDirectory != null ? Full(o.SdlDirectory) : null, null)
				.All(c => !File.Exists(c)))
				problems.Add("SDL3 library not found (searched " + string.Join(", ",
					PlatformLibrary.CandidatePaths(o.SdlDirectory != null ? Full(o.SdlDirectory) : null, null)) + ")");
			// In the ROM mode lua51.dll is not needed and is not checked.
			if (!o.RomMode)
			{
				// With a Lua directory given, only that exact file is checked; otherwise the first
				// existing default candidate is taken.
				string? luaCheck = o.LuaDirectory != null
					? Path.Combine(Full(o.LuaDirectory), LuaNative.FileName)
					: LuaNative.Candidates().FirstOrDefault(File.Exists);

				// The file test is repeated because a path built from the given directory may not
				// exist.
				if (luaCheck == null || !File.Exists(luaCheck))
				{
					problems.Add(LuaNative.FileName + " not found"
						+ (o.LuaDirectory != null ? " in " + Full(o.LuaDirectory) : " (next to ace, or RENNOREX_LUA51)"));
				}
			}
		}
		else
		{
			notes.Add("headless sound export (--wav-out): no disc, window or native library is needed");
		}

		// The exit code is fixed before the output form is chosen, so text and JSON agree on it.
		int exit = problems.Count > 0 ? ExitCodes.MissingFiles : ExitCodes.Ok;
		// The names keep the order the user gave them, duplicates included; only the two report
		// options are left out.
		var given = o.Given.Where(g => g.Name != "--dry-run" && g.Name != "--json")
			.Select(g => g.Name).ToList();

		// In JSON mode the full report is written even when there are problems, with "ok" false
		// and "exitCode" 3.
		if (o.Json)
		{
			foreach (var p in problems) stderr.WriteLine("Error: " + p);
			stdout.Write(Json(o, entry, exit, problems, findings, roms, script, framefile, facts, mapping, timingTable, given, dip));
			stdout.WriteLine();
			return exit;
		}

		foreach (var p in problems) stderr.WriteLine("Error: " + p);
		// With problems, the text mode writes nothing to stdout.
		if (problems.Count > 0) return ExitCodes.MissingFiles;

		stdout.WriteLine("dry run: OK");
		stdout.WriteLine($"game: {entry.Title} ({string.Join(' ', entry.FixedArgs)})");
		stdout.WriteLine("command: " + ResolvedCommand(o, entry));
		foreach (var n in notes) stdout.WriteLine(n);
		if (mapping != null) stdout.WriteLine("frame mapping: " + mapping.Map.Profile);
		// Only Lair-family games get a timing table line; for other games Applicable is false.
		if (timingTable is { Applicable: true } tt)
		{
			stdout.WriteLine("timing table: " + tt.Status
				+ (tt.UsedByRun ? "" : " (not used by this run)")
				+ (tt.Reason != null ? " - " + tt.Reason : ""));
			if (tt.BuildArgs != null)
				stdout.WriteLine("build timing table: ace " + string.Join(' ', tt.BuildArgs.Select(Quote)));
		}
		// Any severity other than "warning", such as "info", is printed as a note.
		foreach (var f in findings)
			stdout.WriteLine($"{(f.Severity == "warning" ? "warning" : "note")}: {f.Code}: {f.Text}");
		if (dip != null) stdout.WriteLine("dip: " + DipLine(dip));
		stdout.WriteLine("settings given: " + (given.Count == 0 ? "none (all defaults)" : string.Join(", ", given)));
		return ExitCodes.Ok;
	}

	/// <summary>What a real start with <paramref name="loc"/> would tell and check about it.</summary>
	private static List<Finding> DiscFindings(AppOptions o, DiscFacts facts, DiscLocation loc, out VideoInfo? videoInfo, out VariantCheck.Result? mapping, out TimingTableStatus? timing)
	{
		// Every out value is assigned on every path, so callers can rely on them after the call.
		var findings = new List<Finding>();
		mapping = null;
		timing = null;

		// A null result means the video has no readable MPEG-2 sequence header; o.Fps is passed as
		// an override for the frame rate.
		videoInfo = DiscFactsReader.InfoFor(facts, o.Fps);
		if (videoInfo == null)
		{
			findings.Add(new("video-header-unreadable", "warning",
				"The video does not start with an MPEG-2 sequence header, so it cannot be recognised; a "
				+ "real start would stop with an error."));
		}
		else
		{
			// The header is readable, but the decoder itself may reject this sequence header.
			var headerUnsupported = facts.Header?.UnsupportedReason;
			if (headerUnsupported != null)
			{
				findings.Add(new("video-format-unsupported", "warning",
					headerUnsupported + " A real start would stop with an error."));
			}
		}

		// A mapping is made only in ROM mode with a readable header. Otherwise it stays null, and
		// TimingTable then reports "unknown".
		if (videoInfo != null && o.RomMode)
		{
			mapping = VariantCheck.MapFor(o.GameId, videoInfo, o.FrameOffset, o.FrameScale, o.FrameBias, loc.VideoPath);
			if (mapping.Warning != null)
				findings.Add(new("video-unsupported-variant", "warning", mapping.Warning));
		}

		// The index note appears only when there is neither an index beside the video nor a cached
		// one.
		if (loc.IndexPath == null && facts.CachedIndexPath == null)
			findings.Add(new("index-missing", "info",
				"No index (.dat) next to the video and none cached yet: the first start scans the "
				+ "whole video once (about 6 seconds per GB) and caches the index."));
		if (loc.AudioPath == null)
			findings.Add(new("audio-missing", "info", "No audio (.ogg) next to the video: the game is silent."));

		// The description of the disc's step timing - what a real start would tell about it.
		if (o.RomMode)
		{
			// The build hint needs all four conditions: a Lair-family game, no table yet, pacing
			// in use, and a supported video that yields build arguments.
			timing = TimingTable(o, loc, mapping);
			if (timing is { Applicable: true, Status: "missing", UsedByRun: true, BuildArgs: not null })
				findings.Add(new(
					"no-timing-table",
					"info",
					"The per-step timing table of this disc is not made yet: the first start builds it "
					+ "in the background (one to two minutes) and uses one global tick rate until then. "
					+ "It can be built beforehand with the --calibrate command (timingTable.buildArgs "
					+ "in the JSON output)."));
		}

		return findings;
	}

	/// <summary>What a real start with <paramref name="loc"/> would do about its step timing table.</summary>
	public static TimingTableStatus? TimingTable(AppOptions o, DiscLocation loc, VariantCheck.Result? mapping)
	{
		// The checks run in order: not a Lair-family game gives not-applicable, no mapping gives
		// unknown, and otherwise the cache decides between ready and missing.
		const string Hint = "only Dragon's Lair and Space Ace use a timing table";
		if (!GameIds.LairFamily.Contains(o.GameId))
			return new(false, "not-applicable", false, null, 0, Hint, null);

		// Either flag switches pacing off, and the reason names --no-step-calibration first when
		// both are given.
		bool used = !o.NoStepCalibration && !o.IrqHz.HasValue;
		string? timingReason = used
			? null
			: "step pacing is switched off by " + (o.NoStepCalibration ? "--no-step-calibration" : "--irq-hz / --tick-hz");

		if (mapping == null)
			return new(true, "unknown", used, null, 0, "the video header could not be read", null);

		// The key uses the video and the scene frame layout measured from it.
		string key = StepCalibration.MakeDiscKey(loc.VideoPath, mapping.Map);
		string cachePath = StepCalibration.CachePath(DiscFactsReader.CacheRoot(o.WriteDirectory), o.GameId, key);
		var state = StepCalibration.Load(cachePath, o.GameId, key);
		bool supported = mapping.Warning == null;
		// Without a table, for a variant that is not supported, no build command is suggested.
		if (state == null && !supported)
			timingReason = "the video is not a supported variant of this game: a table made from it "
				+ "would not match the scenes, so building one is not suggested";
		// A loaded table gives "ready" with its entry count and no build arguments. A missing
		// table on a supported video gives "missing" with BuildArgs. On an unsupported video it
		// gives "missing" with the variant reason, which replaces the pacing reason.
		return new(true, state != null ? "ready" : "missing", used, cachePath, state?.Entries.Count ?? 0,
			timingReason, state == null && supported ? BuildArgs(o) : null);
	}

	/// <summary>
	/// The command line that builds the disc's step timing table: the game, its files and
	/// the measurement options of this start - and nothing that runs a game.
	/// </summary>
	public static string[] BuildArgs(AppOptions o)
	{
		// The game's fixed arguments come first, so the calibration command selects the same game.
		var args = new List<string>(GameCatalog.Find(o.GameId).FixedArgs);
		foreach (var (option, value) in o.Given)
		{
			// Only the six measurement options are carried over; anything else the user gave, such
			// as input or DIP options, is dropped.
			if (!CalibrationOptions.Contains(option)) continue;
			args.Add(option);
			// Path-typed values are made absolute so the suggested command works from any
			// directory.
			if (value != null)
				args.Add(OptionTable.Find(option).Type == OptionType.Path ? Path.GetFullPath(value) : value);
		}
		args.Add("--calibrate");
		return args.ToArray();
	}

	/// <summary>The report as JSON.</summary>
	private static string Json(
		AppOptions o,
		GameEntry game,
		int exit,
		List<string> problems,
		List<Finding> findings,
		string? roms,
		string? script,
		string? framefile,
		DiscFacts? facts,
		VariantCheck.Result? mapping,
		TimingTableStatus? timing,
		List<string> given,
		DipPlan? dip)
	{
		// JsonOut.Build runs the callback against a Utf8JsonWriter; the start and end calls must
		// stay balanced for the output to be valid JSON.
		return JsonOut.Build(w =>
		{
			w.WriteStartObject();
			w.WriteNumber("schemaVersion", 1);
			// "ok" is derived from the exit code alone, so any collected problem makes it false.
			w.WriteBoolean("ok", exit == ExitCodes.Ok);
			w.WriteNumber("exitCode", exit);
			w.WriteString("game", game.Id);
			w.WriteString("title", game.Title);
			w.WriteString("command", ResolvedCommand(o, game));
			JsonOut.Strings(w, "settingsGiven", given);
			JsonOut.Strings(w, "errors", problems);
			JsonOut.Findings(w, "warnings", findings);
			// Files that were not checked in this mode, such as the script in ROM mode, are
			// written as null.
			w.WriteStartObject("files");
			JsonOut.NullableString(w, "roms", roms);
			JsonOut.NullableString(w, "script", script);
			JsonOut.NullableString(w, "frameFile", framefile);
			JsonOut.NullableString(w, "video", facts?.Location?.VideoPath);
			JsonOut.NullableString(w, "index", facts?.Location?.IndexPath);
			JsonOut.NullableString(w, "audio", facts?.Location?.AudioPath);
			JsonOut.NullableString(w, "bindings", o.BindingsPath == null ? null : Path.GetFullPath(o.BindingsPath));
			w.WriteEndObject();
			// Without disc facts every video field is null, and the size falls back to 0.
			JsonOut.Video(w, "video", facts?.Header, facts?.Pictures, facts?.PicturesSource, facts?.VideoBytes ?? 0);
			// frameMapping is null outside ROM mode or when the video header could not be read.
			if (mapping == null) w.WriteNull("frameMapping");
			else
			{
				w.WriteStartObject("frameMapping");
				w.WriteString("profile", mapping.Map.Profile);
				w.WriteNumber("offset", mapping.Map.Offset);
				w.WriteNumber("scale", mapping.Map.Scale);
				w.WriteBoolean("supported", mapping.Warning == null);
				w.WriteEndObject();
			}
			if (timing == null) w.WriteNull("timingTable");
			else
			{
				w.WriteStartObject("timingTable");
				w.WriteBoolean("applicable", timing.Applicable);
				w.WriteString("status", timing.Status);
				w.WriteBoolean("usedByRun", timing.UsedByRun);
				JsonOut.NullableString(w, "file", timing.File);
				w.WriteNumber("entries", timing.Entries);
				JsonOut.NullableString(w, "reason", timing.Reason);
				// buildArgs and buildCommand are always both null or both present.
				if (timing.BuildArgs == null)
				{
					w.WriteNull("buildArgs");
					w.WriteNull("buildCommand");
				}
				else
				{
					JsonOut.Strings(w, "buildArgs", timing.BuildArgs);
					// The command string is quoted the same way as the "build timing table:" text
					// line.
					w.WriteString("buildCommand", "ace " + string.Join(' ', timing.BuildArgs.Select(Quote)));
				}
				w.WriteEndObject();
			}
			WriteDip(w, dip);
			w.WriteEndObject();
		});
	}

	/// <summary>One line describing the game's effective DIP switch settings and settings.</summary>
	public static string DipLine(DipPlan plan)
	{
		// Only the DIP bytes the game uses are listed, joined by ", ". A "; " follows, then the
		// settings joined by spaces, and "custom" stands in for a null value.
		IEnumerable<string> dips = Enumerable.Range(0, plan.Dips.Count)
			.Where(plan.Dips.Used)
			.Select(i => $"{plan.Dips.Names[i]} {GameSettings.Hex(plan.Effective[i])} ({SourceText(plan.Source[i])})");
		IEnumerable<string> settings = GameSettings.Effective(plan)
			.Select(s => s.Setting.Option + " " + (s.Value ?? "custom"));
		return string.Join(", ", dips) + "; " + string.Join(" ", settings);
	}

	/// <summary>
	/// Any source other than Settings and Raw is described as the default.
	/// </summary>
	private static string SourceText(DipSource s) => s switch
	{
		DipSource.Settings => "from settings",
		DipSource.Raw => "raw option",
		_ => "default",
	};

	/// <summary>
	/// Lists the same used DIP bytes as DipLine, adding each byte's port and default value.
	/// </summary>
	private static void WriteDip(Utf8JsonWriter w, DipPlan? plan)
	{
		if (plan == null)
		{
			w.WriteNull("dip");
			return;
		}
		w.WriteStartObject("dip");
		w.WriteStartArray("bytes");
		for (int i = 0; i < plan.Dips.Count; i++)
		{
			if (!plan.Dips.Used(i)) continue;
			w.WriteStartObject();
			w.WriteString("name", plan.Dips.Names[i]);
			w.WriteString("port", plan.Dips.Ports[i]);
			w.WriteString("default", GameSettings.Hex(plan.Dips.Defaults[i]));
			w.WriteString("effective", GameSettings.Hex(plan.Effective[i]));
			// The source is the lower-cased enum name, for example Settings becomes "settings".
			w.WriteString("source", plan.Source[i].ToString().ToLowerInvariant());
			w.WriteEndObject();
		}
		w.WriteEndArray();
		w.WriteStartArray("settings");
		foreach (var (setting, value) in GameSettings.Effective(plan))
		{
			w.WriteStartObject();
			w.WriteString("option", setting.Option);
			JsonOut.NullableString(w, "value", value);
			w.WriteString("default", setting.Default);
			// "given" and "ignored" are looked up independently, so the JSON reports both flags
			// for each setting.
			w.WriteBoolean("given", plan.Applied.Any(a => a.Option == setting.Option));
			w.WriteBoolean("ignored", plan.Ignored.Any(a => a.Option == setting.Option));
			w.WriteEndObject();
		}
		w.WriteEndArray();
		w.WriteEndObject();
	}

	/// <summary>Loads the ROM set of the game; returns the number of files of its definition.</summary>
	private static int LoadRoms(string game, string path)
	{
		// Only the sets of the game itself are loaded: loading another one does not prove the
		// set this run uses is there.
		switch (game)
		{
			// Each case loads the game's own set and returns the file count summed over all
			// regions of its definition.
			case "cliff": CliffGame.LoadRom(path); return CliffGame.Definition.Regions.Sum(r => r.Files.Count);
			case "cobra": CobraGame.LoadRoms(path); return CobraGame.Definition.Regions.Sum(r => r.Files.Count);
			case "firefox": FirefoxGame.LoadRoms(path); return FirefoxGame.Definition.Regions.Sum(r => r.Files.Count);
			case "badlands": BadlandsGame.LoadRoms(path); return BadlandsGame.Definition.Regions.Sum(r => r.Files.Count);
			case "roadblaster": RoadBlasterGame.LoadRoms(path); return RoadBlasterGame.Definition.Regions.Sum(r => r.Files.Count);
			case "bega": BegaGame.LoadRoms(path); return BegaGame.Definition.Regions.Sum(r => r.Files.Count);
			case "esh": EshGame.LoadRoms(path); return EshGame.Definition.Regions.Sum(r => r.Files.Count);
			case "interstellar": InterstellarGame.LoadRoms(path); return InterstellarGame.Definition.Regions.Sum(r => r.Files.Count);
			case "mach3": Mach3Game.LoadRoms(path); return Mach3Game.Definition.Regions.Sum(r => r.Files.Count);
			case "sdq": SdqGame.LoadRoms(path); return SdqGame.Definition.Regions.Sum(r => r.Files.Count);
			// Games without a case of their own are looked up by name as a GameProfile.
			default:
				var profile = GameProfile.ByName(game);
				profile.LoadRom(path);
				return profile.Definition.Regions.Sum(r => r.Files.Count);
		}
	}

	/// <summary>The command line <c>ace</c> would start with, quoted like the user would type it.</summary>
	public static string ResolvedCommand(AppOptions o, GameEntry game)
	{
		// Builds "ace", then the fixed arguments, then the given options in the order they were
		// given.
		var args = new List<string> { "ace" };
		args.AddRange(game.FixedArgs);
		foreach (var (option, value) in o.Given)
		{
			var spec = OptionTable.Find(option);
			// The skip is decided on the table's name for the option, while the option text as
			// given is what gets added.
			if (spec.Name is "--dry-run" or "--json") continue;
			args.Add(option);
			if (value != null)
				args.Add(spec.Type == OptionType.Path ? Path.GetFullPath(value) : value);
		}
		return string.Join(' ', args.Select(Quote));
	}

	/// <summary>
	/// Empty strings and strings containing a space, tab or double quote are wrapped in double
	/// quotes, with each inner quote written as \". For example, "a b" becomes "\"a b\"" and ""
	/// becomes "\"\"".
	/// </summary>
	internal static string Quote(string s)
		=> s.Length > 0 && s.IndexOfAny([' ', '\t', '"']) < 0 ? s : "\"" + s.Replace("\"", "\\\"") + "\"";
}
