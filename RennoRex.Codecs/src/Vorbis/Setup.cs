/*
 * Parses the setup header into the codebook, floor, residue, mapping and mode tables that audio
 * packets index into. Parse reads the sections in stream order from one LsbBitReader, handing
 * codebooks to Codebook.Parse and the other sections to the helpers below. It throws
 * InvalidDataException on an unknown type, nonzero reserved value, out-of-range index or
 * truncation. Each cross-reference is checked against the count of a section already read, so the
 * parse order cannot change. Floor 1 neighbour and sort tables are computed once here.
 */
namespace RennoRex.Codecs.Vorbis;

/// <summary>
/// Type reports which floor subclass an entry is, matching the type number read for it.
/// </summary>
internal abstract class FloorConfig
{
    public abstract int Type { get; }
}

/// <summary>Floor type 0: line spectral pair parameters.</summary>
internal sealed class Floor0Config : FloorConfig
{
    public override int Type => 0;
    public int Order;
    public int Rate;
    public int BarkMapSize;
    public int AmplitudeBits;
    public int AmplitudeOffset;
    public int[] Books = Array.Empty<int>();
}

/// <summary>Floor type 1: a piecewise-linear curve.</summary>
internal sealed class Floor1Config : FloorConfig
{
    public override int Type => 1;
    public int Multiplier;
    public int RangeBits;

    public int[] PartitionClassList = Array.Empty<int>();
    public int[] ClassDimensions = Array.Empty<int>();
    public int[] ClassSubclasses = Array.Empty<int>();
    public int[] ClassMasterbooks = Array.Empty<int>();
    public int[][] SubclassBooks = Array.Empty<int[]>();

    /// <summary>The X list: 0, 1 << range_bits, then the partition values.</summary>
    public int[] XList = Array.Empty<int>();
    /// <summary>
    /// For each index from 2 up, these hold the earlier X entries nearest below and nearest above
    /// it; entries 0 and 1 are the endpoints and keep 0.
    /// </summary>
    public int[] LowNeighbor = Array.Empty<int>();
    public int[] HighNeighbor = Array.Empty<int>();
    /// <summary>Indices that would sort XList, for synthesis.</summary>
    public int[] SortedOrder = Array.Empty<int>();

    /// <summary>Computes the neighbour ties, which are fixed per stream.</summary>
    public void Prepare()
    {
        // Starting lo at 0 and hi at 1 works because X[0] = 0 and X[1] = 1 << range_bits bound
        // every other value, and duplicates are rejected before this runs. For X = 0, 128, 64, 32,
        // index 3 gets low 0 and high 2.
        int n = XList.Length;
        LowNeighbor = new int[n];
        HighNeighbor = new int[n];
        for (int i = 2; i < n; i++)
        {
            int lo = 0, hi = 1;
            for (int j = 0; j < i; j++)
            {
                if (XList[j] < XList[i] && XList[j] > XList[lo]) lo = j;
                if (XList[j] > XList[i] && XList[j] < XList[hi]) hi = j;
            }
            LowNeighbor[i] = lo;
            HighNeighbor[i] = hi;
        }

        SortedOrder = new int[n];
        for (int i = 0; i < n; i++) SortedOrder[i] = i;
        // The clone is sorted as keys while SortedOrder is permuted alongside, so XList keeps its
        // order; for 0, 128, 64, 32 the result is 0, 3, 2, 1.
        Array.Sort((int[])XList.Clone(), SortedOrder);
    }
}

internal sealed class ResidueConfig
{
    public int Type;
    public int Begin;
    public int End;
    public int PartitionSize;
    public int Classifications;
    public int Classbook;
    /// <summary>The eight-bit cascade mask of each classification.</summary>
    public int[] Cascade = Array.Empty<int>();
    /// <summary>Codebook per classification and pass, or -1 where unused.</summary>
    public int[] Books = Array.Empty<int>();
}

/// <summary>
/// Mux gives each channel's submap, and SubmapFloor and SubmapResidue give each submap's floor and
/// residue index.
/// </summary>
internal sealed class MappingConfig
{
    public int Submaps;
    public int[] CouplingMagnitude = Array.Empty<int>();
    public int[] CouplingAngle = Array.Empty<int>();
    public int[] Mux = Array.Empty<int>();
    public int[] SubmapFloor = Array.Empty<int>();
    public int[] SubmapResidue = Array.Empty<int>();
}

