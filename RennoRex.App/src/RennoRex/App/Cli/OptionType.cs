namespace RennoRex.App.Cli;

/// <summary>
/// The kind of value an option takes, which decides how it is checked, shown and written in
/// the catalogue (<see cref="OptionSpec.TypeName"/>: the member's name in lower case).
/// </summary>
public enum OptionType
{
    /// <summary>An option that takes no value.</summary>
    Flag,
    Int,
    /// <summary>A number with a fraction.</summary>
    Float,
    Hex,
    Enum,
    Rational,
    Size,
    Pair,
    Tuple,
    String,
    Path,
}

/// <summary>Where a DIP switch's value came from.</summary>
public enum DipSource
{
    /// <summary>The game's default.</summary>
    Default,
    /// <summary>A setting option, such as the number of lives.</summary>
    Settings,
    /// <summary>A raw DIP byte option.</summary>
    Raw,
}
