/*
 * Decodes Vorbis audio packets into interleaved float PCM. The constructor parses the three header
 * packets and allocates every per-channel buffer once, sized for the long block. DecodePacket
 * reads the mode, and DecodeSpectra builds each channel's spectrum from floor, residue and inverse
 * coupling. Each channel then goes through the inverse MDCT and a window overlap-add with the half
 * block kept from the previous packet. _prevBlockSize links consecutive calls, and Reset clears it
 * so the next packet yields no frames.
 */
namespace RennoRex.Codecs.Vorbis;

internal sealed class VorbisDecoder
{
    private readonly VorbisInfo _info;
    private readonly Setup _setup;
    /// <summary>
    /// Width of the mode-number field in each audio packet, taken from the highest mode index;
    /// PeekBlockSize and DecodePacket both read it right after the header bit.
    /// </summary>
    private readonly int _modeBits;

    private readonly Mdct _mdct0, _mdct1;
    private readonly Residue _residue;
    private readonly int[][][] _floor0Maps; // [floor_idx][blockflag][]
    private readonly float[][] _spectrum;   // [channel][half]
    private readonly float[][] _overlap;    // [channel][half]
    private readonly float[][] _pcm;        // [channel][half]
    private readonly int[][] _floorY;       // [channel][posts]
    private readonly float[][] _floor0Coefficients; // [channel][order]
    private readonly int[] _floor0Amplitude;        // [channel]
    private readonly FloorStatus[] _floorStatus;    // [channel]
    private readonly bool[] _noResidue;
    private readonly float[] _block;
    private readonly float[] _curve;
    private readonly int[] _finalY = new int[Setup.MaxFloor1Values];
    private readonly bool[] _step2 = new bool[Setup.MaxFloor1Values];
    private readonly int[] _lineY;
    private readonly float[] _vectorTemp;
    private readonly float[][] _bundle;
    private readonly bool[] _bundleDoNotDecode;

    /// <summary>
    /// Size of the last decoded block, 0 when there is none; Window.ApplyAndOverlapAdd produces no
    /// frames for a block whose predecessor size is 0.
    /// </summary>
    private int _prevBlockSize;

    public VorbisDecoder(ReadOnlySpan<byte> identification, ReadOnlySpan<byte> comment, ReadOnlySpan<byte> setup)
    {
        _info = VorbisInfo.ParseIdentification(identification);
        if (!VorbisInfo.IsHeader(comment, 3))
        {
            throw new InvalidDataException("Vorbis: not a comment header");
        }
        _setup = Setup.Parse(setup, _info);

        int channels = _info.Channels;
        int n0 = _info.BlockSize0, n1 = _info.BlockSize1;
        _modeBits = LsbBitReader.Ilog((uint)(_setup.Modes.Length - 1));
        _mdct0 = new Mdct(n0);
        _mdct1 = n1 == n0 ? _mdct0 : new Mdct(n1);

        int maxDim = 1;
        foreach (Codebook c in _setup.Codebooks)
        {
            maxDim = Math.Max(maxDim, c.Dimensions);
        }
        _vectorTemp = new float[maxDim];
        // The residue decoder is sized for the longest half block, n1 / 2, and for the largest
        // codebook dimension.
        _residue = new Residue(channels, n1 / 2, maxDim);

        _floor0Maps = new int[_setup.Floors.Length][][];
        for (int i = 0; i < _setup.Floors.Length; i++)
        {
            _floor0Maps[i] = new int[2][];
            // Floor 0 maps are built ahead for both block sizes and are indexed later by the block
            // flag; entries for floor 1 configurations stay null and are only read in the floor 0
            // branch.
            if (_setup.Floors[i] is Floor0Config f0)
            {
                _floor0Maps[i][0] = Floor0.BuildMap(f0, n0 / 2);
                _floor0Maps[i][1] = Floor0.BuildMap(f0, n1 / 2);
            }
        }

        _spectrum = new float[channels][];
        _overlap = new float[channels][];
        _pcm = new float[channels][];
        _floorY = new int[channels][];
        _floor0Coefficients = new float[channels][];
        for (int c = 0; c < channels; c++)
        {
            // Per-channel spectra, overlaps and output lanes are all n1 / 2 long, so short blocks
            // use only their first n0 / 2 entries.
            _spectrum[c] = new float[n1 / 2];
            _overlap[c] = new float[n1 / 2];
            _pcm[c] = new float[n1 / 2];
            _floorY[c] = new int[Setup.MaxFloor1Values];
            _floor0Coefficients[c] = new float[256];
        }
        _floor0Amplitude = new int[channels];
        _floorStatus = new FloorStatus[channels];
        _noResidue = new bool[channels];
        _block = new float[n1];
        _curve = new float[n1 / 2];
        _lineY = new int[n1 / 2];
        _bundle = new float[channels][];
        _bundleDoNotDecode = new bool[channels];
    }

    public int Channels => _info.Channels;
    public int SampleRate => _info.SampleRate;
    public int BlockSize0 => _info.BlockSize0;
    public int BlockSize1 => _info.BlockSize1;

