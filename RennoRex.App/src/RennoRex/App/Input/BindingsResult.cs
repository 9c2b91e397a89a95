namespace RennoRex.App.Input;
using System.Collections.Generic;
using RennoRex.App.Cli;

/// <summary>Outcome of reading a bindings file: the table when it loaded, plus diagnostics.</summary>
public sealed class BindingsResult
{
    public BindingTable? Table { get; init; }
    public List<string> Errors { get; } = new();
    public List<Finding> Warnings { get; } = new();
    public bool FileMissing { get; init; }
    /// <summary>
    /// Warnings do not affect Ok; a missing file fails even with no errors.
    /// </summary>
    public bool Ok => Errors.Count == 0 && !FileMissing;
}
