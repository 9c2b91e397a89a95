/*
 * Sixty-four bytes stored inline as one value-type matrix.
 */
using System.Runtime.CompilerServices;

namespace RennoRex.Codecs.Mpeg2;

[InlineArray(64)]
internal struct QuantMatrix
{
    private byte _element;
}
