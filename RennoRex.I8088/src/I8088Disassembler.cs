/*
 * Disassembles 16-bit 8088 machine code one instruction at a time and classifies how each
 * instruction affects control flow. Decode pulls bytes through a caller-supplied read callback,
 * with every address wrapped to 16 bits. It consumes any prefixes, then the opcode, ModR/M,
 * displacement and immediate bytes in encoding order, and returns the text, length, flow kind and
 * target. Listing calls Decode repeatedly, moving forward by each returned length and printing
 * address, raw bytes and text.
 */
namespace RennoRex.I8088;

/// <summary>
/// Flow effect of an instruction.
/// </summary>
public enum FlowKind
{
  /// <summary>
  /// Decode reports Return for ret, retf and iret, and Stop for hlt and for indirect jmp through FF
  /// /4 or /5. Call and Jump come with a Target only when it is known without running the code;
  /// otherwise Target is -1.
  /// </summary>
  Next, Jump, Conditional, Call, Return, Stop
}

/// <summary>
/// One decoded instruction: its listing text, its encoded length, its control-flow effect
/// and, for statically known transfers, its target offset.
/// </summary>
public sealed record Decoded(string Text, int Length, FlowKind Flow, int Target);

/// <summary>
/// Decodes 8088 instructions and reports the control-flow effect of each. It reads the
/// image through a callback and keeps no state.
/// </summary>
public static class I8088Disassembler
{
  static readonly string[] R8 = { "al", "cl", "dl", "bl", "ah", "ch", "dh", "bh" };
  static readonly string[] R16 = { "ax", "cx", "dx", "bx", "sp", "bp", "si", "di" };
  /// <summary>
  /// Indexed by opcode bits 3-4 for push/pop segment (0x0E gives 1, "cs") and by reg &amp; 3 for
  /// the 0x8C/0x8E moves.
  /// </summary>
  static readonly string[] SegNames = { "es", "cs", "ss", "ds" };
  static readonly string[] Alu = { "add", "or", "adc", "sbb", "and", "sub", "xor", "cmp" };
  static readonly string[] Shifts = { "rol", "ror", "rcl", "rcr", "shl", "shr", "shl", "sar" };
  /// <summary>
  /// Indexed by opcode minus 0x70, so 0x74 selects "z" and prints "jz".
  /// </summary>
  static readonly string[] Cc = {"o", "no", "b", "nb", "z", "nz", "be", "a",
    "s", "ns", "p", "np", "l", "nl", "le", "g"};
  /// <summary>
  /// Indexed by the ModR/M rm field for mod 0-2, except that Mem treats mod 0 with rm 6 as a direct
  /// address.
  /// </summary>
  static readonly string[] Ea = { "bx+si", "bx+di", "bp+si", "bp+di", "si", "di", "bp", "bx" };

