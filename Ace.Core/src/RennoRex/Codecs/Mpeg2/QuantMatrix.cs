namespace RennoRex.Codecs.Mpeg2;

/// <summary>A 64 entry quantiser matrix in zigzag order.</summary>
[System.Runtime.CompilerServices.InlineArray(64)]
internal struct QuantMatrix { private byte _element; }
