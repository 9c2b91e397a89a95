namespace RennoRex.App.Input;

/// <summary>
/// One action's complete binding: the keys (any of which triggers it) and pad controls (any of
/// which triggers it — a binding containing a pad <i>combination</i> only fires on the
/// combination).
/// </summary>
public sealed record ActionBinding(int[] Keys, PadBinding[] Pads);

/// <summary>
/// What a triggered action does: an emulated input code, or one of ace's own functions.
/// </summary>
public readonly record struct Target(int Code, HostAction Host, string ActionId);
