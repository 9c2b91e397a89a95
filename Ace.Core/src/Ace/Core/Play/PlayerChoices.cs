namespace Ace.Core.Play;

/// <summary>Settings the player changed inside the game, as reported by ypaul2i on exit.</summary>
public sealed record PlayerChoices(double? Volume, bool? FullScreen);
