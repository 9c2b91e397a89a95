namespace Ace.Core.Catalog;

/// <summary>
/// One art asset supplied by a catalog game.
/// </summary>
/// <param name="Type">The asset role.</param>
/// <param name="Url">The image URL.</param>
/// <param name="Source">The asset's source, when known.</param>
public sealed record ArtRef(string Type, string Url, string? Source = null);
