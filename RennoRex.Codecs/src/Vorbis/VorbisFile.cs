/*
 * Turns an Ogg Vorbis stream into 16-bit stereo or native float frames addressed by sample
 * position. The constructor decodes up to the first page that carries a granule to derive the
 * start granule, and asks OggSeeker for the last one to get the length. Read and ReadFloat pull
 * frames through Fill, which drops _discard frames, emits pending _silence, serves buffered _pcm
 * and otherwise calls DecodeNext. DecodeNext advances _cursor and trims or pads against page
 * granules once new damage appears. Seek probes pages by granule, checks the landing point with
 * Vote, and can fall back to decoding from the start.
 */
using RennoRex.Codecs.Ogg;

namespace RennoRex.Codecs.Vorbis;

/// <summary>
///     Dekodiert eine Ogg-Vorbis-Datei zu PCM und unterstuetzt Suchen.
/// </summary>
public sealed class VorbisFile : IDisposable
{
    /// <summary>
    /// Number of granules after the first that Vote collects; the votes buffer holds this plus one.
    /// </summary>
    private const int VoteLookahead = 4;

    /// <summary>Luecken zwischen Granules werden hoechstens so viele Sekunden mit Stille aufgefuellt.</summary>
    public const int MaxGapSeconds = 60;

    private readonly Stream _stream;
    private readonly OggPageReader _pages;
    private readonly OggSeeker _seeker;
    /// <summary>
    /// Granule of the stream's last page, treated as unknown when negative.
    /// </summary>
    private readonly long _lastGranule;
    private OggPacketReader _packets;
    private readonly VorbisDecoder _decoder;
    /// <summary>
    /// Byte offset of the page holding the first audio packet, or long.MaxValue when none was
    /// found; Seek decodes linearly instead of using any page before it.
    /// </summary>
    private readonly long _firstAudioPage;
    /// <summary>
    /// _start may be negative when the first page granule is smaller than the frames decoded up to
    /// it, and _origin clamps it at 0. Example: _start = -300 gives _origin = 0, and Seek(0) then
    /// discards the first 300 decoded frames.
    /// </summary>
    private readonly long _start;
    private readonly long _origin;
    private readonly long _endGranule;

    private readonly float[] _pcm; // blockSize1 * Channels
    private int _pcmPosition;
    private int _pcmLength;
    private long _silence;
    /// <summary>
    /// Granule position just after the frames of the last decoded packet.
    /// </summary>
    private long _cursor;
    private long _discard;
    private bool _eof;
    /// <summary>
    /// Damage() value at the last granule check, so DecodeNext corrects timing only when damage has
    /// appeared since then.
    /// </summary>
    private long _damageMark;

    private VorbisFile(Stream stream, OggPageReader pages, OggPacketReader packets, VorbisDecoder decoder)
    {
        _stream = stream;
        _pages = pages;
        _packets = packets;
        _decoder = decoder;
        _pcm = new float[decoder.BlockSize1 * decoder.Channels];
        _seeker = new OggSeeker(pages, packets.SerialNumber, stream.Length);

        long lastG = _seeker.LastGranule();
        _lastGranule = lastG;
        // The scan below may count bad pages; the count is restored afterwards so BadPages starts
        // from this value.
        int cleanBadPages = _pages.BadPages;

        // Erste Audio-Seite finden und die Startgranule aus der ersten Granule ableiten.
        Rewind();
        _firstAudioPage = -1;
        long audioFramesPrev = 0, startGranule = 0;
        // Decodes packets until the first one that ends a page with a granule, summing the frames
        // they produced; the first packet after Rewind yields 0.
        while (_packets.ReadPacket(
                   out ArraySegment<byte> packet, out long granule, out bool isLast, out long pagePosition))
        {
            if (_firstAudioPage < 0)
            {
                _firstAudioPage = pagePosition;
            }

            audioFramesPrev += _decoder.DecodePacket(packet, _pcm);

            if (!isLast || granule < 0)
            {
                continue;
            }

            // When that page is also the last page, its granule minus the frames so far is used,
            // clamped at 0. Otherwise Vote checks it against later pages, and the result may be
            // negative.
            if (granule == lastG)
            {
                startGranule = Math.Max(0, granule - audioFramesPrev);
            }
            else
            {
                startGranule = Vote(granule, _decoder.LastBlockSize, out _) - audioFramesPrev;
            }
            break;
        }

        if (_firstAudioPage < 0)
        {
            _firstAudioPage = long.MaxValue;
        }

        _start = startGranule;
        _origin = Math.Max(0, startGranule);
        // _endGranule is at least _origin, and is long.MaxValue when the last granule is unknown,
        // in which case TotalSamples is -1.
        _endGranule = lastG >= 0 ? Math.Max(lastG, _origin) : long.MaxValue;
        TotalSamples = lastG >= 0 ? _endGranule - _origin : -1;

        DamagedPacketsBefore = _decoder.DamagedPackets;
        _pages.BadPages = cleanBadPages;

        // The scan and Vote consumed packets, so decoding restarts from the first audio packet
        // with _discard set for position 0.
        StartLinear();
        SeekTarget(0);
    }

