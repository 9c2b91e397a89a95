/*
 * Immutable records describe a catalog game: its launch mode, fixed arguments, required options,
 * ROM archive, controls, option groups and bindable actions.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Ace.Core.Catalog;

public sealed record CatalogGame(
    string Id,
    string Title,
    string Mode,
    IReadOnlyList<string> FixedArgs,
    IReadOnlyList<string> RequiredOptions,
    string RomZip,
    IReadOnlyList<CatalogControl> Controls,
    IReadOnlyList<CatalogGroup> Groups,
    GameMeta? Meta = null,
    IReadOnlyList<CatalogAction>? ActionList = null)
{
    /// <summary>
    /// A null ActionList yields an empty array, so callers can enumerate without null checks.
    /// </summary>
    public IReadOnlyList<CatalogAction> Actions => ActionList ?? Array.Empty<CatalogAction>();
    /// <summary>
    /// The comparison is case-sensitive, so "Singe" gives false.
    /// </summary>
    public bool IsSinge => Mode == "singe";
    /// <summary>
    /// Searches every group in order and returns the first case-insensitive name match, so a
    /// duplicate in a later group is never found; null when absent.
    /// </summary>
    public CatalogOption? Option(string name) =>
        Groups.SelectMany(g => g.Options).FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
    public bool HasOption(string name) => Option(name) is not null;
}

public sealed record CatalogControl(string Action, string Keyboard, string Gamepad);

public sealed record CatalogAction(
    string Id,
    string Label,
    string? Description,
    string? Kind,
    IReadOnlyList<string> DefaultKeys,
    IReadOnlyList<string> DefaultPads);

public sealed record CatalogGroup(string Id, string Label, IReadOnlyList<CatalogOption> Options);