internal sealed class ModeConfig
{
    public bool BlockFlag;
    public int WindowType;
    public int TransformType;
    public int Mapping;
}

/// <summary>
/// The third header: the codebooks, floors, residues, mappings and modes
/// that the audio packets refer to.
/// </summary>
internal sealed class Setup
{
    /// <summary>The longest legal X list, per the format.</summary>
    public const int MaxFloor1Values = 65;

    public Codebook[] Codebooks = Array.Empty<Codebook>();
    public int[] TimeDomainTransforms = Array.Empty<int>();
    public FloorConfig[] Floors = Array.Empty<FloorConfig>();
    public ResidueConfig[] Residues = Array.Empty<ResidueConfig>();
    public MappingConfig[] Mappings = Array.Empty<MappingConfig>();
    public ModeConfig[] Modes = Array.Empty<ModeConfig>();

    public static Setup Parse(ReadOnlySpan<byte> setupPacket, VorbisInfo info)
    {
        if (!VorbisInfo.IsHeader(setupPacket, 5))
            throw new InvalidDataException("Vorbis: not a setup header");

        // Reading starts after the packet type byte and the six-byte signature.
        var r = new LsbBitReader(setupPacket[7..]);
        var s = new Setup();
        // One budget is passed by reference through every Codebook.Parse call, so each call sees
        // the value the previous call left.
        int memory = 4194304;

        // Each count is stored minus one, so every section has at least one entry: up to 256
        // codebooks and up to 64 entries of each other kind.
        s.Codebooks = new Codebook[(int)r.ReadBits(8) + 1];
        for (int i = 0; i < s.Codebooks.Length; i++)
            s.Codebooks[i] = Codebook.Parse(ref r, ref memory);
        int books = s.Codebooks.Length;

        // Time domain transforms, unused, must still read back zero.
        s.TimeDomainTransforms = new int[(int)r.ReadBits(6) + 1];
        for (int i = 0; i < s.TimeDomainTransforms.Length; i++)
        {
            s.TimeDomainTransforms[i] = (int)r.ReadBits(16);
            if (s.TimeDomainTransforms[i] != 0)
                throw new InvalidDataException("Vorbis: nonzero time domain transform");
        }

        s.Floors = new FloorConfig[(int)r.ReadBits(6) + 1];
        for (int i = 0; i < s.Floors.Length; i++)
        {
            int type = (int)r.ReadBits(16);
            s.Floors[i] = type switch
            {
                0 => ParseFloor0(ref r, books),
                1 => ParseFloor1(ref r, books),
                _ => throw new InvalidDataException($"Vorbis: floor type {type}"),
            };
            // After each entry, Check turns a read past the end of the packet into an
            // InvalidDataException.
            Check(ref r);
        }

        s.Residues = new ResidueConfig[(int)r.ReadBits(6) + 1];
        for (int i = 0; i < s.Residues.Length; i++)
        {
            int type = (int)r.ReadBits(16);
            if (type > 2) throw new InvalidDataException($"Vorbis: residue type {type}");
            s.Residues[i] = ParseResidue(ref r, type, s.Codebooks);
            Check(ref r);
        }

        s.Mappings = new MappingConfig[(int)r.ReadBits(6) + 1];
        for (int i = 0; i < s.Mappings.Length; i++)
        {
            int type = (int)r.ReadBits(16);
            if (type != 0) throw new InvalidDataException($"Vorbis: mapping type {type}");
            // Mappings are validated against the floor and residue counts already parsed.
            s.Mappings[i] = ParseMapping(ref r, info.Channels, s.Floors.Length, s.Residues.Length);
            Check(ref r);
        }

        s.Modes = new ModeConfig[(int)r.ReadBits(6) + 1];
        for (int i = 0; i < s.Modes.Length; i++)
        {
            var m = new ModeConfig
            {
                BlockFlag = r.ReadBit(),
                WindowType = (int)r.ReadBits(16),
                TransformType = (int)r.ReadBits(16),
                Mapping = (int)r.ReadBits(8),
            };
            if (m.WindowType != 0 || m.TransformType != 0)
                throw new InvalidDataException("Vorbis: mode window or transform type not 0");
            // Mode mapping indices are checked against the mappings already read.
            if (m.Mapping >= s.Mappings.Length)
                throw new InvalidDataException("Vorbis: mode names a missing mapping");
            s.Modes[i] = m;
        }

        // The final Check also covers the mode reads, which have no check of their own.
        bool framing = r.ReadBit();
        Check(ref r);
        if (!framing)
            throw new InvalidDataException("Vorbis: setup header framing bit not set");

        return s;
    }

