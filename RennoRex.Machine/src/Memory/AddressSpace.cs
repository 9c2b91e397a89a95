using System.Runtime.CompilerServices;
using RennoRex.Core;

namespace RennoRex.Machine.Memory;

/// <summary>
/// The CPU's view of the board: one address space shared by every device.
///
/// This is the type that decides how fast a driver can be. A direct mapping
/// (ROM or RAM) costs the same as indexing an array. An I/O mapping costs one
/// delegate call. The dispatch is paged, so the choice is not per byte but per
/// 256-byte window — which is exactly how real memory maps are described, and
/// why a <c>MapRom(0x2000, 0x3FFF, data)</c> followed by a write handler on
/// <c>0x3E00..0x3EFF</c> works the way the schematic says it does: later
/// registrations win, and a single address can be readable from one device and
/// writable by another.
/// </summary>
public sealed class AddressSpace : IMemoryBus, IPortBus
{
    /// <summary>
    /// Data takes precedence over Handler. Mapped with both null means claimed but empty: reads
    /// return open bus without raising UnmappedAccess.
    /// </summary>
    private struct ReadSlot
    {
        public byte[]? Data;        // non-null: direct read
        public ReadHandler? Handler;
        /// <summary>
        /// For MapRom(0x2000, 0x3FFF, data) Offset is -0x2000, so address 0x2345 reads data[0x345].
        /// </summary>
        public int Offset;          // added to the address before indexing Data or calling Handler
        public bool Mapped;         // true if the slot has a claim
    }

    /// <summary>
    /// Data and Handler both null with Mapped true is how writes to ROM are claimed and dropped.
    /// </summary>
    private struct WriteSlot
    {
        public byte[]? Data;
        public WriteHandler? Handler;
        public int Offset;
        public bool Mapped;
    }

    private readonly ReadSlot[] _read;
    private readonly WriteSlot[] _write;
    private readonly int _addressBits;
    private readonly int _pageShift;
    private readonly int _mask;
    private readonly int _pageSize;
    private readonly byte _openBus;

    /// <param name="pageShift">Granularity of the dispatch table. 8 (256 bytes) is right for
    /// tile-sized I/O windows; 0 would give every byte its own slot but would cost 64K slots of
    /// memory per address space for no measurable gain.</param>
    /// <param name="openBus">Value returned where nothing is mapped — the bus is high.</param>
    public AddressSpace(int addressBits = 16, int pageShift = 8, byte openBus = 0xFF)
    {
        if (addressBits is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(addressBits));
        // pageShift may not exceed addressBits, which guarantees at least one slot.
        if (pageShift is < 0 or > 16 || pageShift > addressBits) throw new ArgumentOutOfRangeException(nameof(pageShift));
        _addressBits = addressBits;
        _pageShift = pageShift;
        _mask = (1 << addressBits) - 1;
        _pageSize = 1 << pageShift;
        _openBus = openBus;
        // 16 address bits with pageShift 8 give 256 slots per direction.
        int slots = 1 << (addressBits - pageShift);
        _read = new ReadSlot[slots];
        _write = new WriteSlot[slots];
    }

    /// <summary>Number of addressable bytes (e.g. 65536).</summary>
    public int Size => 1 << _addressBits;

    /// <summary>
    /// Called when something reads or writes an address nothing claimed. Wrong ROM
    /// split, bad IRQ mirror, forgotten port — almost every bring-up bug looks like
    /// this, so surface it instead of returning 0xFF and moving on.
    /// </summary>
    public Action<int, bool>? UnmappedAccess { get; set; }

    // Convenience aliases. Memory and I/O are separate buses on some of these
    // chips, but the mapping code doesn't care which one a device driver lands on.

    /// <summary>Reads from the CPU's memory bus (alias of <see cref="Read(int)"/>).</summary>
    public byte Read(ushort address) => Read((int)address);
    /// <summary>Writes to the CPU's memory bus (alias of <see cref="Write(int, byte)"/>).</summary>
    public void Write(ushort address, byte value) => Write((int)address, value);
    /// <summary>Reads from the CPU's port bus.</summary>
    public byte In(ushort port) => Read(port);
    /// <summary>Writes to the CPU's port bus.</summary>
    public void Out(ushort port, byte value) => Write(port, value);