  /// <summary>Decodes one instruction at <paramref name="ip"/>.</summary>
  public static Decoded Decode(System.Func<int, byte> read, int ip)
  {
    string Hex8(int value) { return "0x" + (value & 0xFF).ToString("X2"); }
    string Hex16(int value) { return "0x" + (value & 0xFFFF).ToString("X4"); }
    // Shows a displacement byte as signed, so 0xFE becomes -2 and prints "-0x02".
    string Signed8(int value) { return (sbyte)value >= 0 ? "+" + Hex8(value) : "-" + Hex8(-(sbyte)value); }

    // Cursor shared by every local reader below; the returned Length is measured from ip to
    // wherever p ends up.
    int p = ip;
    string seg = "", rep = "", text = "";

    // Prefixes precede the opcode and may stack: a segment override, then a repeat or lock.
    int b;
    bool prefix = true;
    do
    {
      // F2 and F3 replace whatever rep holds and F0 appends "lock ", while a later segment
      // override replaces an earlier one. The loop exits with b holding the first non-prefix byte,
      // which is the opcode.
      switch (b = read(p++ & 0xFFFF))
      {
        case 0x26: seg = "es:"; break;
        case 0x2E: seg = "cs:"; break;
        case 0x36: seg = "ss:"; break;
        case 0x3E: seg = "ds:"; break;
        case 0xF2: rep = "repne "; break;
        case 0xF3: rep = "rep "; break;
        case 0xF0: rep += "lock "; break;
        default: prefix = false; break;
      }
    }
    while (prefix);

    // Set only by ModRmFetch and read by Mem, E, Ee and G, so each form must fetch the ModR/M byte
    // before building any operand from it.
    int mod = 0, reg = 0, rm = 0;
    FlowKind flow = FlowKind.Next;
    int target = -1;

    int Byte() { return read(p++ & 0xFFFF); }
    // Little-endian: bytes 0x34 then 0x12 give 0x1234.
    int Word() { return Byte() | (Byte() << 8); }
    string Mem()
    {
      // This encoding carries a 16-bit absolute address instead of [bp].
      if (mod == 0 && rm == 6) return seg + "[" + Hex16(Word()) + "]";
      string s = Ea[rm];
      if (mod == 1) s += Signed8(Byte());
      else if (mod == 2) { int d = Word(); s += (short)d < 0 ? "-" + Hex16(-(short)d) : "+" + Hex16(d); }
      return seg + "[" + s + "]";
    }

    // Example: 0x46 gives mod 1, reg 0, rm 6, which is [bp] with an 8-bit displacement.
    void ModRmFetch() { int x = Byte(); mod = x >> 6; reg = x >> 3 & 7; rm = x & 7; }

    // E adds "byte"/"word" for memory operands because no register operand fixes the size; Ee
    // leaves it out for forms where G or the opcode already does.
    string E(bool word) { return mod == 3 ? (word ? R16[rm] : R8[rm]) : (word ? "word " : "byte ") + Mem(); }
    string Ee(bool word) { return mod == 3 ? (word ? R16[rm] : R8[rm]) : Mem(); }
    string G(bool word) { return word ? R16[reg] : R8[reg]; }

    // Length includes prefix bytes and wraps modulo 65536 like the reads do.
    Decoded Make() { return new Decoded((rep + text).Trim(), (p - ip) & 0xFFFF, flow, target); }

    // Register/memory ALU forms: 8 operations, byte and word, four operand orders.
    if (b < 0x40 && (b & 7) < 6)
    {
      // Covers opcodes below 0x40 whose low three bits are 0-5; low bits 6 and 7 are the segment
      // push/pop and BCD opcodes handled in the main switch. Example: 0x31 gives Alu[6], "xor", in
      // word form with the register as the source.
      string op = Alu[b >> 3 & 7];
      bool w;
      // Bit 0 selects word size and bit 1 puts the register first; 4 and 5 use the accumulator
      // with an immediate.
      switch (b & 7)
      {
        case 0: case 1:
          w = (b & 1) != 0; ModRmFetch();
          text = op + " " + Ee(w) + "," + G(w); return Make();
        case 2: case 3:
          w = (b & 1) != 0; ModRmFetch();
          text = op + " " + G(w) + "," + Ee(w); return Make();
        case 4: text = op + " al," + Hex8(Byte()); return Make();
        default: text = op + " ax," + Hex16(Word()); return Make();
      }
    }

    switch (b)
    {
      case 0x06: case 0x0E: case 0x16: case 0x1E: text = "push " + SegNames[b >> 3 & 3]; return Make();
      case 0x07: case 0x0F: case 0x17: case 0x1F: text = "pop " + SegNames[b >> 3 & 3]; return Make();
      case 0x27: text = "daa"; return Make();
      case 0x2F: text = "das"; return Make();
      case 0x37: text = "aaa"; return Make();
      case 0x3F: text = "aas"; return Make();
      case >= 0x40 and <= 0x47: text = "inc " + R16[b & 7]; return Make();
      case >= 0x48 and <= 0x4F: text = "dec " + R16[b & 7]; return Make();
      case >= 0x50 and <= 0x57: text = "push " + R16[b & 7]; return Make();
      case >= 0x58 and <= 0x5F: text = "pop " + R16[b & 7]; return Make();
      case >= 0x70 and <= 0x7F:
        // The addition binds before the mask and p already points past the displacement, so 75 FE
        // at 0x0100 targets 0x0100.
        int q = (sbyte)Byte(); target = p + q & 0xFFFF;
        text = "j" + Cc[b - 0x70] + " " + Hex16(target); flow = FlowKind.Conditional; return Make();
      case 0x80: case 0x81: case 0x82: case 0x83:
        // The operand is built before the immediate is read because displacement bytes come before
        // the immediate in the encoding.
        bool w1 = (b & 1) != 0; ModRmFetch(); string dst = E(w1);
        // 0x83 sign-extends its byte, so 0xFF becomes 0xFFFF; 0x82 reads a plain byte like 0x80.
        int imm = b == 0x83 ? (ushort)(sbyte)Byte() : (b == 0x81 ? Word() : Byte());
        text = Alu[reg] + " " + dst + "," + (w1 ? Hex16(imm) : Hex8(imm)); return Make();
      case 0x84: case 0x85:
        bool w2 = (b & 1) != 0; ModRmFetch(); text = "test " + Ee(w2) + "," + G(w2); return Make();
      case 0x86: case 0x87:
        bool w3 = (b & 1) != 0; ModRmFetch(); text = "xchg " + Ee(w3) + "," + G(w3); return Make();
      case 0x88: case 0x89:
        bool w4 = (b & 1) != 0; ModRmFetch(); text = "mov " + Ee(w4) + "," + G(w4); return Make();
      case 0x8A: case 0x8B:
        bool w5 = (b & 1) != 0; ModRmFetch(); text = "mov " + G(w5) + "," + Ee(w5); return Make();
      case 0x8C: ModRmFetch(); text = "mov " + Ee(true) + "," + SegNames[reg & 3]; return Make();
      case 0x8D: ModRmFetch(); text = "lea " + R16[reg] + "," + Ee(true); return Make();
      case 0x8E: ModRmFetch(); text = "mov " + SegNames[reg & 3] + "," + Ee(true); return Make();
      case 0x8F: ModRmFetch(); text = "pop " + E(true); return Make();
      case 0x90: text = "nop"; return Make();
      case >= 0x91 and <= 0x97: text = "xchg ax," + R16[b & 7]; return Make();
      case 0x98: text = "cbw"; return Make();
      case 0x99: text = "cwd"; return Make();
      // The offset word comes before the segment word; a target is reported only for segment 0,
      // and -1 otherwise.
      case 0x9A: { int off = Word(), segment = Word(); text = "call " + Hex16(segment) + ":" + Hex16(off);
          flow = FlowKind.Call; target = segment == 0 ? off : -1; return Make(); }
      case 0x9B: text = "wait"; return Make();
      case 0x9C: text = "pushf"; return Make();
      case 0x9D: text = "popf"; return Make();
      case 0x9E: text = "sahf"; return Make();
      case 0x9F: text = "lahf"; return Make();
      // These direct-address moves honour a segment prefix but take no ModR/M byte.
      case 0xA0: text = "mov al," + seg + "[" + Hex16(Word()) + "]"; return Make();
      case 0xA1: text = "mov ax," + seg + "[" + Hex16(Word()) + "]"; return Make();
      case 0xA2: text = "mov " + seg + "[" + Hex16(Word()) + "],al"; return Make();
      case 0xA3: text = "mov " + seg + "[" + Hex16(Word()) + "],ax"; return Make();
      case 0xA4: text = "movsb"; return Make();
      case 0xA5: text = "movsw"; return Make();
      case 0xA6: text = "cmpsb"; return Make();
      case 0xA7: text = "cmpsw"; return Make();
      case 0xA8: text = "test al," + Hex8(Byte()); return Make();
      case 0xA9: text = "test ax," + Hex16(Word()); return Make();
      case 0xAA: text = "stosb"; return Make();
      case 0xAB: text = "stosw"; return Make();
      case 0xAC: text = "lodsb"; return Make();
      case 0xAD: text = "lodsw"; return Make();
      case 0xAE: text = "scasb"; return Make();
      case 0xAF: text = "scasw"; return Make();
      case >= 0xB0 and <= 0xB7: text = "mov " + R8[b & 7] + "," + Hex8(Byte()); return Make();
      case >= 0xB8 and <= 0xBF: text = "mov " + R16[b & 7] + "," + Hex16(Word()); return Make();
      // 0xC0 and 0xC2 both decode as near return with a 16-bit stack adjustment, and 0xC1 and 0xC3
      // both as plain near return.
      case 0xC0: case 0xC2: text = "ret " + Hex16(Word()); flow = FlowKind.Return; return Make();
      case 0xC1: case 0xC3: text = "ret"; flow = FlowKind.Return; return Make();
      case 0xC4: ModRmFetch(); text = "les " + R16[reg] + "," + Ee(true); return Make();
      case 0xC5: ModRmFetch(); text = "lds " + R16[reg] + "," + Ee(true); return Make();
      case 0xC6: case 0xC7:
        bool w6 = (b & 1) != 0; ModRmFetch(); string dst2 = E(w6);
        int imm2 = w6 ? Word() : Byte();
        text = "mov " + dst2 + "," + (w6 ? Hex16(imm2) : Hex8(imm2)); return Make();
      case 0xC8: case 0xCA: text = "retf " + Hex16(Word()); flow = FlowKind.Return; return Make();
      case 0xC9: case 0xCB: text = "retf"; flow = FlowKind.Return; return Make();
      case 0xCC: text = "int3"; return Make();
      case 0xCD: text = "int " + Hex8(Byte()); return Make();
      case 0xCE: text = "into"; return Make();
      case 0xCF: text = "iret"; flow = FlowKind.Return; return Make();
      case 0xD0: case 0xD1:
        bool w7 = (b & 1) != 0; ModRmFetch(); text = Shifts[reg] + " " + E(w7) + ",1"; return Make();
      case 0xD2: case 0xD3:
        bool w8 = (b & 1) != 0; ModRmFetch(); text = Shifts[reg] + " " + E(w8) + ",cl"; return Make();
      // Base 10 is the usual operand and is left out of the text; any other base is shown.
      case 0xD4: { int v = Byte(); text = v == 10 ? "aam" : "aam " + Hex8(v); return Make(); }
      case 0xD5: { int v = Byte(); text = v == 10 ? "aad" : "aad " + Hex8(v); return Make(); }
      case 0xD6: text = "salc"; return Make();
      case 0xD7: text = "xlat"; return Make();
      case >= 0xD8 and <= 0xDF:
        // Only the opcode and the operand are printed, with no size keyword.
        ModRmFetch(); text = "esc " + Hex8(b) + "," + Ee(true); return Make();
      case >= 0xE0 and <= 0xE3:
        // Same rel8 rule as the Jcc forms; the mnemonic is picked by opcode minus 0xE0.
        int r = (sbyte)Byte(); target = p + r & 0xFFFF;
        text = new[]{"loopne", "loope", "loop", "jcxz"}[b - 0xE0] + " " + Hex16(target);
        flow = FlowKind.Conditional; return Make();
      case 0xE4: text = "in al," + Hex8(Byte()); return Make();
      case 0xE5: text = "in ax," + Hex8(Byte()); return Make();
      case 0xE6: text = "out " + Hex8(Byte()) + ",al"; return Make();
      case 0xE7: text = "out " + Hex8(Byte()) + ",ax"; return Make();
      case 0xE8:
        // Near call target is the next-instruction address plus a signed 16-bit displacement,
        // wrapped to 16 bits.
        int cr = (short)Word(); target = p + cr & 0xFFFF;
        text = "call " + Hex16(target); flow = FlowKind.Call; return Make();
      case 0xE9:
        int er = (short)Word(); target = p + er & 0xFFFF;
        text = "jmp " + Hex16(target); flow = FlowKind.Jump; return Make();
      case 0xEA:
        int fo = Word(), f = Word();
        text = "jmp " + Hex16(f) + ":" + Hex16(fo); flow = FlowKind.Jump;
        // Same segment-0 rule as the far call form.
        target = f == 0 ? fo : -1; return Make();
      case 0xEB:
        int gr = (sbyte)Byte(); target = p + gr & 0xFFFF;
        text = "jmp short " + Hex16(target); flow = FlowKind.Jump; return Make();
      case 0xEC: text = "in al,dx"; return Make();
      case 0xED: text = "in ax,dx"; return Make();
      case 0xEE: text = "out dx,al"; return Make();
      case 0xEF: text = "out dx,ax"; return Make();
      case 0xF4: text = "hlt"; flow = FlowKind.Stop; return Make();
      case 0xF5: text = "cmc"; return Make();
      case 0xF6: case 0xF7:
      {
        bool w9 = (b & 1) != 0; ModRmFetch();
        // Both reg 0 and reg 1 decode as test with an immediate operand.
        string[] grp = { "test", "test", "not", "neg", "mul", "imul", "div", "idiv" };
        // The immediate follows any displacement, so E must be called first to consume those
        // bytes.
        if (reg < 2) { string o2 = E(w9); int imm3 = w9 ? Word() : Byte();
          text = "test " + o2 + "," + (w9 ? Hex16(imm3) : Hex8(imm3)); }
        else text = grp[reg] + " " + E(w9);
        return Make();
      }
      case 0xF8: text = "clc"; return Make();
      case 0xF9: text = "stc"; return Make();
      case 0xFA: text = "cli"; return Make();
      case 0xFB: text = "sti"; return Make();
      case 0xFC: text = "cld"; return Make();
      case 0xFD: text = "std"; return Make();
      case 0xFE:
        // Only reg 0 and 1 are decoded; other values print as raw data.
        ModRmFetch(); text = reg < 2 ? (reg == 0 ? "inc " : "dec ") + E(false) : "db 0xFE"; return Make();
      case 0xFF:
        ModRmFetch();
        switch (reg)
        {
          case 0: text = "inc " + E(true); return Make();
          case 1: text = "dec " + E(true); return Make();
          // Indirect targets are unknown, so target stays -1.
          case 2: text = "call " + Ee(true); flow = FlowKind.Call; return Make();
          case 3: text = "call far " + Ee(true); flow = FlowKind.Call; return Make();
          // An indirect jmp is reported as Stop because its destination is not known statically.
          case 4: text = "jmp " + Ee(true); flow = FlowKind.Stop; return Make();
          case 5: text = "jmp far " + Ee(true); flow = FlowKind.Stop; return Make();
          case 6: text = "push " + E(true); return Make();
          default: text = "db 0xFF"; return Make();
        }
      default:
        // Any unrecognised opcode is shown as a single data byte.
        text = "db " + Hex8(b); return Make();
    }
  }

  /// <summary>
  /// One line per instruction: address, encoded bytes, mnemonic.
  /// </summary>
  public static string Listing(System.Func<int, byte> read, int start, int count)
  {
    var sb = new System.Text.StringBuilder();
    int ip = start;
    // Stops once ip reaches start+count, so the last instruction may reach past the range.
    while (ip < start + count)
    {
      var d = Decode(read, ip);
      sb.Append(ip.ToString("X4")).Append("  ");
      // Prints at most six encoded bytes, padding shorter instructions so the text column lines
      // up.
      for (int k = 0; k < 6; k++)
        sb.Append(k < d.Length ? read(ip + k & 0xFFFF).ToString("X2") : "  ");
      sb.Append("  ").AppendLine(d.Text);
      ip += d.Length;
    }
    return sb.ToString();
  }
}
