namespace RennoRex.Z80;

/// <summary>
/// Flag bit masks for the Z80 F register.
/// </summary>
public static class Z80Flags
{
    public const byte C = 0x01; // Carry
    public const byte N = 0x02; // Add/Subtract
    public const byte PV = 0x04; // Parity/Overflow
    public const byte X = 0x08; // Undocumented bit 3
    public const byte H = 0x10; // Half Carry
    public const byte Y = 0x20; // Undocumented bit 5
    public const byte Z = 0x40; // Zero
    public const byte S = 0x80; // Sign
}

/// <summary>
/// Complete Z80 register state.
/// </summary>
public struct Z80Registers
{
    /// <summary>
    /// Pairs are stored whole, high byte first-named, so Z80Flags masks test the low byte of AF.
    /// </summary>
    public ushort AF, BC, DE, HL;
    public ushort IX, IY, SP, PC;
    public ushort AF2, BC2, DE2, HL2;
    public ushort WZ; // Internal MEMPTR register

    public byte I, R;
    public bool IFF1, IFF2;
    /// <summary>
    /// Interrupt mode; the Z80 defines modes 0, 1 and 2.
    /// </summary>
    public int IM;
    public bool Halted;
}
