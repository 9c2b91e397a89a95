/*
 * Four ints stored inline; PictureHeader uses this as its FCode field.
 */
using System.Runtime.CompilerServices;

namespace RennoRex.Codecs.Mpeg2;

[InlineArray(4)]
internal struct FCodes
{
    private int _element;
}