    private static void Check(ref LsbBitReader r)
    {
        if (r.IsPastEnd) throw new InvalidDataException("Vorbis: setup header truncated");
    }

    /// <summary>
    /// Rejects a codebook number at or above the codebook count; the 8-bit reads that feed it
    /// cannot be negative.
    /// </summary>
    private static int Book(int b, int books)
    {
        if (b >= books)
            throw new InvalidDataException("Vorbis: codebook number out of range");
        return b;
    }

    private static Floor0Config ParseFloor0(ref LsbBitReader r, int books)
    {
        var f = new Floor0Config
        {
            Order = (int)r.ReadBits(8),
            Rate = (int)r.ReadBits(16),
            BarkMapSize = (int)r.ReadBits(16),
            AmplitudeBits = (int)r.ReadBits(6),
            AmplitudeOffset = (int)r.ReadBits(8),
        };
        // Floor 0 lists one to sixteen books.
        f.Books = new int[(int)r.ReadBits(4) + 1];
        for (int i = 0; i < f.Books.Length; i++)
            f.Books[i] = Book((int)r.ReadBits(8), books);
        return f;
    }

    private static Floor1Config ParseFloor1(ref LsbBitReader r, int books)
    {
        var f = new Floor1Config();
        // Up to 31 partitions are allowed; with none, classes is 0 and the X list holds only the
        // two endpoints.
        int partitions = (int)r.ReadBits(5);
        f.PartitionClassList = new int[partitions];
        int maxClass = -1;
        for (int i = 0; i < partitions; i++)
        {
            f.PartitionClassList[i] = (int)r.ReadBits(4);
            maxClass = Math.Max(maxClass, f.PartitionClassList[i]);
        }

        int classes = maxClass + 1;
        f.ClassDimensions = new int[classes];
        f.ClassSubclasses = new int[classes];
        f.ClassMasterbooks = new int[classes];
        f.SubclassBooks = new int[classes][];
        for (int i = 0; i < classes; i++)
        {
            // Dimensions run 1..8. A class has 1 << subclasses subclass books, and it has a master
            // book only when subclasses is nonzero.
            f.ClassDimensions[i] = (int)r.ReadBits(3) + 1;
            f.ClassSubclasses[i] = (int)r.ReadBits(2);
            f.ClassMasterbooks[i] = f.ClassSubclasses[i] != 0
                ? Book((int)r.ReadBits(8), books) : -1;
            var subs = new int[1 << f.ClassSubclasses[i]];
            for (int j = 0; j < subs.Length; j++)
            {
                // Subclass books are stored plus one, so a stored 0 becomes -1, meaning no book.
                int v = (int)r.ReadBits(8) - 1;
                subs[j] = v < 0 ? -1 : Book(v, books);
            }
            f.SubclassBooks[i] = subs;
        }

        // Multiplier runs 1..4 and range bits 0..15.
        f.Multiplier = (int)r.ReadBits(2) + 1;
        f.RangeBits = (int)r.ReadBits(4);

        // 0 and 1 << range_bits are fixed endpoints, the partition values follow.
        var xs = new List<int> { 0, 1 << f.RangeBits };
        for (int i = 0; i < partitions; i++)
        {
            int dimensions = f.ClassDimensions[f.PartitionClassList[i]];
            // The limit is checked before a partition's values are added, so the list never grows
            // past 65 entries.
            if (xs.Count + dimensions > MaxFloor1Values)
                throw new InvalidDataException("Vorbis: floor 1 X list longer than 65");
            for (int j = 0; j < dimensions; j++)
                xs.Add((int)r.ReadBits(f.RangeBits));
        }
        f.XList = xs.ToArray();

        // Sorting a copy exposes duplicates as neighbours, leaving XList in stream order, which
        // the neighbour tables depend on.
        var sorted = (int[])f.XList.Clone();
        Array.Sort(sorted);
        for (int i = 1; i < sorted.Length; i++)
            if (sorted[i] == sorted[i - 1])
                throw new InvalidDataException("Vorbis: floor 1 X list has a duplicate");

        f.Prepare();
        return f;
    }

