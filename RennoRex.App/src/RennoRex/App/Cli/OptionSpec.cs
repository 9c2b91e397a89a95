using System.Globalization;
using System.Text.RegularExpressions;

namespace RennoRex.App.Cli;

/// <summary>
/// A single command-line option, expressed once as data.
///
/// <see cref="Apply"/> is the only link to the program. The validation and the texts built from an
/// option read these same records, so a meaning, a limit or a wording is written exactly once.
/// </summary>
public sealed class OptionSpec
{
    /// <summary>The option as typed, "--name" included.</summary>
    public required string Name { get; init; }

    /// <summary>Other spellings a script has seen, for instance "--turbo" then "--audio-turbo".</summary>
    public string[] Aliases { get; init; } = [];

    public required OptionType Type { get; init; }

    /// <summary>Which heading the option groups under wherever that list is printed.</summary>
    public required string Group { get; init; }

    /// <summary>The games the option means anything for.</summary>
    public required string[] Games { get; init; }

    /// <summary>The box's caption in the page and the form.</summary>
    public required string Label { get; init; }

    /// <summary>What the box says under it.</summary>
    public required string Help { get; init; }

    /// <summary>A longer explanation than the one sentence in <see cref="Help"/>.</summary>
    public string? Details { get; init; }

    /// <summary>False for the options the GUI sets itself and a person does not meet.</summary>
    public bool Visible { get; init; }

    /// <summary>What the page puts in a text box where the option wants text.</summary>
    public string? ValueName { get; init; }

    /// <summary>The value used before anything is given.</summary>
    public object? Default { get; init; }

    /// <summary>"Default: 2500", used where Default is too plain to show.</summary>
    public string? DefaultNote { get; init; }

    /// <summary>
    /// Limits apply to Int, Float and each part of a Pair or Tuple, and to no other type.
    /// </summary>
    public double? Min { get; init; }

    public double? Max { get; init; }

    /// <summary>True when <see cref="Min"/> is not itself allowed, that is, when it reads "greater than".</summary>
    public bool MinExclusive { get; init; }

    /// <summary>The words an <see cref="OptionType.Enum"/> accepts.</summary>
    public string[]? Allowed { get; init; }

    /// <summary>
    /// A regular expression the whole value must match, where no type fits it, as with the demo's hold.
    /// </summary>
    public string? Pattern { get; init; }

    /// <summary>"7000", put in the box in place of an example an input cannot have.</summary>
    public string? Example { get; init; }

    /// <summary>"ms", for instance, printed after the box.</summary>
    public string? Unit { get; init; }

    /// <summary>True for the pairs that are seconds, where whole numbers are too coarse.</summary>
    public bool PartsAreFloat { get; init; }

    /// <summary>
    /// Looks the value up where no number, word or shape will say it, as with a
    /// record name, and fails where it is unknown.
    /// </summary>
    public Func<string, bool>? ExtraCheck { get; init; }

    /// <summary>
    /// The complete answer where none of the type's own would do, as with a record offset,
    /// which is asked against the record named beside it.
    /// </summary>
    public string? ErrorText { get; init; }

    /// <summary>Puts a value the option has taken into the settings, and is all the program is in the table.</summary>
    public required Action<AppOptions, string> Apply { get; init; }

    /// <summary>True for the options that drive the tool run rather than the emulated game.</summary>
    public static bool IsTool(OptionSpec s) => ToolOptions.Contains(s.Name);

    /// <summary>
    /// IsTool matches the primary Name only, so this set must hold primary names rather than
    /// aliases.
    /// </summary>
    private static readonly HashSet<string> ToolOptions =
    [
        "--dry-run", "--max-seconds", "--screenshot-dir", "--screenshot-every", "--inject", "--verbose",
        "--wav-out", "--json"
    ];

    /// <summary>
    /// The primary name always comes first.
    /// </summary>
    public IEnumerable<string> AllNames => [Name, .. Aliases];

    public bool TakesValue => Type != OptionType.Flag;

    /// <summary>
    /// The match is exact and case-sensitive.
    /// </summary>
    public bool AppliesTo(string game) => Array.IndexOf(Games, game) >= 0;

    /// <summary>
    /// Int becomes "int".
    /// </summary>
    public static string TypeName(OptionType t) => t.ToString().ToLowerInvariant();

    /// <summary>
    /// Reads a number with a point for the decimal whatever the machine's culture, and refuses
    /// infinities and NaN.
    /// </summary>
    internal static bool TryNumber(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);

    /// <summary>
    /// A missing Min or Max leaves that side open. MinExclusive touches only the lower bound, and
    /// Max is always inclusive. With Min 0 exclusive, 0 fails and 0.1 passes.
    /// </summary>
    private bool InRange(double v) =>
        (Min is not double a || (MinExclusive ? v > a : v >= a)) &&
        (Max is not double b || v <= b);

