namespace RennoRex.M6502;

/// <summary>
/// Mnemonic of a 6502 opcode as the opcode table holds it. <see cref="JAM"/> is 0, so an
/// opcode the table never fills halts the processor. SBCU, NOPU and LAX..LAS are the
/// undocumented NMOS opcodes.
/// </summary>
internal enum Op : byte
{
    JAM,
    LDA, LDX, LDY, STA, STX, STY,
    TAX, TAY, TXA, TYA, TSX, TXS,
    AND, ORA, EOR, ADC, SBC, SBCU, CMP, CPX, CPY, BIT,
    INX, INY, DEX, DEY, INC, DEC,
    ASL, LSR, ROL, ROR,
    CLC, SEC, CLD, SED, CLV, CLI, SEI,
    PHA, PHP, PLA, PLP,
    JMP, JSR, RTS, RTI, BRK,
    BPL, BMI, BVC, BVS, BCC, BCS, BNE, BEQ,
    NOP, NOPU,
    LAX, SAX, SLO, RLA, SRE, RRA, DCP, ISB, ANC, ALR, ARR, AXS, LAS,
}

/// <summary>Addressing mode of a 6502 opcode; <see cref="Imp"/> is 0, the mode of an unfilled entry.</summary>
internal enum Mode : byte
{
    Imp, Acc, Imm, Zp, ZpX, ZpY, Abs, AbsX, AbsY, Ind, IndX, IndY, Rel,
}
