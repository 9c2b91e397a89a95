/*
 * Holds the parsed fields of an MPEG-2 group-of-pictures header.
 */
namespace RennoRex.Codecs.Mpeg2;

/// <summary>group_of_pictures_header.</summary>
internal struct GroupHeader
{
    public int TimeCode;
    public bool ClosedGop;
    public bool BrokenLink;
}
