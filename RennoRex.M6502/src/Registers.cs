using System;
using System.Collections.Generic;

namespace RennoRex.M6502;

/// <summary>
/// An immutable snapshot of MOS 6502 processor register state.
/// </summary>
/// <param name="A">Accumulator.</param>
/// <param name="X">Index register X.</param>
/// <param name="Y">Index register Y.</param>
/// <param name="S">Stack pointer.</param>
/// <param name="PC">Program counter.</param>
/// <param name="P">Processor status register.</param>
public readonly record struct Registers(byte A, byte X, byte Y, byte S, ushort PC, byte P)
{
    /// <summary>
    /// Flags print from bit 7 down to bit 0; bit 5 (0x20) always prints as '-' whatever its value.
    /// For example, P=0x24 gives "[-----I--]".
    /// </summary>
    public override string ToString() =>
        $"PC={PC:X4} A={A:X2} X={X:X2} Y={Y:X2} S={S:X2} P={P:X2} " +
        $"[{((P & 0x80) != 0 ? 'N' : '-')}{((P & 0x40) != 0 ? 'V' : '-')}" +
        $"-{((P & 0x10) != 0 ? 'B' : '-')}{((P & 0x08) != 0 ? 'D' : '-')}" +
        $"{((P & 0x04) != 0 ? 'I' : '-')}{((P & 0x02) != 0 ? 'Z' : '-')}" +
        $"{((P & 0x01) != 0 ? 'C' : '-')}]";
}
