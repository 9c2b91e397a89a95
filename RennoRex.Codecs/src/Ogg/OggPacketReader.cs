/*
 * Reassembles packets of one logical stream from CRC-checked pages. NextPage pulls pages from
 * OggPageReader, keeps only the first serial seen, and tracks sequence gaps and Continued flags.
 * ReadPacket joins lacing segments across pages into a reused buffer. A packet is complete at the
 * first segment shorter than 255; bytes of a packet still open at a page end stay in _pkt, counted
 * by _partialLen. The returned segment points into that buffer and is overwritten by the next
 * call.
 */
using System;

namespace RennoRex.Codecs.Ogg;

internal sealed class OggPacketReader
{
    private readonly OggPageReader _pages;
    private OggPage _page;
    private int _segIdx, _bodyPos;
    private int _partialLen;
    private bool _serialKnown, _sawData, _needStart, _haveSeq, _ended, _eosPending;
    private uint _lastSeq;
    internal const int MaxPacketBytes = 1 << 24;
    private readonly int _maxPacket;
    /// <summary>
    /// Index of the last segment on the page shorter than 255, where its last complete packet ends;
    /// it is -1 when every segment is 255 and nothing finishes on the page.
    /// </summary>
    private int _lastEndSeg = -1;
    private byte[] _pkt = new byte[1 << 12];

    public OggPacketReader(OggPageReader pages) : this(pages, MaxPacketBytes) { }

    internal OggPacketReader(OggPageReader pages, int maxPacketBytes)
    {
        _pages = pages;
        _maxPacket = maxPacketBytes;
    }

    internal int DroppedPackets { get; private set; }
    internal int PageGaps { get; private set; }
    public uint SerialNumber { get; private set; }

    public bool ReadPacket(out ArraySegment<byte> packet, out long pageGranule,
                           out bool endsPage, out long pagePosition)
    {
        packet = default;
        pageGranule = -1;
        endsPage = false;
        pagePosition = 0;

        int total;
        while (true)
        {
            if (_ended) return false;
            if (_segIdx >= _page.SegmentCount)
            {
                if (_eosPending) { _ended = true; return false; }
                if (!NextPage()) return false;
            }

            var seg = _page.SegmentTable;
            int n = _page.SegmentCount, i = _segIdx;
            int payload = 0;
            bool ends = false;
            // Example: segments 255, 255, 10 make one 520-byte run that ends the packet. A page
            // ending on a 255 segment leaves ends false, and those bytes are carried over to the
            // next page.
            while (i < n) { int len = seg[i++]; payload += len; if (len < 255) { ends = true; break; } }

            total = _partialLen + payload;
            // An oversize packet discards the rest of the page and, through _needStart, any
            // following pages that continue it.
            if (total > _maxPacket)
            {
                DroppedPackets++;
                _partialLen = 0;
                _segIdx = n;
                _needStart = true;
                continue;
            }

            if (total > _pkt.Length) Array.Resize(ref _pkt, Math.Max(total, _pkt.Length * 2));
            Buffer.BlockCopy(_page.Body, _bodyPos, _pkt, _partialLen, payload);
            _bodyPos += payload;
            _segIdx = i;
            if (ends) break;
            _partialLen = total;
        }

        _partialLen = 0;
        packet = new ArraySegment<byte>(_pkt, 0, total);
        pageGranule = _page.GranulePosition;
        // True when the packet ends on the page's last terminating segment, so the page granule
        // belongs to this packet.
        endsPage = _segIdx - 1 == _lastEndSeg;
        pagePosition = _page.FilePosition;
        return true;
    }

    public void Reset() => Reset(skipContinuedPages: true);

    // After a reset, pages that continue a packet begun earlier are skipped. Callers
    // re-entering data inside a stream whose earlier packets are already decoded ask
    // for no skipping.
    public void Reset(bool skipContinuedPages)
    {
        _partialLen = 0;
        _segIdx = _page.SegmentCount;
        _needStart = skipContinuedPages;
        _haveSeq = false;
        _ended = false;
        _eosPending = false;
        // Past the start of the file, data counts as already seen, so a BOS page met after the
        // reset ends the stream.
        _sawData = _pages.Position > 0;
    }

    private bool NextPage()
    {
        OggPage page;
        bool gap;
        while (true)
        {
            if (!_pages.ReadNextPage(out page))
                return false;

            if (!_serialKnown)
            {
                SerialNumber = page.SerialNumber;
                _serialKnown = true;
            }
            else if (page.SerialNumber != SerialNumber)
            {
                // A BOS page after this stream's data marks the start of a following chained
                // stream, which ends this reader; other foreign pages are skipped.
                if (page.Bos && _sawData) { _ended = true; return false; }
                continue;
            }
            else if (page.Bos && _sawData)
            {
                _ended = true;
                return false;
            }

            if (!page.Bos) _sawData = true;

            // Sequence numbers must rise by one; any other step counts as a gap.
            gap = _haveSeq && page.SequenceNumber != _lastSeq + 1;
            if (gap) PageGaps++;
            _lastSeq = page.SequenceNumber;
            _haveSeq = true;

            if (_needStart && !page.Continued)
                _needStart = false;
            if (!_needStart)
                break;
        }

        _page = page;
        _segIdx = 0;
        _bodyPos = 0;
        _lastEndSeg = -1;
        for (int i = page.SegmentCount - 1; i >= 0; i--)
            if (page.SegmentTable[i] < 255)
            {
                _lastEndSeg = i;
                break;
            }
        _eosPending = page.Eos;

        // A fresh page cannot complete an earlier partial packet, so that partial is dropped.
        if (!page.Continued)
        {
            _partialLen = 0;
        }
        else if (gap || _partialLen == 0)
        {
            _partialLen = 0;
            // The page continues a packet whose start was lost, so its leading fragment, up to the
            // first segment under 255, is skipped. Example: segments 255, 40 skip two segments and
            // 295 body bytes.
            int idx = 0, pos = 0;
            while (idx < page.SegmentCount)
            {
                int len = page.SegmentTable[idx++];
                pos += len;
                if (len < 255) break;
            }
            _segIdx = idx;
            _bodyPos = pos;
        }
        return true;
    }
}
