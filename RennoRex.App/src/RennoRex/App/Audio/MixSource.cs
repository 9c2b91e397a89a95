namespace RennoRex.App.Audio;

/// <summary>
/// A sound that adds itself onto a block of interleaved stereo samples the mixer has already
/// filled, such as a board's own sound chips.
/// </summary>
public delegate void MixSource(Span<short> stereo);