    /// <summary>Blockgroesse des zuletzt dekodierten Pakets.</summary>
    public int LastBlockSize { get; private set; }

    /// <summary>Beschaedigte oder verworfene Pakete.</summary>
    internal int DamagedPackets { get; private set; }

    /// <summary>
    ///     Kopplungsbins, bei denen die Magnitude 0 und der Winkel ungleich 0 war.
    /// </summary>
    internal long CouplingZeroMagnitudeBins { get; private set; }

    /// <summary>
    /// After Reset the next packet yields 0 frames. Its stale _overlap is not read, because
    /// Window.ApplyAndOverlapAdd rewrites the whole overlap half when there is no predecessor.
    /// </summary>
    public void Reset()
    {
        _prevBlockSize = 0;
        LastBlockSize = 0;
    }

    /// <summary>
    ///     Die Blockgroesse eines Pakets, ohne zu dekodieren; 0 bei ungueltigem Paket.
    /// </summary>
    internal int PeekBlockSize(ReadOnlySpan<byte> packet)
    {
        // Mirrors the header parse of DecodePacket without touching decoder state: a set first
        // bit, a short read or a mode index past the table gives 0.
        LsbBitReader r = new(packet);
        bool header = r.ReadBit();
        int mode = (int)r.ReadBits(_modeBits);
        if (header || r.IsPastEnd || mode >= _setup.Modes.Length)
        {
            return 0;
        }

        if (!_setup.Modes[mode].BlockFlag)
        {
            return _info.BlockSize0;
        }

        // The two window flags of a long block are read only to check that the packet still holds
        // them.
        r.ReadBits(2);
        return r.IsPastEnd ? 0 : _info.BlockSize1;
    }

    /// <param name="interleaved">Zielpuffer, mindestens BlockSize1 * Channels.</param>
    /// <returns>Erzeugte Frames pro Kanal oder 0, wenn das Paket verworfen wurde.</returns>
    public int DecodePacket(ReadOnlySpan<byte> packet, Span<float> interleaved)
    {
        int channels = _info.Channels;
        if (interleaved.Length < _info.BlockSize1 * channels)
        {
            throw new ArgumentException("The output must hold BlockSize1 * Channels floats.", nameof(interleaved));
        }

        LsbBitReader r = new(packet);

        // Paket-Header: muss 0 sein, Modus-Index, bei langen Bloecken folgen zwei Fensterflags.
        bool header = r.ReadBit();
        int modeIdx = (int)r.ReadBits(_modeBits);
        if (header || r.IsPastEnd || modeIdx >= _setup.Modes.Length)
        {
            DamagedPackets++;
            return 0;
        }

        ModeConfig mode = _setup.Modes[modeIdx];
        bool blockFlag = mode.BlockFlag;
        int n = blockFlag ? _info.BlockSize1 : _info.BlockSize0;
        bool nextBlockFlag = false;
        if (blockFlag)
        {
            // Only the next-window flag is kept; the previous side of the window uses
            // _prevBlockSize, the size that was actually decoded before.
            r.ReadBit();
            nextBlockFlag = r.ReadBit();
        }

        if (r.IsPastEnd)
        {
            DamagedPackets++;
            return 0;
        }

        int half = n / 2;
        // A failed decode is counted, but the packet is still windowed, so the previous block's
        // tail is output and unused channels become silence.
        if (!DecodeSpectra(ref r, _setup.Mappings[mode.Mapping], blockFlag ? 1 : 0, half))
        {
            DamagedPackets++;
        }

        Mdct mdct = blockFlag ? _mdct1 : _mdct0;
        int prev = _prevBlockSize;
        // A short block always gets next = BlockSize0; a long block gets BlockSize1 only when its
        // next-window flag is set.
        int next = (blockFlag && nextBlockFlag) ? _info.BlockSize1 : _info.BlockSize0;
        int produced = 0;

        for (int c = 0; c < channels; c++)
        {
            if (_floorStatus[c] == FloorStatus.Used)
            {
                mdct.Inverse(_spectrum[c].AsSpan(0, half), _block);
            }
            else
            {
                // Channels without a used floor get a zero block, yet still run the overlap-add
                // below so the stored tail of the previous block is emitted.
                _block.AsSpan(0, n).Clear();
            }

            // produced is the same for every channel because it depends only on the block sizes: a
            // 2048 block after a 256 block gives 256 / 4 + 2048 / 4 = 576 frames, and two 2048
            // blocks give 1024.
            Window.ApplyAndOverlapAdd(
                _block.AsSpan(0, n), n, prev, next, _overlap[c], _pcm[c], out produced);
        }

        _prevBlockSize = n;
        LastBlockSize = n;

        if (channels == 2)
        {
            float[] l0 = _pcm[0], l1 = _pcm[1];
            for (int i = 0; i < produced; i++)
            {
                interleaved[2 * i] = l0[i];
                interleaved[2 * i + 1] = l1[i];
            }
        }
        else
        {
            for (int c = 0; c < channels; c++)
            {
                float[] lane = _pcm[c];
                for (int i = 0; i < produced; i++)
                {
                    interleaved[i * channels + c] = lane[i];
                }
            }
        }

        return produced;
    }

