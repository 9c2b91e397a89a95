namespace Ace.Core.Play;

/// <param name="Chosen">
/// What the player chose inside the game, if it was reported; a null field means that value was never reported.
/// </param>
public sealed record PlayResult(int ExitCode, string Stderr, bool StartedOk, bool Cancelled, string Message, PlayerChoices? Chosen = null);
