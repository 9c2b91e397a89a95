/*
 * Computes Adler-32 style checksums of whole frames or byte spans, in blocks of at most 5536
 * bytes, each reduced modulo 65521 before the next. Blocks of 32 or more bytes take an AVX2 path
 * when the CPU supports it; shorter blocks, and all blocks in Adler32Scalar, sum byte by byte.
 * Both paths give the same s1 and s2.
 */
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace RennoRex.Video;

/// <summary>
/// Adler-32 checksums of frames and of byte ranges.
/// </summary>
public static class FrameChecksum
{
    private const uint Mod = 65521;

    public static uint Adler32(VideoFrame frame, uint seed = 0)
        => Adler32(frame.Data, seed);

    public static uint Adler32(ReadOnlySpan<byte> data, uint seed = 0)
    {
        // The seed uses the result's layout: s1 in the low 16 bits, s2 in the high 16 bits.
        uint s1 = seed & 0xFFFF;
        uint s2 = seed >> 16;

        // Blocks of 5536 bytes (a multiple of 32) keep the accumulators from
        // overflowing before they are reduced.
        int n = 0;
        while (n < data.Length)
        {
            int b = Math.Min(5536, data.Length - n);
            var block = data.Slice(n, b);
            if (Avx2.IsSupported && b >= 32)
                BlockAvx2(block, ref s1, ref s2);
            else
                BlockScalar(block, ref s1, ref s2);
            n += b;
        }
        // Both halves are already reduced, so a result can be passed back as the seed to continue
        // the checksum over a following range.
        return (s2 << 16) | s1;
    }

    /// <summary>
    /// Same result as Adler32, computed only by the byte-at-a-time loop.
    /// </summary>
    internal static uint Adler32Scalar(ReadOnlySpan<byte> data, uint seed = 0)
    {
        uint s1 = seed & 0xFFFF;
        uint s2 = seed >> 16;
        int n = 0;
        while (n < data.Length)
        {
            int b = Math.Min(5536, data.Length - n);
            BlockScalar(data.Slice(n, b), ref s1, ref s2);
            n += b;
        }
        return (s2 << 16) | s1;
    }

    private static void BlockScalar(ReadOnlySpan<byte> b, ref uint s1, ref uint s2)
    {
        uint a = s1, c = s2;
        foreach (byte v in b)
        {
            a += v;
            c += a;
        }
        s1 = a % Mod;
        s2 = c % Mod;
    }

    /// <summary>
    /// Per 32-byte chunk, s2 grows by 32 times s1 before the chunk plus the bytes weighted 32 down
    /// to 1. For one chunk of 32 ones from zero: t1 = 32, t3 = 1+2+…+32 = 528, so s1 = 32 and s2 =
    /// 528, as the scalar loop gives.
    /// </summary>
    private static unsafe void BlockAvx2(ReadOnlySpan<byte> b, ref uint s1, ref uint s2)
    {
        int chunks = b.Length / 32;
        var scaleBytes = Vector256.Create(
            (sbyte)32, 31, 30, 29, 28, 27, 26, 25, 24, 23, 22, 21, 20, 19, 18, 17,
            16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1);
        var ones = Vector256.Create((short)1);
        var zero = Vector256<byte>.Zero;

        var vs1 = Vector256<ulong>.Zero;
        var vs2 = Vector256<ulong>.Zero;
        var vs3 = Vector256<int>.Zero;

        fixed (byte* ptr = &MemoryMarshal.GetReference(b))
        {
            for (int i = 0; i < chunks; i++)
            {
                var data = Avx.LoadVector256(ptr + 32 * i);

                // Running total of the previous chunks' byte sums, weighted by 32
                // when the accumulators are combined.
                vs2 = Avx2.Add(vs2, vs1);

                // Horizontal byte sums (s1).
                vs1 = Avx2.Add(vs1, Vector256.AsUInt64(Avx2.SumAbsoluteDifferences(data, zero)));

                // s2 dot products with weights 32..1.
                var mad = Avx2.MultiplyAddAdjacent(data, scaleBytes); // u8 * i8 -> i16
                // Adds adjacent 16-bit products into 32-bit lanes.
                vs3 = Avx2.Add(vs3, Avx2.MultiplyAddAdjacent(mad, ones)); // i16*1 -> i32
            }
        }

        ulong t1 = Hsum(vs1);
        ulong vs2sum = Hsum(vs2);
        ulong t3 = 0;
        for (int t = 0; t < 8; t++)
            t3 += (uint)Vector256.GetElement(vs3, t);

        ulong b1 = s1;
        ulong b2 = s2;
        // chunks * 32 * b1 adds the starting s1 once for every byte covered by the vector loop.
        b2 += 32 * vs2sum + (ulong)chunks * 32 * b1 + t3;
        b1 += t1;

        // Bytes after the last whole chunk go through the scalar recurrence.
        for (int i = chunks * 32; i < b.Length; i++)
        {
            b1 += b[i];
            b2 += b1;
        }

        s1 = (uint)(b1 % Mod);
        s2 = (uint)(b2 % Mod);
    }

    private static ulong Hsum(Vector256<ulong> v)
        => v.GetElement(0) + v.GetElement(1) + v.GetElement(2) + v.GetElement(3);
}
