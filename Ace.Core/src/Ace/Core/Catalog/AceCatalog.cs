/*
 * A catalog record: schema version, version string and games, plus init-only lists of key names
 * and pad controls.
 */
using System.Text.Json;

namespace Ace.Core.Catalog;
public sealed record AceCatalog(int SchemaVersion, string Version, IReadOnlyList<CatalogGame> Games)
{
    public IReadOnlyList<string> KeyNames { get; init; }
    public IReadOnlyList<string> PadControls { get; init; }
}
