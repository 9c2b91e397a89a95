namespace RennoRex.Codecs.Mpeg2;

/// <summary>
/// f_code[s][t] from picture_coding_extension: forward and backward, horizontal and vertical.
/// </summary>
[System.Runtime.CompilerServices.InlineArray(4)]
internal struct FCodes { private int _element; }
