using System.Reflection;

namespace RennoRex.App.Cli;

/// <summary>
/// The program's name and version.
/// </summary>
public static class AppInfo
{
    public const string Name = "ace";

    /// <summary>
    /// The informational version without its build metadata, or 0.0.0 when there is none.
    /// </summary>
    public static string Version
    {
        get
        {
            var assembly = typeof(AppInfo).Assembly;
            var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? assembly.GetName().Version?.ToString();
            if (string.IsNullOrWhiteSpace(info)) return "0.0.0";
            var plus = info.IndexOf('+');
            // "1.2.3+abc" gives "1.2.3". A '+' at position 0 leaves the string whole.
            return plus > 0 ? info[..plus] : info;
        }
    }
}
