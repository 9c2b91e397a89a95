using System;
using System.Collections.Generic;
using System.Threading;

namespace RennoRex.Video;

/// <summary>
/// A planar I420 frame (Y, then U, then V, no padding) in one pinned buffer
/// leased from a <see cref="FramePool"/>, so playback stays allocation-free.
///
/// <para><b>REFCOUNT CONTRACT</b>: created or rented at 1. Whoever holds a
/// frame past its presentation takes its own reference via <see cref="Retain"/>
/// and releases it with <see cref="Dispose"/>; the LAST release returns the
/// buffer to its pool. Misuse is loud: retaining a released frame or
/// over-disposing throws.</para>
/// </summary>
public sealed class VideoFrame : IDisposable
{
    private readonly FramePool _pool;
    private readonly byte[] _buffer;
    private readonly unsafe byte* _ptr;   // fixed-address window into the array (zero-copy plane spans)
    private int _refs;                    // 0 = idle/pooled; otherwise held by at least one owner

    internal unsafe VideoFrame(FramePool pool, int width, int height)
    {
        _pool = pool;
        Width = width;
        Height = height;
        // Rounded up for odd sizes, e.g. width 721 gives 361.
        ChromaWidth = (width + 1) / 2;
        ChromaHeight = (height + 1) / 2;
        // E.g. 720x480: YSize 345,600, CSize 86,400, buffer 518,400 bytes.
        YSize = width * height;
        CSize = ChromaWidth * ChromaHeight;
        // One pinned allocation for all three planes, so the pointer stays
        // valid for the frame's whole lifetime.
        _buffer = GC.AllocateArray<byte>(YSize + 2 * CSize, pinned: true);
        // Valid for the frame's lifetime because the array is pinned and held by _buffer.
        _ptr = (byte*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref _buffer[0]);
    }

    public int Width { get; }
    public int Height { get; }
    public int ChromaWidth { get; }
    public int ChromaHeight { get; }
    public int YStride => Width;
    public int UStride => ChromaWidth;
    public int VStride => ChromaWidth;
    public int YSize { get; }     // = Width*Height
    public int CSize { get; }     // = ChromaWidth*ChromaHeight (each of U and V)

    /// <summary>Frame number; set on Rent, untouched until reuse.</summary>
    public int Number { get; internal set; }
    /// <summary>True when the source reports an interlaced picture; progressive by default.</summary>
    public bool Interlaced { get; internal set; }
    /// <summary>Which field leads; meaningful only while <see cref="Interlaced"/>.</summary>
    public bool TopFieldFirst { get; internal set; }

    /// <summary>Luma plane, <see cref="YStride"/> stride, exact (no padding).</summary>
    public ReadOnlySpan<byte> Y
    {
        get { unsafe { return new ReadOnlySpan<byte>(_ptr, YSize); } }
    }
    /// <summary>Cb plane, <see cref="UStride"/> stride, exact (no padding).</summary>
    public ReadOnlySpan<byte> U
    {
        get { unsafe { return new ReadOnlySpan<byte>(_ptr + YSize, CSize); } }
    }
    /// <summary>Cr plane, <see cref="VStride"/> stride, exact (no padding).</summary>
    public ReadOnlySpan<byte> V
    {
        get { unsafe { return new ReadOnlySpan<byte>(_ptr + YSize + CSize, CSize); } }
    }
    /// <summary>All three planes, contiguous (no copy).</summary>
    public ReadOnlySpan<byte> Data
    {
        get { unsafe { return new ReadOnlySpan<byte>(_ptr, YSize + 2 * CSize); } }
    }
    /// <summary>Unsafe pointer to luma rows; <see cref="YStride"/> stride.</summary>
    public unsafe byte* YPointer => _ptr;
    /// <summary>Unsafe pointer to Cb rows; <see cref="UStride"/> stride.</summary>
    public unsafe byte* UPointer => _ptr + YSize;
    /// <summary>Unsafe pointer to Cr rows; <see cref="VStride"/> stride.</summary>
    public unsafe byte* VPointer => _ptr + YSize + CSize;
    /// <summary>Writable whole buffer (decoder writes in place, zero plane copies).</summary>
    internal unsafe Span<byte> WritableData => new Span<byte>(_ptr, YSize + 2 * CSize);

