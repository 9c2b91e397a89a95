using Ace.Core.Emulator;
using TestKit;

namespace Ace.Core.Tests;

/// <summary>
/// The ace built by this repo, for the tests that run it: ACE_EXE names it, else it is looked for in the build
/// output beside these tests (artifacts/bin/RennoRex.App/&lt;config&gt;/ace).
/// </summary>
public static class TestAce
{
    public static readonly string? Path = Find();

    private static string? Find()
    {
        if (Environment.GetEnvironmentVariable("ACE_EXE") is { Length: > 0 } given) return File.Exists(given) ? given : null;
        var config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
        var built = System.IO.Path.Combine(config.Parent!.Parent!.FullName, "RennoRex.App", config.Name, "ace");
        return File.Exists(built) ? built : null;
    }

    /// <summary>
    /// The launcher looks for ace.exe in its emulator folder; the locator's override names a folder holding an
    /// ace.exe that starts this ace, under xvfb-run when there is no display, with SDL's dummy audio.
    /// </summary>
    public static EmulatorLocation Location(string dir)
    {
        var folder = Directory.CreateDirectory(System.IO.Path.Combine(dir, "emulator")).FullName;
        var xvfb = Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } ? "" : "xvfb-run -a ";
        var script = System.IO.Path.Combine(folder, "ace.exe");
        File.WriteAllText(script, $"#!/bin/sh\nSDL_AUDIO_DRIVER=dummy RENNOREX_LUA51=\"${{RENNOREX_LUA51:-{AceRunner.Lua51}}}\" exec {xvfb}\"{Path}\" \"$@\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return EmulatorLocator.Find(dir, folder);
    }
}

/// <summary>A test that runs the real ace: skipped, saying so, until it is built.</summary>
public sealed class AceFactAttribute : FactAttribute
{
    public AceFactAttribute()
    {
        if (TestAce.Path is null) Skip = "needs the ace built by this repo (ACE_EXE or the build output)";
    }
}

/// <summary>A folder of its own for each test, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("acecore-").FullName;

    public string File(string relative, string text = "")
    {
        var file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllText(file, text);
        return file;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
