/*
 * Explicit values 1 to 3 mirror the 3-bit wire code, so a read field casts directly.
 */
namespace RennoRex.Codecs.Mpeg2;

/// <summary>picture_coding_type, 3 bits.</summary>
internal enum PictureCodingType
{
    I = 1,
    P = 2,
    B = 3
}
