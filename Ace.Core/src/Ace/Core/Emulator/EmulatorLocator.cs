/*
 * Checks a folder, by default an emulator subfolder of appDir, for the emulator's required files
 * and records which ones are missing.
 */
namespace Ace.Core.Emulator;

public sealed record EmulatorLocation(string AceExe, string Folder, IReadOnlyList<string> Missing)
{
    /// <summary>
    /// Only ace.exe decides this: a missing SDL3.dll is listed in Missing but still counts as
    /// runnable.
    /// </summary>
    public bool CanRun => !Missing.Contains("ace.exe");
}

public static class EmulatorLocator
{
    static readonly string[] RequiredFiles = ["ace.exe", "SDL3.dll"];
    public static EmulatorLocation Find(string appDir, string? devOverride = null)
    {
        var folder = devOverride ?? Path.Combine(appDir, "emulator");
        var missing = RequiredFiles.Where(f => !File.Exists(Path.Combine(folder, f))).ToList();
        return new(Path.Combine(folder, "ace.exe"), folder, missing);
    }
}
