using Ace.Core.Catalog;
using Ace.Core.Play;
using Ace.Core.Settings;
namespace Ace.Core.Library;

// One version the launcher can offer.
public sealed record VersionChoice(
    string Key,                  // "E1_ENG.mkv"
    string Label,                // "English" — language only
    PlayTarget Target,
    bool Playable,
    string? Reason,             // why not playable
    string? Warning,            // informational note (game build/version)
    string? VideoPath,          // streams/<...>.video.mkv — what libmpv plays
    string? AudioPath);         // streams/<...>.audio.mkv — libmpv aid for 5.1/7.1

public sealed record LibraryEntry(
    string GameId,
    CatalogGame Game,
    string Title,
    IReadOnlyList<VersionChoice> Versions,
    string? NotPlayableReason)      // catalog-level reason; null when some version is playable
{
    /// <summary>
    /// Only the catalog-level reason decides this; Versions are not checked, so a playable entry
    /// can still yield no playable version.
    /// </summary>
    public bool IsPlayable => NotPlayableReason is null;
}