    /// <summary>
    /// Fills _spectrum for every channel in a fixed order: floors, residue flags widened over
    /// coupled pairs, residue per submap, inverse coupling, then the floor curves. Returns false
    /// when a floor runs out of packet data or a residue decode fails.
    /// </summary>
    private bool DecodeSpectra(ref LsbBitReader r, MappingConfig map, int blockFlag, int half)
    {
        int channels = _info.Channels;
        Codebook[] cb = _setup.Codebooks;

        for (int c = 0; c < channels; c++)
        {
            int submap = map.Mux[c];
            int floorIdx = map.SubmapFloor[submap];
            FloorConfig floor = _setup.Floors[floorIdx];
            FloorStatus status;
            if (floor is Floor1Config f1)
            {
                status = Floor1.Decode(ref r, f1, cb, _floorY[c]);
            }
            else
            {
                status = Floor0.Decode(
                    ref r, (Floor0Config)floor, cb,
                    _floor0Coefficients[c], _vectorTemp, out _floor0Amplitude[c]);
            }

            // Running out of data in any floor marks every channel unused, so DecodePacket zeroes
            // all blocks for this packet.
            if (status == FloorStatus.EndOfPacket)
            {
                Array.Fill(_floorStatus, FloorStatus.Unused);
                return false;
            }
            _floorStatus[c] = status;
            _noResidue[c] = status == FloorStatus.Unused;
        }

        int couplingSteps = map.CouplingMagnitude.Length;
        for (int step = 0; step < couplingSteps; step++)
        {
            int mag = map.CouplingMagnitude[step], ang = map.CouplingAngle[step];
            // Inverse coupling mixes both channels of a pair, so residue is decoded for both if
            // either has any. _floorStatus is left unchanged, so a channel with an unused floor
            // still ends up as a zero block.
            if (!_noResidue[mag] || !_noResidue[ang])
            {
                _noResidue[mag] = _noResidue[ang] = false;
            }
        }

        bool decodedOk = true;
        for (int s = 0; s < map.Submaps; s++)
        {
            int count = 0;
            for (int c = 0; c < channels; c++)
            {
                if (map.Mux[c] == s)
                {
                    _bundle[count] = _spectrum[c];
                    _bundleDoNotDecode[count] = _noResidue[c];
                    count++;
                }
            }
            if (count == 0)
            {
                continue;
            }

            ResidueConfig residue = _setup.Residues[map.SubmapResidue[s]];
            // Once one residue decode fails, the spectra of every later submap are zeroed instead
            // of read.
            if (decodedOk)
            {
                decodedOk = _residue.Decode(ref r, residue, cb, _bundle, count, _bundleDoNotDecode, half);
            }
            else
            {
                for (int c = 0; c < count; c++)
                {
                    _bundle[c].AsSpan(0, half).Clear();
                }
            }
        }

        // Inverse Kanalkopplung, in umgekehrter Reihenfolge der Kopplungsschritte.
        for (int step = couplingSteps - 1; step >= 0; step--)
        {
            // Coupling steps are undone last to first. Example: m = 3, a = 1 gives ang = 2 while
            // mag stays 3; m = 3, a = -1 gives ang = 3 and mag = 2.
            float[] mag = _spectrum[map.CouplingMagnitude[step]];
            float[] ang = _spectrum[map.CouplingAngle[step]];
            for (int j = 0; j < half; j++)
            {
                float m = mag[j], a = ang[j];
                if (m == 0f && a != 0f)
                {
                    // Only counted; the bin is still handled by the branches below, with m = 0
                    // taking the non-positive path.
                    CouplingZeroMagnitudeBins++;
                }
                if (m > 0f)
                {
                    if (a > 0f)
                    {
                        ang[j] = m - a;
                    }
                    else
                    {
                        ang[j] = m;
                        mag[j] = m + a;
                    }
                }
                else
                {
                    if (a > 0f)
                    {
                        ang[j] = m + a;
                    }
                    else
                    {
                        ang[j] = m;
                        mag[j] = m - a;
                    }
                }
            }
        }

        for (int c = 0; c < channels; c++)
        {
            // Channels without a used floor keep their spectrum unscaled here; DecodePacket
            // replaces their block with zeros.
            if (_floorStatus[c] != FloorStatus.Used)
            {
                continue;
            }
            FloorConfig floor = _setup.Floors[map.SubmapFloor[map.Mux[c]]];
            if (floor is Floor1Config f1)
            {
                // _curve is one scratch buffer for all channels, so each channel's multiply must
                // follow its own synthesis before the next channel overwrites it.
                Floor1.Synthesize(f1, _floorY[c], _finalY, _step2, _lineY, _curve, half);
            }
            else
            {
                Floor0.Synthesize(
                    (Floor0Config)floor, _floor0Coefficients[c], _floor0Amplitude[c],
                    _floor0Maps[map.SubmapFloor[map.Mux[c]]][blockFlag], _curve, half);
            }
            float[] spectrum = _spectrum[c];
            float[] curve = _curve;
            for (int j = 0; j < half; j++)
            {
                spectrum[j] *= curve[j];
            }
        }

        return decodedOk;
    }
}
