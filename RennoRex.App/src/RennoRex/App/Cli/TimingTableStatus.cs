namespace RennoRex.App.Cli;

/// <summary>
/// What timing table the current files give the game, as plain facts.
/// </summary>
public sealed record TimingTableStatus(bool Applicable, string Status, bool UsedByRun, string File, int Entries, string Reason, string[] BuildArgs);
