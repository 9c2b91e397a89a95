namespace RennoRex.Codecs.Mpeg2;

/// <summary>
/// The flags of a macroblock_type code (tables B.2 to B.4). Bit 5 marks a code that was read, so default(MacroblockType) is not <see cref="IsValid" />.
/// </summary>
internal readonly struct MacroblockType(int flags)
{
    // The packed flags: quant 1, forward 2, backward 4, pattern 8, intra 16, valid 32.
    public bool IsValid => (flags & 32) != 0;
    public bool Quant => (flags & 1) != 0;
    public bool MotionForward => (flags & 2) != 0;
    public bool MotionBackward => (flags & 4) != 0;
    public bool Pattern => (flags & 8) != 0;
    public bool Intra => (flags & 16) != 0;
}
