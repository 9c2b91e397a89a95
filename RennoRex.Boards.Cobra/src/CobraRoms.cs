using System.Diagnostics.CodeAnalysis;

namespace RennoRex.Boards.Cobra;

/// <summary>The set of ROM images for the Cobra Command board — raw binary.
/// <see cref="Main"/> (16, 32 or 48 KiB) ends at $FFFF of the MAIN space; <see cref="Sound"/> is the
/// 8 KiB sound program at $E000-$FFFF of the sound space.</summary>
[SuppressMessage("Minor Code Smell", "S1172", Justification = "Sound is used.")]
public sealed record CobraRoms(byte[] Main, byte[] Sound, byte[] Gfx0, byte[] Gfx1);
