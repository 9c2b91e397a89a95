/*
 * Plain fields of a group header: a time code and two flags.
 */
namespace RennoRex.Codecs.Mpeg2;

internal struct GroupHeader
{
    public int TimeCode;
    public bool ClosedGop;
    public bool BrokenLink;
}
