/*
 * Picks one root folder for all of Ace's files when the object is built. The portable folder
 * beside the app is used if a test write there succeeds. Otherwise a folder under the local
 * application data root is used. Every other path is recomputed from that root on each read.
 */
using System;
using System.IO;
namespace Ace.Core.Settings;

/// <summary>Where Ace keeps its files: User\ in the app folder, or %LOCALAPPDATA%\ACE when that
/// folder cannot be written. A non-empty instance name gets its own folders, named with "-" and the instance.</summary>
public sealed class AppPaths
{
    public AppPaths(string appDir, string instance, string? localAppData = null)
    {
        // An empty or null instance adds nothing; instance "2" gives "User-2" or "ACE-2".
        string suffix = string.IsNullOrEmpty(instance) ? "" : "-" + instance;
        string portable = Path.Combine(appDir, "User" + suffix);
        string fallbackRoot = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The fallback folder is neither created nor tested here.
        User = CanWrite(portable) ? portable : Path.Combine(fallbackRoot, "ACE" + suffix);
        Instance = instance;
    }

    public string Instance { get; }
    public string User { get; }
    public string SettingsFile => Path.Combine(User, "settings.json");

    public string Cache => Path.Combine(User, "cache");

    public string Art => Path.Combine(User, "art");

    public string Thumbs => Path.Combine(User, "thumbs");

    public string Logs => Path.Combine(User, "logs");

    public string AceWrite => Path.Combine(User, "ace");

    private static bool CanWrite(string folder)
    {
        try
        {
            // Creates the folder as a side effect, even when the test write that follows fails;
            // exceptions other than the four caught below leave the constructor.
            Directory.CreateDirectory(folder);
            string test = Path.Combine(folder, ".write-test");
            File.WriteAllText(test, "");
            File.Delete(test);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                                or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