    /// <summary>
    /// The fast path: a direct slot costs one array index; an I/O slot costs one
    /// delegate call. Address masking is branch-free. <see cref="MethodImplAttribute"/>
    /// keeps the chip cores from paying a call frame per bus access.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public byte Read(int address)
    {
        // Wraps out-of-range addresses. With 16 bits, 0x12345 becomes 0x2345 and -1 becomes
        // 0xFFFF.
        address &= _mask;
        ref var s = ref _read[address >> _pageShift];
        var data = s.Data;
        if (data != null) return data[address + s.Offset];
        var handler = s.Handler;
        // For MapRead and MapWrite the handler receives the offset from the start of its mirror
        // copy. A handler on 0x3E00..0x3EFF sees 5 for address 0x3E05.
        if (handler != null) return handler(address + s.Offset);
        if (!s.Mapped) UnmappedAccess?.Invoke(address, false);
        return _openBus;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Write(int address, byte value)
    {
        address &= _mask;
        ref var s = ref _write[address >> _pageShift];
        var data = s.Data;
        if (data != null)
        {
            data[address + s.Offset] = value;
            return;
        }
        var handler = s.Handler;
        if (handler != null)
        {
            handler(address + s.Offset, value);
            return;
        }
        // A claimed slot with no data and no handler drops the write silently.
        if (!s.Mapped) UnmappedAccess?.Invoke(address, true);
    }

    /// <summary>
    /// Maps a region directly onto bytes. The CPU reads them with no dispatch at
    /// all; writes are claimed and dropped, because writes to ROM silently
    /// corrupting the image is how bring-up sessions lose an afternoon. Use
    /// <see cref="MapRam(int, int, byte[], int, int)"/> for battery RAM.
    /// </summary>
    /// <param name="mirror">
    /// Address bits to treat as don't-care. The board decodes fewer address lines
    /// than the CPU, and several devices do the same for their RAM and control
    /// latches. Real hardware's unused lines read as the same byte, so this is not
    /// a convenience but a correctness requirement for anything that executes from
    /// the mirror or patches a tail instruction there.
    /// </param>
    public void MapRom(int start, int end, byte[] data, int dataOffset = 0, int mirror = 0)
    {
        CheckData(start, end, data, dataOffset);
        ForEachMirror(start, end, mirror, copyStart =>
         {
             // Each mirror copy gets its own offset, so all copies index the same bytes. With
             // dataOffset 0, the copy at 0x6000 reads 0x6010 from data[0x10].
             var off = dataOffset - copyStart;
             Fill(copyStart, end - start + copyStart, ref off, data, null, null, false, mapped: true);
             // Claims the write slots with nothing in them, so ROM writes are dropped without
             // triggering UnmappedAccess.
             Fill(copyStart, end - start + copyStart, ref off, null, null, null, writable: true, mapped: true);
         });
    }

    /// <summary>Convenience: allocates the backing array and maps it.</summary>
    public byte[] MapRam(int start, int end, int mirror = 0)
    {
        // Length is inclusive: 0x8000..0x87FF allocates 2048 bytes.
        var data = new byte[end - start + 1];
        MapRam(start, end, data, 0, mirror);
        return data;
    }

    /// <summary>RAM backed by a caller-owned array so tests (and state save) can reach it.</summary>
    public void MapRam(int start, int end, byte[] backing, int backingOffset = 0, int mirror = 0)
    {
        CheckData(start, end, backing, backingOffset);
        ForEachMirror(start, end, mirror, copyStart =>
         {
             var off = backingOffset - copyStart;
             int cs = copyStart, ce = end - start + copyStart;
             Fill(cs, ce, ref off, backing, null, null, false, mapped: true);
             // Read and write slots share one array, so a write is visible to reads through every
             // mirror.
             Fill(cs, ce, ref off, backing, null, null, writable: true, mapped: true);
         });
    }

    /// <summary>
    /// Touches only the read slots. Whatever is mapped for writes on those pages is left as is.
    /// </summary>
    public void MapRead(int start, int end, ReadHandler handler, int mirror = 0)
    {
        ArgumentNullException.ThrowIfNull(handler);
        CheckRange(start, end);
        ForEachMirror(start, end, mirror, copyStart =>
         {
             int off = -copyStart;
             Fill(copyStart, end - start + copyStart, ref off, null, handler, null, false, mapped: true);
         });
    }

    public void MapWrite(int start, int end, WriteHandler handler, int mirror = 0)
    {
        ArgumentNullException.ThrowIfNull(handler);
        CheckRange(start, end);
        ForEachMirror(start, end, mirror, copyStart =>
         {
             int off = -copyStart;
             Fill(copyStart, end - start + copyStart, ref off, null, null, handler, true, mapped: true);
         });
    }

    /// <summary>
    /// A null side leaves the existing mapping on that side untouched.
    /// </summary>
    public void MapIo(int start, int end, ReadHandler? read, WriteHandler? write, int mirror = 0)
    {
        if (read != null) MapRead(start, end, read, mirror);
        if (write != null) MapWrite(start, end, write, mirror);
    }

    /// <summary>
    /// Single-port variants. On a real board every output port is a latch, so a
    /// driver covering eight of them (the palette learner, an input mux) would
    /// otherwise repeat "for each port, MapPort" eight times.
    /// </summary>
    public void MapPort(int address, ReadHandler? read, WriteHandler? write, int mirror = 0)
        => MapIo(address, address, read, write, mirror);

    public void MapPortRead(int address, ReadHandler read, int mirror = 0)
        => MapRead(address, address, read, mirror);

    /// <summary>Releases a range back to "nothing here", e.g. when a banked device disconnects.</summary>
    public void Unmap(int start, int end)
    {
        // Clears only start..end. Mirror copies made by earlier mappings stay in place.
        CheckRange(start, end);
        int off = 0;
        Fill(start, end, ref off, null, null, null, writable: false, mapped: false);
        // Mapped false sends later accesses to UnmappedAccess again.
        Fill(start, end, ref off, null, null, null, writable: true, mapped: false);
    }

    // ---- plumbing ---------------------------------------------------------

    private void Fill(int start, int end, ref int offset, byte[]? data,
                      ReadHandler? rh, WriteHandler? wh, bool writable, bool mapped)
    {
        // 0x2000..0x3FFF with pageShift 8 covers pages 0x20..0x3F. Every page stores the same
        // offset, because offsets are relative to the copy start, not the page.
        int first = start >> _pageShift, last = end >> _pageShift;
        for (int p = first; p <= last; p++)
        {
            // The whole slot is replaced, which is why later registrations win on the pages they
            // cover.
            if (writable)
                _write[p] = new WriteSlot { Data = data, Handler = wh, Offset = offset, Mapped = mapped };
            else
                _read[p] = new ReadSlot { Data = data, Handler = rh, Offset = offset, Mapped = mapped };
        }
    }

    private void ForEachMirror(int start, int end, int mirror, Action<int> map)
    {
        CheckRange(start, end);
        // Mirror bits above the address space are dropped.
        mirror &= _mask;
        // Prevents copies from overlapping. Range 0x0000..0x07FF with mirror 0x1800 gives copies
        // at 0x1800, 0x1000, 0x0800 and 0x0000.
        if ((start & mirror) != 0 || ((end - start) & mirror) != 0)
            throw new ArgumentException("Mirror bits must lie above the size of the range.", nameof(mirror));
        // Walk the subsets of the mirror mask. For "A11,12,13 don't care" this is
        // eight iterations; for no mirror it is one.
        for (int extra = mirror; ; extra = (extra - 1) & mirror)
        {
            // Subsets are visited from the full mask down, so the unmirrored copy at start is
            // mapped last.
            map(start | extra);
            if (extra == 0) break;
        }
    }

    private void CheckRange(int start, int end)
    {
        if (start < 0 || end < start || end > _mask)
            throw new ArgumentOutOfRangeException(nameof(start), $"Range {start:X}..{end:X} is outside the address space.");
        // start must sit on a page boundary and end just below one. With 256-byte pages,
        // 0x3E00..0x3EFF passes and 0x3E00..0x3E7F throws.
        if ((start & (_pageSize - 1)) != 0 || ((end + 1) & (_pageSize - 1)) != 0)
            throw new ArgumentException($"Range {start:X}..{end:X} is not aligned to {_pageSize}-byte pages.");
    }

    private void CheckData(int start, int end, byte[] data, int dataOffset)
    {
        ArgumentNullException.ThrowIfNull(data);
        CheckRange(start, end);
        // The long arithmetic keeps a large dataOffset from overflowing past the length check.
        if (dataOffset < 0 || (long)dataOffset + (end - start + 1) > data.Length)
            throw new ArgumentException("Backing data is smaller than the mapped range.");
    }
}