    /// <summary>
    /// The option's error, or null where the value is fit.
    /// </summary>
    public string? Validate(string value)
    {
        // A switch takes no value, so whatever arrives is accepted.
        if (Type == OptionType.Flag)
            return null;

        // ParseRate reports a bad rate only by throwing FormatException. Any other exception
        // passes up out of Validate.
        static bool RateParses(string s)
        {
            try
            {
                DiscOpenerRate(s);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // The type check runs first. A hex value may carry a "0x" prefix and must fit one byte, so
        // "0x1F" and "ff" pass and "100" fails. A size needs exactly one x with each side 1 to
        // 8192, so "640x480" passes and "0x480" fails. An empty pair value splits into one part
        // and fails.
        bool ok = Type switch
        {
            OptionType.Int => int.TryParse(value, out var i) && InRange(i),
            OptionType.Float => value is not null && TryNumber(value, out var f) && InRange(f),
            OptionType.Hex => byte.TryParse(
                value is not null && value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value[2..] : value ?? "",
                NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _),
            OptionType.Enum => value is not null && Allowed is not null && Array.IndexOf(Allowed, value) >= 0,
            OptionType.Rational => RateParses(value ?? ""),
            OptionType.Size => (value ?? "").Split('x', 'X') is [var w, var h] && int.TryParse(w, out var iw) &&
                               int.TryParse(h, out var ih) && iw is > 0 and <= 8192 && ih is > 0 and <= 8192,
            OptionType.Pair or OptionType.Tuple =>
                // A pair has two parts and a tuple four, each checked against the same range.
                (value ?? "").Split(',') is var parts && parts.Length == (Type == OptionType.Pair ? 2 : 4) &&
                    parts.All(p => PartsAreFloat ? TryNumber(p, out var pf) && InRange(pf)
                                                 : int.TryParse(p, out var pn) && InRange(pn)),
            _ => value is not null
        };

        // The pattern and the lookup run only once the type check has passed. The lookup comes
        // last, so it only ever sees values of the right shape.
        if (ok && Pattern is not null)
            ok = Regex.IsMatch(value ?? "", Pattern);
        if (ok && ExtraCheck is not null)
            ok = ExtraCheck(value ?? "");
        // ErrorText replaces the built message whole, even where the type check failed rather than
        // the lookup.
        return ok ? null : ErrorText ?? DefaultError();
    }

    /// <summary>
    /// Only whether this throws matters; the parsed rate is thrown away.
    /// </summary>
    private static void DiscOpenerRate(string s) => RennoRex.App.Rom.DiscOpener.ParseRate(s);

    private string RangeText()
    {
        static string F(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);
        // Formats with up to three decimals, as in "between 0.25 and 2500" or "greater than 0".
        // With no limits it gives an empty string, which the messages then leave out.
        return Min is not null && Max is not null ? "between " + F(Min.Value) + " and " + F(Max.Value) :
            Min is not null ? (MinExclusive ? "greater than " : "at least ") + F(Min.Value) :
            Max is not null ? "at most " + F(Max.Value) : "";
    }

    /// <summary>
    /// The answer built from the option's type, its limits and its example, where no
    /// <see cref="ErrorText"/> is given.
    /// </summary>
    private string DefaultError()
    {
        var details = RangeText();
        var sample = Example is null ? "" : ", for example " + Example;
        // An Enum message lists the words as "a, b or c", or just "a" where only one word is
        // allowed.
        return Type switch
        {
            OptionType.Int => $"{Name} needs a whole number{(details.Length > 0 ? " " + details : "")}{sample}.",
            OptionType.Float => $"{Name} needs a number{(details.Length > 0 ? " " + details : "")}{sample}.",
            OptionType.Hex => $"{Name} needs a hexadecimal byte{sample}.",
            OptionType.Enum => $"{Name} needs {string.Join(", ", Allowed![..^1])}{(Allowed!.Length > 1 ? " or " : "")}{Allowed![^1]}.",
            OptionType.Rational => Name + " needs a frame rate such as 24000/1001 or 23.976.",
            OptionType.Size => Name + " needs WxH" + sample + ".",
            OptionType.Pair => $"{Name} needs two {(PartsAreFloat ? "numbers" : "whole numbers")} a,b{(details.Length > 0 ? " (each " + details + ")" : "")}{sample}.",
            OptionType.Tuple => Name + " needs four whole numbers a,b,c,d" + sample + ".",
            _ => Name + ": the value is not valid" + sample + "."
        };
    }

    /// <summary>How a default is asked for back, in the way a person would have typed it.</summary>
    public static string? DefaultText(object? d) => d switch
    {
        null => null,
        bool b => b ? "true" : "false",
        double f => f.ToString("0.#######", CultureInfo.InvariantCulture),
        long l => l.ToString(CultureInfo.InvariantCulture),
        int n => n.ToString(CultureInfo.InvariantCulture),
        _ => d.ToString()
    };
}
