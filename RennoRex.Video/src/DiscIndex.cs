using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace RennoRex.Video;

/// <summary>
/// A GOP index, frame to containing group.
/// An entry is the first frame in its group and the byte offset of its first picture.
/// Entry 0 is at frame 0 and required. Other groups are optional.
/// <para>
/// An all-ones word means unset. Set values are strictly increasing. Parse-time checks raise.
/// </para>
/// </summary>
public sealed class DiscIndex
{
    /// <summary>
    /// Matches the 0xFF fill that Save writes for frames that don't start a group.
    /// </summary>
    public const ulong Unset = ulong.MaxValue;

    public const ulong DefaultVersion = 0x103;
    public DiscIndex(int frameCount, int[] firstFrame, long[] offset, ulong version = DefaultVersion, ulong streamSize = 0)
    {
        // FirstFrame and Offset are parallel arrays with one element per group.
        if (firstFrame.Length != offset.Length) throw new ArgumentException("table length mismatch");
        FrameCount = frameCount; FirstFrame = firstFrame; Offset = offset; Version = version; StreamSize = streamSize;
    }

    /// <summary>Total number of frames in the video.</summary>
    public int FrameCount { get; }

    /// <summary>First frame number in each GOP.</summary>
    public int[] FirstFrame { get; }

    /// <summary>Byte offset of each group's first picture. Negative is "don't know"</summary>
    public long[] Offset { get; }

    /// <summary>Number of GOPs in the index.</summary>
    public int GopCount => FirstFrame.Length;

    /// <summary>The index format version.</summary>
    public ulong Version { get; }

    /// <summary>Size of the video file in bytes at which the index was created.</summary>
    public ulong StreamSize { get; }

    /// <summary>
    /// Returns the GOP whose frame range contains the frame, from the largest first frame
    /// that is less than or equal to it.
    /// </summary>
    public int FindGop(int frame)
    {
        // Binary search that needs FirstFrame ascending. With {0,12,24}, frame 13 gives 1 and
        // frame 30 gives 2. Frames below the first entry, or an empty table, give 0.
        int lo = 0, hi = FirstFrame.Length - 1;
        while (lo < hi)
        {
            // Rounding mid up makes lo = mid always progress, so the loop can't stall when hi = lo
            // + 1.
            int mid = (lo + hi + 1) >> 1;
            if (FirstFrame[mid] <= frame) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    /// <summary>
    /// Loads an idx1 file.
    /// </summary>
    public static DiscIndex Load(string indexPath)
    {
        byte[] bytes = File.ReadAllBytes(indexPath);

        // a 16 byte header followed by one 8 byte entry per frame
        if (bytes.Length < 16 || (bytes.Length - 16) % 8 != 0)
            throw new InvalidDataException($"Index '{Path.GetFileName(indexPath)}' has an invalid size ({bytes.Length}).");
        // The version is read back as stored and not checked.
        ulong version = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        ulong streamSize = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(8));

        // One slot per frame, so 16 + 8 * 300 bytes means 300 frames.
        int n = (bytes.Length - 16) / 8;
        var fEntries = new List<int>();
        var fOffsets = new List<long>();
        // Starting at -1 lets the first offset be 0.
        long last = -1;
        for (int i = 0; i < n; i++)
        {
            ulong v = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(16 + 8 * i));
            // Unset slots are frames inside a group and add no entry.
            if (v == Unset) continue;
            // A value above long.MaxValue casts negative and fails here, just like a repeated or
            // decreasing offset.
            if ((long)v <= last) throw new InvalidDataException("Index offsets are not strictly increasing.");
            last = (long)v;
            // The slot index is the group's first frame.
            fEntries.Add(i); fOffsets.Add((long)v);
        }

        if (fEntries.Count == 0 || fEntries[0] != 0)
            throw new InvalidDataException("Index has no GOP starting at frame 0.");

        return new DiscIndex(n, fEntries.ToArray(), fOffsets.ToArray(), version, streamSize);
    }

    /// <summary>
    /// Saves an idx1 file. The 16 byte header holds the version and the given video length.
    /// </summary>
    public void Save(string indexPath, long videoLength)
    {
        // 8L keeps the size arithmetic in long; every FirstFrame value must be below FrameCount or
        // the write below throws.
        var bytes = new byte[16 + 8L * FrameCount];
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, Version);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(8), (ulong)videoLength);
        // Every slot starts unset, then each group overwrites its own slot.
        Array.Fill(bytes, (byte)0xFF, 16, bytes.Length - 16);
        for (int g = 0; g < GopCount; g++)
            BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(16 + 8 * FirstFrame[g]), (ulong)Offset[g]);
        // The header stores videoLength, not StreamSize.
        File.WriteAllBytes(indexPath, bytes);
    }

    /// <summary>
    /// Builds an index from a .mpg video file by finding GOP and picture start codes in the file.
    /// </summary>
    public static DiscIndex Scan(string videoPath)
    {
        // The file is read 4 MiB at a time.
        const long segment = 1L << 22;

        using var handle = File.OpenHandle(videoPath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.SequentialScan);
        long total = RandomAccess.GetLength(handle);

        var fEntries = new List<int>();
        var fOffsets = new List<long>();
        int pictures = 0;
        bool pending = false;

        // The 8 spare bytes leave room for the 3 tail bytes carried over from the previous read.
        var buf = new byte[segment + 8];
        long pos = 0;
        int kept = 0;
        while (pos < total)
        {
            // New data goes after the carried tail, so the span always begins 0 to 3 bytes before
            // pos.
            int n = RandomAccess.Read(handle, buf.AsSpan(kept, (int)Math.Min(segment, total - pos)), pos);
            if (n <= 0) break;
            int live = kept + n;
            // File offset of buf[0], used to turn span indexes into file offsets.
            long bufBase = pos - kept;
            var span = buf.AsSpan(0, live);

            int i = 0;
            while (true)
            {
                int sc = Mpeg2.Mpeg2Parser.FindStartCode(span, i, out var code);
                // A start code whose code byte lies past the data is left for the next read, which
                // still has those bytes in the carried tail.
                if (sc < 0 || sc + 3 >= live) { i = Math.Max(i, live - 3); break; }

                // 0xB8 is the MPEG-2 group_of_pictures start code.
                if (code == Mpeg2.Mpeg2Parser.GroupStartCode)
                {
                    // The group begins at the next picture; its offset is -1 until that picture is
                    // seen.
                    fEntries.Add(pictures); fOffsets.Add(-1L);
                    pending = true;
                }
                else if (code == Mpeg2.Mpeg2Parser.PictureStartCode) // picture
                {
                    // The offset recorded is that of the first picture start code after the GOP
                    // header.
                    if (pending) { fOffsets[^1] = bufBase + sc; pending = false; }
                    pictures++;
                }

                // Skips the 3 prefix bytes so the same code is not found again.
                i = sc + 3;
            }

            // keep the tail so a start code split across reads is still found.
            kept = Math.Min(3, live);
            span[(live - kept)..].CopyTo(buf);
            // pos advances by the new bytes only, because the carried tail was already counted.
            pos += n;
        }

        if (fEntries.Count == 0)
            throw new InvalidDataException("No GOP headers found in the video.");

        // FrameCount is the number of picture start codes seen.
        return new DiscIndex(pictures, fEntries.ToArray(), fOffsets.ToArray(), DefaultVersion, (ulong)total);
    }
}
