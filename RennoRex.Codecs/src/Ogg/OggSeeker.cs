using System;

namespace RennoRex.Codecs.Ogg;

// Every search only trusts bytes that decode as CRC-checked pages of the stream.
internal sealed class OggSeeker
{
    internal const int Step = 64 * 1024;

    private readonly OggPageReader _pages;
    private readonly uint _serial;
    private readonly long _length;

    public OggSeeker(OggPageReader pages, uint serial, long streamLength)
    {
        _pages = pages;
        _serial = serial;
        _length = Math.Max(0, streamLength);
    }

    // The stream's final granule. Garbled tails are stepped back past in bounded windows
    // until a page of the stream is found.
    public long LastGranule()
    {
        // Probing reads damaged and foreign bytes by design, so the corruption counter is restored
        // afterwards.
        int saved = _pages.BadPages;
        try
        {
            for (long end = _length; end > 0;)
            {
                // For a 200,000-byte stream the windows start at 134,464, 68,928, 3,392 and 0.
                long from = Math.Max(0, end - Step);
                long last = -1;
                _pages.SeekTo(from);
                // Only pages starting before `end` are read. Pages with granule -1 end no packet
                // and carry no position.
                while (_pages.ReadNextPage(out var page, end))
                    if (page.SerialNumber == _serial && page.GranulePosition != -1)
                        last = page.GranulePosition;
                if (last != -1) return last;
                end = from;
            }
            return -1;
        }
        finally { _pages.BadPages = saved; }
    }

    // The last page of the stream whose granule does not exceed `granule`, found by
    // bisection over byte offsets and a final linear scan.
    public long FindPageBefore(long granule, out long pageGranule)
    {
        int saved = _pages.BadPages;
        try
        {
            // If no page qualifies, the stream start is returned with pageGranule -1.
            long bestPos = 0, bestGranule = -1;
            long lo = 0, hi = _length;

            // lo only moves past a verified page at or below the target. Every page starting at or
            // after hi is past the target or not decodable.
            while (hi - lo > Step)
            {
                long probe = lo + (hi - lo) / 2;
                if (!NextKnownPage(probe, hi, out long pos, out long granulePos, out long endPos))
                {
                    hi = probe; // nothing decodable at or after the probe: the region above is clean
                    continue;
                }
                if (granulePos <= granule)
                {
                    bestPos = pos;
                    bestGranule = granulePos;
                    lo = endPos; // strictly increases: the page starts at or after `probe`
                }
                else
                {
                    hi = probe; // verified above the target: the answer lies below it
                }
            }

            // Once the range is at most one Step wide, it is scanned in full.
            _pages.SeekTo(lo);
            while (_pages.ReadNextPage(out var page, hi))
            {
                if (page.SerialNumber != _serial || page.GranulePosition == -1) continue;
                // Granules rise in file order, so the first page past the target ends the scan.
                if (page.GranulePosition > granule) break;
                bestPos = page.FilePosition;
                bestGranule = page.GranulePosition;
            }

            pageGranule = bestGranule;
            return bestPos;
        }
        finally { _pages.BadPages = saved; }
    }

    private bool NextKnownPage(long from, long limit, out long pos, out long granule, out long endPos)
    {
        _pages.SeekTo(from);
        while (_pages.ReadNextPage(out var page, limit))
        {
            if (page.SerialNumber != _serial || page.GranulePosition == -1) continue;
            pos = page.FilePosition;
            granule = page.GranulePosition;
            // First byte after the page.
            endPos = page.FilePosition + page.HeaderLength + page.BodyLength;
            return true;
        }
        pos = granule = endPos = 0;
        return false;
    }
}