    private static ResidueConfig ParseResidue(ref LsbBitReader r, int type,
        Codebook[] codebooks)
    {
        int books = codebooks.Length;
        var res = new ResidueConfig
        {
            Type = type,
            Begin = (int)r.ReadBits(24),
            End = (int)r.ReadBits(24),
            PartitionSize = (int)r.ReadBits(24) + 1,
            Classifications = (int)r.ReadBits(6) + 1,
        };
        res.Classbook = Book((int)r.ReadBits(8), books);

        res.Cascade = new int[res.Classifications];
        for (int i = 0; i < res.Classifications; i++)
        {
            // The mask is three low bits plus, when the flag bit is set, five high bits: low 5
            // with high 1 gives 13.
            int low = (int)r.ReadBits(3);
            int high = r.ReadBit() ? (int)r.ReadBits(5) : 0;
            res.Cascade[i] = high * 8 + low;
        }

        // Bit j of a class's mask decides whether pass j has a book for that class.
        res.Books = new int[res.Classifications * 8];
        for (int i = 0; i < res.Classifications; i++)
            for (int j = 0; j < 8; j++)
                res.Books[i * 8 + j] = (res.Cascade[i] >> j & 1) != 0
                    ? Book((int)r.ReadBits(8), books) : -1;

        // Residue books must carry vector values, because Partition0 and Partition1 decode vectors
        // from them.
        for (int i = 0; i < res.Books.Length; i++)
            if (res.Books[i] >= 0 && codebooks[res.Books[i]].LookupType == 0)
                throw new InvalidDataException("Vorbis: residue book without a value mapping");

        // The classbook must be able to hold classifications ** dimensions.
        var classbook = codebooks[res.Classbook];
        // A zero-dimension classbook would leave Residue's partition loop unable to advance.
        if (classbook.Dimensions == 0)
            throw new InvalidDataException("Vorbis: residue classbook with zero dimensions");
        // Raises classifications to the power of dimensions, stopping once the product passes the
        // entry count so the long cannot overflow. For example, 3 classes and 4 dimensions need at
        // least 81 entries.
        long combos = 1;
        for (int i = 0; i < classbook.Dimensions && combos <= classbook.Entries; i++)
            combos *= res.Classifications;
        if (combos > classbook.Entries)
            throw new InvalidDataException("Vorbis: residue classifications exceed the classbook");

        return res;
    }

    private static MappingConfig ParseMapping(ref LsbBitReader r, int channels,
        int floors, int residues)
    {
        // A mapping has one to sixteen submaps when the flag is set, otherwise one.
        var m = new MappingConfig { Submaps = r.ReadBit() ? (int)r.ReadBits(4) + 1 : 1 };

        if (r.ReadBit())
        {
            int steps = (int)r.ReadBits(8) + 1;
            // Coupling channel numbers are each read with Ilog(channels - 1) bits.
            int bits = LsbBitReader.Ilog((uint)(channels - 1));
            m.CouplingMagnitude = new int[steps];
            m.CouplingAngle = new int[steps];
            for (int i = 0; i < steps; i++)
            {
                int mag = (int)r.ReadBits(bits);
                int ang = (int)r.ReadBits(bits);
                // Each coupling step needs two distinct, existing channels.
                if (mag == ang || mag >= channels || ang >= channels)
                    throw new InvalidDataException("Vorbis: bad channel coupling");
                m.CouplingMagnitude[i] = mag;
                m.CouplingAngle[i] = ang;
            }
        }

        if (r.ReadBits(2) != 0)
            throw new InvalidDataException("Vorbis: mapping reserved bits not zero");

        // With a single submap no mux is read, and every channel stays on submap 0.
        m.Mux = new int[channels];
        if (m.Submaps > 1)
            for (int i = 0; i < channels; i++)
            {
                m.Mux[i] = (int)r.ReadBits(4);
                if (m.Mux[i] >= m.Submaps)
                    throw new InvalidDataException("Vorbis: channel names a missing submap");
            }

        m.SubmapFloor = new int[m.Submaps];
        m.SubmapResidue = new int[m.Submaps];
        for (int i = 0; i < m.Submaps; i++)
        {
            r.ReadBits(8); // submap time configuration, unused
            m.SubmapFloor[i] = (int)r.ReadBits(8);
            m.SubmapResidue[i] = (int)r.ReadBits(8);
            // Submap floor and residue numbers must name entries already parsed.
            if (m.SubmapFloor[i] >= floors)
                throw new InvalidDataException("Vorbis: submap names a missing floor");
            if (m.SubmapResidue[i] >= residues)
                throw new InvalidDataException("Vorbis: submap names a missing residue");
        }

        return m;
    }
}
