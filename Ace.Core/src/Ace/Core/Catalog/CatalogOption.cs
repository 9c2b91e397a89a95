namespace Ace.Core.Catalog;

/// <summary>
/// One public option an installer lets a player set — its parsed form.
/// </summary>
/// <param name="Name">The option's name.</param>
/// <param name="Type">The option's value type.</param>
/// <param name="Label">The display name.</param>
/// <param name="Help">The short blurb, shown next to the control.</param>
/// <param name="Details">Optional longer help.</param>
/// <param name="Visible">False for options the display won't show.</param>
/// <param name="Tool">True when the option belongs to a tool.</param>
/// <param name="Required">True when no default exists.</param>
/// <param name="Default">The built-in default; a typed value, or null when
/// <see cref="Required"/>.</param>
/// <param name="DefaultNote">The default in words, when the real default is
/// not known.</param>
/// <param name="Min">The lower bound; null when unbounded.</param>
/// <param name="Max">The upper bound; null when unbounded.</param>
/// <param name="MinExclusive">True when Min is an exclusive bound.</param>
/// <param name="Allowed">The legal values, in display order; null when not
/// restricted to a list.</param>
/// <param name="Pattern">The legal shape of the value; null when none.</param>
/// <param name="ValueName">The underlying variable name a display shows beside
/// the label.</param>
/// <param name="Unit">The measure of the value, shown after the entry; null
/// renders the value as-is.</param>
/// <param name="GroupId">The option group this option renders under; null is
/// the primary group.</param>
public sealed record CatalogOption(
    string Name,
    string Type,
    string Label,
    string Help,
    string Details,
    bool Visible,
    bool Tool,
    bool Required,
    object? Default,
    string? DefaultNote,
    double? Min,
    double? Max,
    bool MinExclusive,
    IReadOnlyList<string>? Allowed,
    string? Pattern,
    string? ValueName,
    string? Unit,
    string? GroupId)
{
    /// <summary>Labels for declared values, keyed by value; null when none
    /// are given.</summary>
    public IReadOnlyDictionary<string, string>? Choices { get; init; }

    /// <summary>Gets the label for a declared value (itself when undeclared).</summary>
    /// <param name="value">A declared value.</param>
    public string LabelOf(string value) =>
        Choices != null && Choices.TryGetValue(value, out var label) ? label : value;
}
