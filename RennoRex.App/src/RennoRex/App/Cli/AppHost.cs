using RennoRex.Machine;
using RennoRex.Platform;
using RennoRex.Singe;

namespace RennoRex.App.Cli;

/// <summary>
/// Runs one invocation's work and returns its exit code.
/// </summary>
public static class AppHost
{
    /// <summary>
    /// The line written once the first picture is on screen and no earlier than that.
    /// </summary>
    /// <remarks>
    /// Scripts tell that the process is alive from this line rather than from a sleep of their
    /// own guessing.
    /// </remarks>
    public const string ReadyLine = "ace-ready";

    /// <param name="stdout">Where reports go; injectable for tests.</param>
    /// <param name="stderr">Where usage, errors and warnings go; injectable for tests.</param>
    /// <returns>
    /// 0 on success (including <c>--help</c>), 2 for usage errors, 3 when the files do not
    /// resolve. <c>--probe</c> passes through <see cref="ProbeCommand.Run"/> unchanged.
    /// </returns>
    public static int Run(string[] args, TextWriter stdout, TextWriter stderr)
    {
        // Help, version, catalog and probe are checked before Ok because each one makes Ok false.
        var parsed = CommandLine.Parse(args);
        if (parsed.ShowHelp) { stdout.WriteLine(CommandLine.Usage); return ExitCodes.Ok; }
        if (parsed.ShowVersion) { stdout.WriteLine(AppInfo.Name + " " + AppInfo.Version); return ExitCodes.Ok; }
        if (parsed.Catalog)
        {
            stdout.Write(CatalogJson.Build(parsed.CatalogGame));
            stdout.WriteLine();
            return ExitCodes.Ok;
        }
        if (parsed.Probe is { } probe)
            return ProbeCommand.Run(probe, stdout, stderr);
        if (!parsed.Ok)
        {
            stderr.WriteLine(parsed.Error);
            stderr.WriteLine("Try: " + AppInfo.Name + " --help");
            return ExitCodes.BadArguments;
        }

        var o = parsed.Options!;

        // The bindings are read before anything runs, so a bad table stops the run early.
        if (!o.DryRun && o.BindingsPath is { } bindings)
        {
            var path = Path.GetFullPath(bindings);
            var read = Input.BindingsFile.Load(path, o.GameId);
            if (read.FileMissing)
            {
                stderr.WriteLine("Bindings file not found: " + path);
                // A missing file returns 3, like other files that do not resolve. An unreadable
                // table returns 2, as a usage error.
                return ExitCodes.MissingFiles;
            }
            if (!read.Ok)
            {
                foreach (var e in read.Errors)
                    stderr.WriteLine($"--bindings {path}: {e}");
                stderr.WriteLine("Try: " + AppInfo.Name + " --help");
                return ExitCodes.BadArguments;
            }
            foreach (var warning in read.Warnings)
                stderr.WriteLine("Warning: bindings: " + warning.Text);
            // This stays null unless a bindings file was given and read.
            o.ResolvedBindings = read.Table;
        }

        if (o.DryRun) return DryRun.Run(o, stdout, stderr);

        // Set after the dry-run check: a preview never reaches the platform.
        PlatformSettings.DisplayIndex = o.Display;
        PlatformSettings.Warn = text => stderr.WriteLine("Warning: " + text);
        // Flushed so a script reading a pipe sees the line at once.
        PlatformSettings.FirstPicturePresented = () =>
        {
            stdout.WriteLine(ReadyLine);
            stdout.Flush();
        };
        try
        {
            if (o.RomMode)
                return o.RomGame switch
                {
                    "cliff" => new RennoRex.App.Rom.CliffEngine(o).Run(),
                    "cobra" => new RennoRex.App.Rom.CobraEngine(o).Run(),
                    "firefox" => new RennoRex.App.Rom.FirefoxEngine(o).Run(),
                    "sdq" => new RennoRex.App.Rom.SdqEngine(o).Run(),
                    "roadblaster" => new RennoRex.App.Rom.RoadBlasterEngine(o).Run(),
                    "badlands" => new RennoRex.App.Rom.BadlandsEngine(o).Run(),
                    "bega" => new RennoRex.App.Rom.BegaEngine(o).Run(),
                    "esh" => new RennoRex.App.Rom.EshEngine(o).Run(),
                    "interstellar" => new RennoRex.App.Rom.InterstellarEngine(o).Run(),
                    "mach3" => new RennoRex.App.Rom.Mach3Engine(o).Run(),
                    _ => new RennoRex.App.Rom.RomEngine(o).Run()
                };
            return new Engine(o).Run();
        }
        finally
        {
            // Written before the platform settings are released, so the line is complete by the
            // time this returns.
            if (Input.SessionSettings.TakeLine() is { } line)
            {
                stdout.WriteLine(line);
                stdout.Flush();
            }
            // These are cleared so a later Run in the same process does not inherit these writers.
            PlatformSettings.DisplayIndex = null;
            PlatformSettings.Warn = null;
            PlatformSettings.FirstPicturePresented = null;
        }
    }
}
