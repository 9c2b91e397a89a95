/*
 * Decodes each channel's residue vector for one packet by zeroing it and adding codebook output to
 * it. Type 2 decodes all channels as one interleaved vector through the type 1 path and then
 * splits it, while types 0 and 1 decode each channel directly. DecodeFormat01 reads partition
 * classifications in the first of eight passes, and in every pass it adds one book's values per
 * partition. Scratch arrays are sized at construction and reused. A false result means a codeword
 * failed to decode.
 */
namespace RennoRex.Codecs.Vorbis;

/// <summary>
/// Residue encodings 0, 1 and 2. Each channel vector is cleared and the
/// coded detail is added to it.
/// </summary>
internal sealed class Residue
{
    /// <summary>
    /// A single false entry, because the one interleaved type 2 vector is never skipped.
    /// </summary>
    private static readonly bool[] NoSkip = new bool[1];

    private readonly int[] _classifications;
    private readonly float[] _interleaved;
    private readonly float[][] _interleavedAsBundle;
    private readonly float[] _entry;

    public Residue(int channels, int maxN, int maxDimensions)
    {
        // Classifications are stored at channel * partitions + partition, so this needs channels
        // times the largest vector size.
        _classifications = new int[channels * maxN];
        _interleaved = new float[channels * maxN];
        _interleavedAsBundle = new[] { _interleaved };
        _entry = new float[Math.Max(1, maxDimensions)];
    }

    /// <summary>Decodes the residue of every channel vector.</summary>
    public bool Decode(ref LsbBitReader r, ResidueConfig cfg, Codebook[] books,
        float[][] vectors, int ch, ReadOnlySpan<bool> doNotDecode, int n)
    {
        for (int i = 0; i < ch; i++)
            vectors[i].AsSpan(0, n).Clear();

        if (cfg.Type == 2)
        {
            // If every channel is marked not to decode, no bits are read and the vectors stay
            // zero.
            var all = false;
            for (int i = 0; i < ch; i++) all |= !doNotDecode[i];
            if (!all)
                return true;

            int size = ch * n;
            var joined = _interleaved;
            joined.AsSpan(0, size).Clear();
            bool ok = DecodeFormat01(ref r, cfg, books, _interleavedAsBundle, 1, NoSkip,
                size, format0: false);
            if (ch == 1)
                joined.AsSpan(0, n).CopyTo(vectors[0]);
            else if (ch == 2)
            {
                var a = vectors[0]; var b = vectors[1];
                // Sample i of channel j sits at i * ch + j, so for stereo joined[0] and joined[1]
                // are the first left and right samples. Every channel gets its values, including
                // any channel marked not to decode.
                for (int i = 0; i < n; ++i) { a[i] = joined[2 * i]; b[i] = joined[2 * i + 1]; }
            }
            else
            {
                for (int i = 0; i < n; ++i)
                    for (int j = 0; j < ch; ++j)
                        vectors[j][i] = joined[i * ch + j];
            }
            return ok;
        }

        return DecodeFormat01(ref r, cfg, books, vectors, ch, doNotDecode, n, cfg.Type == 0);
    }

    private bool DecodeFormat01(ref LsbBitReader r, ResidueConfig cfg, Codebook[] books,
        float[][] vectors, int ch, ReadOnlySpan<bool> doNotDecode, int actualSize, bool format0)
    {
        // The range is clipped to this vector, and any remainder shorter than a partition is
        // skipped. Begin 0, end 100 and partition size 32 give three partitions, leaving the last
        // 4 samples zero.
        int begin = Math.Min(cfg.Begin, actualSize);
        int end = Math.Min(cfg.End, actualSize);
        if (begin >= end)
            return true;

        int psize = cfg.PartitionSize;
        int partitions = (end - begin) / psize;
        if (partitions == 0)
            return true;

        var classbook = books[cfg.Classbook];
        int cpw = classbook.Dimensions;
        int classes = cfg.Classifications;
        var classifications = _classifications;
        int stride = partitions;
        var cascade = cfg.Books;

        for (int pass = 0; pass < 8; pass++)
        {
            for (int partition = 0; partition < partitions;)
            {
                if (pass == 0)
                {
                    for (int j = 0; j < ch; j++)
                    {
                        if (doNotDecode[j]) continue;
                        // One class codeword packs cpw classifications in base classes, most
                        // significant first. With 3 classes and cpw 2, the value 7 gives class 2
                        // to this partition and class 1 to the next. Digits past the last
                        // partition are dropped.
                        int temp = classbook.DecodeScalar(ref r);
                        if (temp < 0) return false;
                        for (int i = cpw - 1; i >= 0; i--)
                        {
                            if (partition + i < partitions)
                                classifications[j * stride + partition + i] = temp % classes;
                            temp /= classes;
                        }
                    }
                }

                // Later passes walk the same groups of cpw partitions and reuse the
                // classifications stored in pass 0.
                for (int l = 0; l < cpw && partition < partitions; ++l, ++partition)
                {
                    for (int j = 0; j < ch; ++j)
                    {
                        if (doNotDecode[j]) continue;
                        // Books are indexed by class * 8 + pass, and a negative entry means no
                        // book for that pass.
                        int vq = cascade[classifications[j * stride + partition] * 8 + pass];
                        if (vq < 0) continue;

                        int offset = begin + partition * psize;
                        bool ok = format0
                            ? Partition0(ref r, books[vq], vectors[j], offset, psize)
                            : Partition1(ref r, books[vq], vectors[j], offset, psize);
                        if (!ok) return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>Format 0: each entry covers one sample of every dimension in turn.</summary>
    private bool Partition0(ref LsbBitReader r, Codebook book, float[] v, int offset, int psize)
    {
        int cpos = book.Dimensions;
        // Entry i's element j lands at i + j * step. With psize 8 and 2 dimensions, step is 4, so
        // entry 0 fills offsets 0 and 4 and entry 1 fills offsets 1 and 5.
        int step = psize / cpos;
        var e = _entry.AsSpan(0, cpos);
        for (int i = 0; i < step; ++i)
        {
            if (!book.DecodeVector(ref r, e))
                return false;
            for (int j = 0; j < cpos; ++j)
                v[offset + i + j * step] += e[j];
        }
        return true;
    }

    /// <summary>Format 1: each entry covers consecutive samples.</summary>
    private bool Partition1(ref LsbBitReader r, Codebook book, float[] v, int offset, int psize)
    {
        int cpos = book.Dimensions;
        var e = _entry.AsSpan(0, cpos);
        for (int copied = 0; copied < psize;)
        {
            if (!book.DecodeVector(ref r, e))
                return false;
            // The last entry is always read in full, but only the values that fit are added: psize
            // 10 with 4 dimensions adds 4, then 4, then 2.
            int n = Math.Min(cpos, psize - copied);
            var dst = v.AsSpan(offset + copied, n);
            for (int k = 0; k < n; ++k)
                dst[k] += e[k];
            copied += cpos;
        }
        return true;
    }
}
