using Ace.Core.Catalog;

namespace Ace.Core.Play;

public sealed record PlayTarget(CatalogGame Game, string RomsPath, string? FrameFile, string? Script,
    string VersionKey)
{
    /// <summary>Overrides are keyed by game; Singe sessions share one key per script.</summary>
    public string SettingsKey => GameKey ?? (Script is null ? Game.Id : "singe:" + Path.GetFileNameWithoutExtension(Script).ToLowerInvariant());

    /// <summary>
    /// When set, this replaces the derived key. Otherwise script "Maze.singe" gives "singe:maze".
    /// </summary>
    public string? GameKey { get; init; }
}