    public static VorbisFile Open(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("No such file", path);
        }

        FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        try
        {
            OggPageReader pages = new(stream);
            OggPacketReader packets = new(pages);
            byte[][] header = new byte[3][];
            for (int i = 0; i < 3; i++)
            {
                if (!packets.ReadPacket(out ArraySegment<byte> p, out _, out _, out _))
                {
                    throw new InvalidDataException("Not an Ogg Vorbis file");
                }
                header[i] = p.AsSpan().ToArray();
            }

            VorbisDecoder decoder;
            try
            {
                decoder = new VorbisDecoder(header[0], header[1], header[2]);
            }
            catch (InvalidDataException ex)
            {
                throw new InvalidDataException("Not an Ogg Vorbis file", ex);
            }
            return new VorbisFile(stream, pages, packets, decoder);
        }
        catch
        {
            // Every failure after the stream was opened, including a throwing decoder constructor,
            // disposes the stream before rethrowing.
            stream.Dispose();
            throw;
        }
    }

    public int Channels => _decoder.Channels;
    public int SampleRate => _decoder.SampleRate;

    /// <summary>Gesamtlaenge in Frames, -1 wenn unbekannt.</summary>
    public long TotalSamples { get; }

    /// <summary>Aktuelle Position in Frames.</summary>
    public long Position { get; private set; }

    internal int BlockSize0 => _decoder.BlockSize0;
    internal int BlockSize1 => _decoder.BlockSize1;
    internal long StartGranule => _start;

    /// <summary>Beschaedigte Pakete seit dem Oeffnen, ohne die beim Einlesen gezaehlten.</summary>
    internal int DamagedPackets => _decoder.DamagedPackets - DamagedPacketsBefore;

    private int DamagedPacketsBefore { get; }

    /// <summary>Kopplungsbins mit Magnitude 0 und Winkel ungleich 0.</summary>
    internal long CouplingZeroMagnitudeBins => _decoder.CouplingZeroMagnitudeBins;

    /// <summary>Seitensuchen waehrend des Suchens.</summary>
    internal long SeekPages { get; private set; }

    /// <summary>Suchen, die auf lineares Dekodieren ab Anfang zurueckgefallen sind.</summary>
    internal long SeeksFromStart { get; private set; }

    /// <summary>Gelesene Audio-Pakete mit kurzem Block.</summary>
    internal long ShortBlocks { get; private set; }

    /// <summary>Gelesene Audio-Pakete mit langem Block.</summary>
    internal long LongBlocks { get; private set; }

    internal long PacketsDecoded { get; private set; }
    internal int BadPages => _pages.BadPages;
    internal long GapFrames { get; private set; }
    internal long CutFrames { get; private set; }
    internal long GranuleMismatches { get; private set; }

    public void Seek(long sample)
    {
        if (sample < 0)
        {
            sample = 0;
        }

        if (TotalSamples >= 0 && sample > TotalSamples)
        {
            sample = TotalSamples;
        }

        // target is in granule units. search starts there and moves backwards after each rejected
        // page, for at most 8 probes.
        long target = sample + _origin;
        long search = target;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            SeekPages++;
            long pageStart = _seeker.FindPageBefore(search, out long pageGranule);
            if (pageGranule < 0 || pageStart < _firstAudioPage)
            {
                break; // Keine passende Audio-Seite: linear suchen
            }

            _pages.SeekTo(pageStart);
            // ResetOutput also resets the decoder, so the first decoded packet after the page only
            // fills the overlap.
            _packets.Reset(false);
            ResetOutput();

            long startG = long.MaxValue;
            long firstPageGranule;
            // If Prime fails, startG stays long.MaxValue, so only the page granule moves the
            // search back.
            if (Prime(out firstPageGranule))
            {
                startG = Vote(firstPageGranule, _decoder.LastBlockSize, out bool confirmed);
                // Only a confirmed start at or before target is used, after re-reading the page
                // because Vote consumed packets without decoding them. Other outcomes continue the
                // search before the smaller granule.
                if (!confirmed)
                {
                    // Keine Uebereinstimmung: die Granule der Seite gilt ohne Bestaetigung.
                    startG = firstPageGranule;
                }
                else if (startG <= target)
                {
                    // Die Abstimmung hat Pakete verbraucht: neu ab der Seite aufsetzen.
                    _pages.SeekTo(pageStart);
                    _packets.Reset(false);
                    ResetOutput();
                    Prime(out _);
                    // Frames of the packets following the primed one count on from startG, and
                    // SeekTarget discards everything up to the target.
                    _cursor = startG;
                    _damageMark = Damage();
                    SeekTarget(sample);
                    return;
                }
            }

            // Seite liegt hinter dem Ziel: vor der kleineren der beiden Granules weitersuchen.
            search = Math.Min(pageGranule, startG) - 1;
            // Example: pageGranule 100000 and startG 99000 continue with search 98999; a negative
            // search ends probing.
            if (search < 0)
            {
                break;
            }
        }

        // Rueckfall: linear ab Anfang dekodieren.
        SeeksFromStart++;
        StartLinear();
        SeekTarget(sample);
    }

    public int Read(Span<short> interleavedStereo)
    {
        int frames = interleavedStereo.Length / 2;
        int produced = 0;
        int source = 0, sourceRight;
        int chs = _decoder.Channels;

        // Mono fills both outputs from channel 0. For 2, 4 or more than 8 channels the right
        // output is channel 1, and for 3 and 5 to 8 channels it is channel 2, since the Vorbis
        // order puts the centre at index 1 there.
        if (chs == 1)
        {
            sourceRight = 0;
        }
        else
        {
            bool leftRightFirst = chs == 2 || chs == 4;
            sourceRight = leftRightFirst || chs > 8 ? 1 : 2;
        }

        while (produced < frames)
        {
            int available = Fill(frames - produced);
            if (available == 0)
            {
                break;
            }

            if (available < 0)
            {
                // Luecke: Stille ausgeben.
                available = -available;
                interleavedStereo.Slice(produced * 2, available * 2).Clear();
            }
            else
            {
                int src = _pcmPosition * chs;
                Span<short> dst = interleavedStereo.Slice(produced * 2, available * 2);
                for (int i = 0; i < available; i++)
                {
                    dst[2 * i] = ToS16(_pcm[src + source]);
                    dst[2 * i + 1] = ToS16(_pcm[src + sourceRight]);
                    src += chs;
                }
                _pcmPosition += available;
            }

            produced += available;
            Position += available;
        }

        return produced;
    }

    /// <summary>
    ///     Liefert Float-Samples in der Kanalanordnung der Datei.
    /// </summary>
    public int ReadFloat(Span<float> interleavedNative)
    {
        int chs = _decoder.Channels;
        int frames = interleavedNative.Length / chs;
        int produced = 0;
        while (produced < frames)
        {
            int available = Fill(frames - produced);
            if (available == 0)
            {
                break;
            }

            if (available < 0)
            {
                available = -available;
                interleavedNative.Slice(produced * chs, available * chs).Clear();
            }
            else
            {
                _pcm.AsSpan(_pcmPosition * chs, available * chs).CopyTo(interleavedNative.Slice(produced * chs));
                _pcmPosition += available;
            }

            produced += available;
            Position += available;
        }

        return produced;
    }

    public void Dispose() => _stream.Dispose();

    /// <summary>
    /// Scales by 32768, rounds and clamps: 0.5 gives 16384, 1.0 gives 32768 and is clamped to
    /// 32767, and -1.0 gives -32768.
    /// </summary>
    internal static short ToS16(float v)
    {
        float s = MathF.Round(v * 32768f);
        return s >= 32767f ? (short)32767 : s <= -32768f ? (short)-32768 : (short)s;
    }

    /// <summary>
    ///     Liefert &gt;0 verfuegbare PCM-Frames ab <see cref="_pcmPosition"/>, 0 am Ende,
    ///     negativ die Anzahl Frames Stille (hoechstens <paramref name="max"/>).
    /// </summary>
    private int Fill(int max)
    {
        // While _discard is positive it drops pending silence first, then buffered frames, then
        // decodes more. Only after that does it hand out frames, capped by both the end granule
        // and max.
        for (;;)
        {
            if (_discard > 0)
            {
                if (_silence > 0)
                {
                    long drop = Math.Min(_silence, _discard);
                    _silence -= drop;
                    _discard -= drop;
                }
                else if (_pcmPosition < _pcmLength)
                {
                    int drop = (int)Math.Min(_pcmLength - _pcmPosition, _discard);
                    _pcmPosition += drop;
                    _discard -= drop;
                }
                else if (_eof || !DecodeNext())
                {
                    return 0;
                }
                continue;
            }

            // Example: _endGranule 10000, _origin 500 and Position 9400 leave 100 frames.
            long framesLeft = _endGranule - (Position + _origin);
            if (framesLeft <= 0)
            {
                // Ende erreicht: Rest verwerfen.
                CutFrames += _silence + (_pcmLength - _pcmPosition);
                _silence = 0;
                _pcmPosition = _pcmLength;
                _eof = true;
                return 0;
            }

            int capacity = (int)Math.Min(framesLeft, max);
            // Silence set by DecodeNext is output before the same packet's frames, so a gap goes
            // in ahead of the audio that closes it.
            if (_silence > 0)
            {
                int w = (int)Math.Min(_silence, capacity);
                _silence -= w;
                return -w;
            }

            if (_pcmPosition < _pcmLength)
            {
                return Math.Min(_pcmLength - _pcmPosition, capacity);
            }

            if (_eof || !DecodeNext())
            {
                return 0;
            }
        }
    }

    /// <summary>
    ///     Dekodiert das naechste Audio-Paket und gleicht es mit der Granule der Seite ab:
    ///     Ueberschuss wird abgeschnitten, eine Luecke mit Stille gefuellt.
    /// </summary>
    private bool DecodeNext()
    {
        // Decodes packets until one produces frames or leaves silence to emit; when the packets
        // run out it sets _eof.
        while (_packets.ReadPacket(
                   out ArraySegment<byte> packet, out long granule, out bool isLast, out _))
        {
            // Blockgroessen-Statistik.
            int block = _decoder.PeekBlockSize(packet);
            if (block == _decoder.BlockSize0 && block != _decoder.BlockSize1)
            {
                ShortBlocks++;
            }
            else if (block != 0)
            {
                LongBlocks++;
            }

            int produced = _decoder.DecodePacket(packet, _pcm);
            PacketsDecoded++;
            long after = _cursor + produced;

            // Only the last packet of a page that carries a granule is checked, comparing the
            // frame count since the last anchor with that granule.
            if (isLast && granule >= 0)
            {
                // Damage() packs the page, gap, dropped-packet and decoder counters into one long
                // by shifts, and is used only to see whether any of them changed.
                long damageNow = Damage();
                // Without new damage a mismatch is only counted, except on the end-granule page,
                // and _cursor keeps the decoded count. With new damage the output is trimmed or
                // padded to the granule.
                if (after != granule && damageNow == _damageMark)
                {
                    // Ohne neuen Schaden wird die Abweichung nur gezaehlt, nicht korrigiert.
                    if (granule != _endGranule)
                    {
                        GranuleMismatches++;
                    }
                }
                else if (after > granule)
                {
                    // Frames are cut from the end of this packet, never more than it produced.
                    // Example: _cursor 1000, produced 1024 and granule 1800 give after 2024 and a
                    // cut of 224, leaving 800.
                    long cut = Math.Min(after - granule, produced);
                    produced -= (int)cut;
                    CutFrames += cut;
                    after -= cut;
                }
                else if (after < granule)
                {
                    // The gap is capped at MaxGapSeconds of audio, e.g. 2,646,000 frames at 44100
                    // Hz, but _cursor still jumps to the granule.
                    long gap = Math.Min(granule - after, (long)MaxGapSeconds * _decoder.SampleRate);
                    _silence = gap;
                    GapFrames += gap;
                    after = granule;
                }
                _damageMark = damageNow;
            }

            _cursor = after;
            _pcmPosition = 0;
            _pcmLength = produced;
            // A packet with no frames and no gap, such as the first after a reset, does not end
            // the call.
            if (produced <= 0 && _silence <= 0)
            {
                continue;
            }
            return true;
        }

        _eof = true;
        return false;
    }

    /// <summary>
    ///     Summierter Schadenszaehler aus Ogg-Seiten, Paketen und Decoder.
    /// </summary>
    private long Damage() => _pages.BadPages
                             + ((long)_packets.PageGaps << 16)
                             + ((long)_packets.DroppedPackets << 32)
                             + ((long)_decoder.DamagedPackets << 40);

    /// <summary>
    ///     Bestimmt die Startgranule per Mehrheit ueber die naechsten Granules, bereinigt um die Blockueberlappung.
    /// </summary>
    /// <param name="confirmed">
    ///     True, wenn es nur eine Stimme gibt oder die Mehrheit mindestens zwei Stimmen hat.
    /// </param>
    private long Vote(long g0, int prevBlock, out bool confirmed)
    {
        // Each later granule is projected back by subtracting drift, the frames the intervening
        // packets produce (prev / 4 + block / 4 each, as in Window.ApplyAndOverlapAdd), so
        // consistent pages vote the same value. Packets are consumed without decoding, so the
        // stream no longer matches the decoder afterwards.
        long drift = 0;
        int prev = prevBlock;
        int tallies = 0;
        Span<long> votes = stackalloc long[VoteLookahead + 1];
        votes[0] = g0;
        tallies = 1;
        long damageBefore = Damage();

        int reads = 0;
        while (tallies <= VoteLookahead && reads++ < 4096)
        {
            if (!_packets.ReadPacket(
                    out ArraySegment<byte> packet, out long granule, out bool isLast, out _) ||
                // Neuer Schaden beendet die Abstimmung.
                Damage() != damageBefore)
            {
                break;
            }

            int block = _decoder.PeekBlockSize(packet);
            if (block != 0)
            {
                if (prev != 0)
                {
                    drift += prev / 4 + block / 4;
                }
                prev = block;
            }

            // The last page's granule is left out of the vote.
            if (isLast && granule >= 0 && granule != _lastGranule && tallies < VoteLookahead + 1)
            {
                votes[tallies++] = granule - drift;
            }
        }

        // Haeufigster Wert gewinnt, bei Gleichstand der zuerst gefundene.
        long best = g0;
        // Ties keep the earliest vote, since only a strictly larger count replaces best. Example:
        // votes 5000, 5000 and 5100 pick 5000 with count 2.
        int bestCount = 0;
        for (int i = 0; i < tallies; i++)
        {
            int c = 0;
            for (int j = 0; j < tallies; j++)
            {
                if (votes[j] == votes[i])
                {
                    c++;
                }
            }

            if (c > bestCount)
            {
                best = votes[i];
                bestCount = c;
            }
        }

        confirmed = tallies == 1 || bestCount >= 2;
        return best;
    }

    private void Rewind()
    {
        _pages.SeekTo(0);
        _packets = new OggPacketReader(_pages);
        for (int i = 0; i < 3; i++)
        {
            _packets.ReadPacket(out _, out _, out _, out _); // Header
        }
        _decoder.Reset();
    }

    private void ResetOutput()
    {
        _decoder.Reset();
        _pcmPosition = _pcmLength = 0;
        _silence = 0;
        _discard = 0;
        _eof = false;
    }

    private void StartLinear()
    {
        Rewind();
        ResetOutput();
        _cursor = _start;
        _damageMark = Damage();
    }

    private void SeekTarget(long sample)
    {
        Position = sample;
        // Example: sample 1000, _origin 500 and _cursor 1200 give _discard 300; a cursor past the
        // target gives 0.
        _discard = Math.Max(0, sample + _origin - _cursor);
    }

    /// <summary>
    ///     Liest bis zum ersten Paket, das eine Seite mit Granule abschliesst, und dekodiert es.
    ///     Liefert dessen Granule und ob das Paket einen Block ergab.
    /// </summary>
    private bool Prime(out long anchor)
    {
        anchor = long.MaxValue;
        while (_packets.ReadPacket(
                   out ArraySegment<byte> packet, out long granule, out bool isLast, out _))
        {
            if (!isLast || granule < 0)
            {
                continue;
            }

            // The decoder is reset, so this packet yields no frames and only stores its overlap.
            // The result is true only if the packet passed the header check, since LastBlockSize
            // stays 0 otherwise.
            _decoder.Reset();
            _decoder.DecodePacket(packet, _pcm);
            anchor = granule;
            return _decoder.LastBlockSize != 0;
        }
        return false;
    }
}