    /// <summary>Current reference count, for the pool and player only.</summary>
    internal int RefCount => Volatile.Read(ref _refs);

    /// <summary>
    /// Pool only: lease a pooled (refcount 0) frame to a caller - the count
    /// starts at 1.
    /// </summary>
    internal void Rent(int number)
    {
        Number = number;
        // Rent sets the count to 1 whatever it was before.
        Interlocked.Exchange(ref _refs, 1);
    }

    /// <summary>
    /// Take a co-owner reference for the caller (renderer, capture, player
    /// display slot). Paired with exactly one <see cref="Dispose"/> - the
    /// LAST one recycles this buffer into its pool. Retaining a frame that
    /// was already released throws.
    /// </summary>
    public VideoFrame Retain()
    {
        int n = Interlocked.Increment(ref _refs);
        // A result of 1 means the count was 0: the frame was already released.
        if (n <= 1)
            throw new ObjectDisposedException(nameof(VideoFrame));
        return this;
    }

    /// <summary>
    /// Release this reference. At zero the whole buffer returns to its pool.
    /// Over-dispose is loud: throws and restores the count. See the class-level
    /// REFCOUNT CONTRACT.
    /// </summary>
    public void Dispose()
    {
        int n = Interlocked.Decrement(ref _refs);
        // The last holder returns the frame; it must not be touched after this.
        if (n == 0)
        {
            _pool.Return(this);
            return;
        }
        if (n < 0)
        {
            // Puts the count back to zero so the pooled frame stays idle.
            Interlocked.Increment(ref _refs);
            throw new ObjectDisposedException(nameof(VideoFrame));
        }
    }
}

/// <summary>
/// Pool of <see cref="VideoFrame"/>s of one size. Grows on demand in
/// <see cref="Rent"/> and <see cref="Reserve"/>; <see cref="VideoFrame.Dispose"/>
/// returns frames to it. Never shrinks.
/// </summary>
public sealed class FramePool
{
    private readonly object _lock = new();
    private readonly Stack<VideoFrame> _free = new();
    private int _created;

    public FramePool(int width, int height, int preallocate = 0)
    {
        // A zero/negative dimension would allocate zero-length planes while
        // consumers divide by frame Height/Width - fail at construction.
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        Width = width; Height = height;
        // Preallocated frames count toward _created, so Reserve does not add more on top.
        for (int i = 0; i < preallocate; i++) _free.Push(new VideoFrame(this, width, height));
        _created = preallocate;
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>Total frames ever created (never shrinks); <see cref="FreeCount"/> of these are pooled.</summary>
    public int CreatedCount { get { lock (_lock) return _created; } }
    public int FreeCount { get { lock (_lock) return _free.Count; } }

    /// <summary>
    /// Lease a frame (<see cref="VideoFrame.RefCount"/> 1, owned by the caller).
    /// Grows the backing set while playback outruns <see cref="Reserve"/>'s
    /// estimate. Return it with <see cref="VideoFrame.Dispose"/>.
    /// </summary>
    public VideoFrame Rent(int number = -1)
    {
        VideoFrame f;
        lock (_lock)
        {
            if (!_free.TryPop(out f!))
            {
                f = new VideoFrame(this, Width, Height);
                _created++;
            }
        }
        // Runs outside the lock because the popped frame now belongs only to this caller.
        f.Rent(number);
        f.Interlaced = false;     // deterministic: progressive unless the source decides otherwise
        f.TopFieldFirst = false;
        return f;
    }

    /// <summary>
    /// Ensure at least this many frames exist - call once at player creation
    /// with the decode look-ahead estimate so playback stays allocation-free.
    /// </summary>
    public void Reserve(int count)
    {
        lock (_lock)
            while (_created < count) { _free.Push(new VideoFrame(this, Width, Height)); _created++; }
    }

    internal void Return(VideoFrame f)
    {
        lock (_lock) _free.Push(f);
    }
}
