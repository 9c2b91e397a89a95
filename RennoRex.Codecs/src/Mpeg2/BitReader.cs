/*
 * Reads MSB-first bit fields from a byte span through a 64-bit cache. Refill tops the cache up
 * from _next, ReadBits and PeekBits take bits from its top, and SkipBits either shifts the cache
 * or moves _next and refills. _bitPos counts consumed bits separately from the cache, so
 * BytePosition and NextIsStartCode can look at the span directly.
 */
using System;
using System.Buffers.Binary;

namespace RennoRex.Codecs.Mpeg2;

// 64-bit big-endian cache fronting a ReadOnlySpan. Ulong shifts mask the count with 63,
// so shifting by exactly 64 would be a no-op, hence the unconditional trailing shift.
internal ref struct BitReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _next;
    private ulong _cache;
    private int _bits;
    private long _bitPos;

    public BitReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _next = 0;
        _cache = 0;
        _bits = 0;
        _bitPos = 0;
        Refill();
    }

    public readonly long BitPosition => _bitPos;

    public readonly int BytePosition => (int)(_bitPos >> 3);

    /// <summary>
    /// Strictly greater, so consuming exactly the last bit is not past the end; reads beyond the
    /// end return zero bits.
    /// </summary>
    public readonly bool IsPastEnd => _bitPos > (long)_data.Length * 8;

    public uint ReadBits(int n)
    {
        if (_bits < n) Refill();
        // Takes the top n bits, where n must not exceed 32 for the uint result; n = 0 yields 0.
        uint v = (uint)(_cache >> 1 >> (63 - n));
        _cache <<= n;
        _bits -= n;
        _bitPos += n;
        return v;
    }

    public uint PeekBits(int n)
    {
        if (_bits < n) Refill();
        return (uint)(_cache >> 1 >> (63 - n));
    }

    public bool ReadBit() => ReadBits(1) != 0;

    public void SkipBits(int n)
    {
        if (n <= 0) return;
        if (n <= _bits)
        {
            _cache = _cache << (n - 1) << 1;
            _bits -= n;
            _bitPos += n;
            return;
        }
        // Example: at bit 10, skipping 100 bits lands on bit 110, so the cache restarts at byte 13
        // and 6 bits are dropped after the refill.
        long target = _bitPos + n;
        long nextByte = target >> 3;
        _next = nextByte > int.MaxValue ? int.MaxValue : (int)nextByte;
        _cache = 0;
        _bits = 0;
        _bitPos = target;
        Refill();
        int rem = (int)(target & 7);
        _cache <<= rem;
        _bits -= rem;
    }

    public void ByteAlign()
    {
        int misalign = (int)(_bitPos & 7);
        if (misalign != 0) SkipBits(8 - misalign);
    }

    public readonly bool NextIsStartCode()
    {
        if ((_bitPos & 7) != 0) return false;
        long at = _bitPos >> 3;
        // Needs four bytes at the position, three of prefix and the code byte, and reads the span
        // rather than the cache.
        if (at + 4 > _data.Length) return false;
        int i = (int)at;
        return _data[i] == 0 && _data[i + 1] == 0 && _data[i + 2] == 1;
    }

    // Loads a whole big-endian word when eight bytes remain, otherwise byte by byte,
    // with zeros past the end of the data.
    private void Refill()
    {
        while (_bits <= 56)
        {
            if (_next <= _data.Length - 8 && _data.Length >= 8)
            {
                ulong word = BinaryPrimitives.ReadUInt64BigEndian(_data.Slice(_next));
                // The word also brings in a trailing partial byte that is not counted in _bits;
                // the next refill loads that same byte into the same bits, so the OR leaves it
                // unchanged.
                int take = (64 - _bits) >> 3;
                _cache |= word >> _bits;
                _next += take;
                _bits += take * 8;
                return;
            }
            ulong b = _next < _data.Length ? _data[_next] : (uint)0;
            if (_next < int.MaxValue) _next++;
            _cache |= b << (56 - _bits);
            _bits += 8;
        }
    }
}
