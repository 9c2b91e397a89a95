/*
 * Finds and validates Ogg pages in a stream through a 128 KiB window. Ensure refills and compacts
 * the window. ReadNextPage scans for the capture pattern, checks the version, the lengths and the
 * CRC, and copies each good page's segment table and body into shared arrays. Returned pages refer
 * to those arrays, so a page's contents hold only until the next page is read. Position is the
 * file offset of the next unread byte, and SeekTo moves it within the window or by seeking the
 * stream.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace RennoRex.Codecs.Ogg;

internal sealed class OggPageReader
{
    private const int BufferSize = 128 * 1024;
    private readonly Stream _s;
    private int _start, _end;
    private long _bufFilePos;
    private bool _eof;

    private readonly byte[] _buf = new byte[BufferSize];
    private readonly byte[] _segTable = new byte[255];
    private readonly byte[] _body = new byte[255 * 255];

    public OggPageReader(Stream s)
    {
        _s = s;
        _bufFilePos = s.CanSeek ? s.Position : 0;
    }

    public long Position => _bufFilePos + _start;

    public int BadPages { get; internal set; }

    public void SeekTo(long bytePosition)
    {
        if (bytePosition < 0) bytePosition = 0;
        // A target inside the buffered window only moves _start; outside the window, a
        // non-seekable stream keeps its position.
        if (bytePosition >= _bufFilePos && bytePosition <= _bufFilePos + _end)
        {
            _start = (int)(bytePosition - _bufFilePos);
            return;
        }
        if (!_s.CanSeek) return;
        try { _s.Seek(bytePosition, SeekOrigin.Begin); }
        catch (IOException) { }
        _bufFilePos = bytePosition;
        _start = _end = 0;
        _eof = false;
    }

    private bool Ensure(int n)
    {
        if (_end - _start >= n) return true;

        // Shifts unread bytes to the front when the request would run past the buffer. The largest
        // page, 27 + 255 + 255*255 = 65307 bytes, always fits after this shift.
        if (_start + n > _buf.Length)
        {
            Buffer.BlockCopy(_buf, _start, _buf, 0, _end - _start);
            _bufFilePos += _start;
            _end -= _start;
            _start = 0;
        }

        while (_end - _start < n && !_eof)
        {
            int r;
            try { r = _s.Read(_buf, _end, _buf.Length - _end); }
            catch (IOException) { r = 0; }
            if (r <= 0) _eof = true;
            else _end += r;
        }
        return _end - _start >= n;
    }

    public bool ReadNextPage(out OggPage page)
        => ReadNextPage(out page, long.MaxValue);

    // captureLimit is exclusive and absolute: a page starting at or past it is not returned.
    public bool ReadNextPage(out OggPage page, long captureLimit)
    {
        page = default;
        while (true)
        {
            if (Position >= captureLimit)
                return false;

            if (!Ensure(27))
            {
                _start = _end;
                return false;
            }

            int hit = _buf.AsSpan(_start, _end - _start).IndexOf("OggS"u8);
            if (hit < 0)
            {
                // Keeps the last three bytes so that a pattern split across reads is still found.
                _start = Math.Max(_start, _end - 3);
                continue;
            }
            if (_bufFilePos + _start + hit >= captureLimit)
            {
                // A pattern at or past the limit is not returned; the window is advanced to the
                // limit, or to the buffered end if that is nearer.
                _start = (int)Math.Min(_end, captureLimit - _bufFilePos);
                return false;
            }
            _start += hit;

            if (!Ensure(27)) { _start = _end; return false; }
            // Failures step one byte past the pattern, so a real page starting inside a bad
            // candidate is still found.
            if (_buf[_start + 4] != 0) { _start += 1; BadPages++; continue; }

            int nSeg = _buf[_start + 26];
            int headerLen = 27 + nSeg;
            if (!Ensure(headerLen)) { _start += 1; BadPages++; continue; }

            int bodyLen = 0;
            for (int i = 0; i < nSeg; i++) bodyLen += _buf[_start + 27 + i];
            if (!Ensure(headerLen + bodyLen)) { _start += 1; BadPages++; continue; }

            var header = new ReadOnlySpan<byte>(_buf, _start, headerLen);
            var body = new ReadOnlySpan<byte>(_buf, _start + headerLen, bodyLen);
            // Header layout used here: flags at byte 5, granule at 6, serial at 14, sequence at
            // 18, CRC at 22 and segment count at 26.
            uint crc = BinaryPrimitives.ReadUInt32LittleEndian(header[22..]);
            if (OggCrc.Compute(header, body) != crc)
            {
                _start += 1;
                BadPages++;
                continue;
            }

            byte hf = header[5];
            var segs = header.Slice(27, nSeg);
            segs.CopyTo(_segTable);
            body.CopyTo(_body);

            page = new OggPage
            {
                FilePosition = _bufFilePos + _start,
                Continued = (hf & 0x01) != 0,
                Bos = (hf & 0x02) != 0,
                Eos = (hf & 0x04) != 0,
                GranulePosition = BinaryPrimitives.ReadInt64LittleEndian(header[6..]),
                SerialNumber = BinaryPrimitives.ReadUInt32LittleEndian(header[14..]),
                SequenceNumber = BinaryPrimitives.ReadUInt32LittleEndian(header[18..]),
                SegmentCount = nSeg,
                SegmentTable = _segTable,
                Body = _body,
                BodyLength = bodyLen,
                HeaderLength = headerLen,
            };

            _start += headerLen + bodyLen;
            return true;
        }
    }
}
