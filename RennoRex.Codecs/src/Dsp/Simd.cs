/*
 * Moves 8 or 16 bytes between byte arrays and 128 bit vectors at a byte offset with no bounds
 * checks, so each caller must keep index plus the access width inside the array.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace RennoRex.Codecs.Dsp;

/// <summary>Unchecked 8 and 16 byte vector loads and stores on byte arrays.</summary>
internal static class Simd
{
    /// <summary>True when the processor supports AVX2.</summary>
    public static bool Available => Avx2.IsSupported;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector128<byte> Load8(byte[] source, int index)
    {
        // The index is zero extended, and the 8 bytes are read unaligned as one ulong.
        ulong bits = Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref MemoryMarshal.GetArrayDataReference(source), (nint)(uint)index));
        // CreateScalar puts the bytes in the low half and zeroes the upper 8 lanes.
        return Vector128.CreateScalar(bits).AsByte();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector128<byte> Load16(byte[] source, int index)
    {
        return Vector128.LoadUnsafe(ref MemoryMarshal.GetArrayDataReference(source), (nuint)(uint)index);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Store8(byte[] target, int index, Vector128<byte> value)
    {
        // Only the low 8 lanes are written; the upper half of value is dropped.
        Unsafe.WriteUnaligned(ref Unsafe.Add(ref MemoryMarshal.GetArrayDataReference(target), (nint)(uint)index), value.AsUInt64().ToScalar());
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Store16(byte[] target, int index, Vector128<byte> value)
    {
        value.StoreUnsafe(ref MemoryMarshal.GetArrayDataReference(target), (nuint)(uint)index);
    }
}
