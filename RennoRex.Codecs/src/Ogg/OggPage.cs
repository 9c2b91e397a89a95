/*
 * Fields of one parsed Ogg page, with its segment table and body held as byte arrays beside their
 * counted lengths.
 */
namespace RennoRex.Codecs.Ogg;

/// <summary>One Ogg page.</summary>
internal struct OggPage
{
    public long FilePosition;
    public uint SerialNumber;
    public long GranulePosition;
    public uint SequenceNumber;
    public bool Continued;
    public bool Bos;
    public bool Eos;
    public int SegmentCount;
    public byte[] SegmentTable;
    public byte[] Body;
    public int BodyLength;
    public int HeaderLength;
}
