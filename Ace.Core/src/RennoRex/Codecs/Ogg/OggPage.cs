namespace RennoRex.Codecs.Ogg;

/// <summary>Fields of an Ogg page that callers need. The segment table and body are valid until the next page is read.</summary>
internal struct OggPage
{
    public long FilePosition;        // offset of the 'O' of "OggS"
    public uint SerialNumber;        // bitstream serial
    public long GranulePosition;     // -1 if no packet ends on this page
    /// <summary>
    /// Increases by one per page of a bitstream, so a gap means a lost page.
    /// </summary>
    public uint SequenceNumber;
    public bool Continued;           // first segment continues a packet from the previous page
    public bool Bos;                 // first page of the logical bitstream
    public bool Eos;                 // last page of the logical bitstream
    public int SegmentCount;
    /// <summary>
    /// Read only SegmentCount and BodyLength entries; the arrays can be larger.
    /// </summary>
    public byte[] SegmentTable;
    public byte[] Body;
    public int BodyLength;
    public int HeaderLength;         // bytes consumed from the stream for this page header
}
