namespace RennoRex.App.Cli;

/// <summary>
/// The kind of value an option takes, which decides how it is checked, shown and written in
/// the catalogue (<see cref="OptionSpec.TypeName"/>: the member's name in lower case).
/// </summary>
/// <remarks>
/// Switch and Flag are one kind, an option that takes no value; Double and Float are one kind,
/// a number with a fraction. The catalogue writes "flag" and "float" for them.
/// </remarks>
public enum OptionType
{
    Flag,
    Switch = Flag,
    Int,
    Float,
    Double = Float,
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
