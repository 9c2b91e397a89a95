namespace Ace.Core.Catalog;

/// <summary>
/// The metadata a catalog game carries for display.
/// </summary>
/// <param name="Title">The game's display title.</param>
/// <param name="Year">The release year, when known.</param>
/// <param name="Studio">The studio or developer, when known.</param>
/// <param name="Categories">The game's categories.</param>
/// <param name="Art">Catalog artwork, when known.</param>
/// <param name="ClipStart">The preview-clip window's start, in seconds.</param>
/// <param name="ClipEnd">The preview-clip window's end, in seconds.</param>
/// <param name="ThumbSeconds">The seek point for the card thumbnail, in seconds.</param>
public sealed record GameMeta(
    string Title,
    int? Year,
    string? Studio,
    IReadOnlyList<string> Categories,
    IReadOnlyList<ArtRef> Art,
    double? ClipStart,
    double? ClipEnd,
    double? ThumbSeconds)
{
    /// <summary>The explicit preview parts; empty when the clip window
    /// applies.</summary>
    public IReadOnlyList<ClipPart> Clips { get; init; } = Array.Empty<ClipPart>();

    /// <summary>Notes for the card panel.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The preview parts to play — Clips when given, else one part from the
    /// declared clip window, falling back to the given start and length.
    /// </summary>
    /// <param name="fallbackStart">The window start, when no start declared.</param>
    /// <param name="fallbackLength">The window length, when no end declared.</param>
    public IReadOnlyList<ClipPart> ClipParts(double fallbackStart, double fallbackLength)
    {
        // Any explicit part overrides the window entirely, and ClipStart and ClipEnd are then
        // ignored.
        if (Clips.Count > 0)
        {
            return Clips;
        }
        // Start and end fall back separately, so a declared ClipEnd is kept even when the start
        // comes from fallbackStart.
        var start = ClipStart ?? fallbackStart;
        // With no ClipEnd, the length counts from the resolved start. For example, ClipStart 30
        // and fallbackLength 15 give one part from 30 to 45.
        return new[] { new ClipPart(start, ClipEnd ?? start + fallbackLength) };
    }
}

/// <summary>One preview part of a game's clip.</summary>
/// <param name="Start">The part's start, in seconds.</param>
/// <param name="End">The part's end, in seconds.</param>
public sealed record ClipPart(double Start, double End);
