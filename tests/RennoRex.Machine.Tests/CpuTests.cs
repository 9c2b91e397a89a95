using RennoRex.I8088;
using RennoRex.M6502;
using RennoRex.M6809;
using RennoRex.Machine.Memory;
using RennoRex.Machine.Scheduling;
using RennoRex.Z80;

namespace RennoRex.Machine.Tests;

/// <summary>Short hand-assembled programs on each CPU, run through its core adapter.</summary>
public class CpuTests
{
    private static byte[] Hex(string s) => Convert.FromHexString(s.Replace(" ", ""));

    private static (AddressSpace Bus, byte[] Ram) Memory64K()
    {
        var bus = new AddressSpace();
        return (bus, bus.MapRam(0, 0xFFFF));
    }

    // ---------------------------------------------------------------- Z80

    [Fact]
    public void Z80_BlockMovesAndSearch()
    {
        var (bus, ram) = Memory64K();
        Hex("11 22 33 44 55").CopyTo(ram, 0x1000);
        Hex("21 0010 11 0020 01 0500 EDB0" +   // LD HL,1000 / LD DE,2000 / LD BC,5 / LDIR
            "21 0420 11 0430 01 0300 EDB8" +   // LD HL,2004 / LD DE,3004 / LD BC,3 / LDDR
            "21 0010 01 0500 3E 33 EDB1 76").CopyTo(ram, 0); // CPIR for 0x33, HALT
        var cpu = new Z80Cpu(bus, bus);
        var core = new Z80CpuCore(cpu);
        core.Reset();
        for (int i = 0; i < 200 && !cpu.Halted; i++) core.Step();

        Assert.True(cpu.Halted);
        Assert.Equal(Hex("11 22 33 44 55"), ram[0x2000..0x2005]);
        Assert.Equal(Hex("00 33 44 55"), ram[0x3001..0x3005]);
        // CPIR stops past the match with BC counting what is left; Z found, P/V "BC not zero".
        Assert.Equal(0x1003, cpu.HL);
        Assert.Equal(2, cpu.BC);
        Assert.Equal(Z80Flags.Z | Z80Flags.PV | Z80Flags.N, cpu.F & (Z80Flags.Z | Z80Flags.PV | Z80Flags.N));
    }

    [Fact]
    public void Z80_Im2EdgeLevelAndNmiThroughTheScheduler()
    {
        var (bus, ram) = Memory64K();
        Hex("31 0080 3E 12 ED47 ED5E FB 76 18 FD").CopyTo(ram, 0); // SP=8000, I=12, IM 2, EI, HALT, JR back
        ram[0x1240] = 0x00; ram[0x1241] = 0x01;                      // vector 0x40 -> 0x0100
        Hex("21 0040 34 FB ED4D").CopyTo(ram, 0x0100);               // INC (4000), EI, RETI
        Hex("21 0140 34 ED45").CopyTo(ram, 0x0066);                  // INC (4001), RETN
        var cpu = new Z80Cpu(bus, bus);
        var machine = new MachineScheduler("z80");
        var main = machine.AddCpu("main", new Z80CpuCore(cpu), 4_000_000);
        var edge = main.AddInterrupt("edge", CpuLine.Irq, InterruptMode.Edge);
        var level = main.AddInterrupt("level", CpuLine.Irq, InterruptMode.Level);
        var nmi = main.AddInterrupt("nmi", CpuLine.Nmi, InterruptMode.Edge);
        edge.Vector = level.Vector = () => 0x40;
        int acks = 0;
        edge.Acknowledged = () => acks++;
        machine.Reset();
        long slice = MachineTime.FromSeconds(0.0001);
        machine.RunFor(slice);

        // An edge source is taken once and cleared by its acknowledge.
        edge.Assert();
        machine.RunFor(slice);
        Assert.Equal(1, ram[0x4000]);
        Assert.Equal(1, acks);
        Assert.False(edge.IsAsserted);
        Assert.False(main.IsLineAsserted(CpuLine.Irq));

        // A level source stays asserted through its acknowledges until it is cleared.
        level.Assert();
        machine.RunFor(slice);
        Assert.True(level.IsAsserted);
        Assert.True(ram[0x4000] > 2);
        level.Clear();
        machine.RunFor(slice);
        byte count = ram[0x4000];
        machine.RunFor(slice);
        Assert.Equal(count, ram[0x4000]);

        // NMI goes to 0x0066 and RETN gives back the interrupt enable saved in IFF2.
        nmi.Assert();
        machine.RunFor(slice);
        Assert.Equal(1, ram[0x4001]);
        Assert.True(cpu.IFF1);
        Assert.Equal(2, cpu.IM);
    }

    // ---------------------------------------------------------------- 6502

    /// <summary>Runs <paramref name="program"/> at 0x0200 until it falls off its end.</summary>
    private static (M6502Cpu Cpu, byte[] Ram) Run6502(string program, bool undocumented = true)
    {
        var (bus, ram) = Memory64K();
        var code = Hex(program);
        code.CopyTo(ram, 0x0200);
        ram[0xFFFC] = 0x00; ram[0xFFFD] = 0x02;
        var cpu = new M6502Cpu(bus, undocumented);
        var core = new M6502CpuCore(cpu);
        core.Reset();
        for (int i = 0; i < 50 && cpu.PC < 0x0200 + code.Length && !cpu.Jammed; i++) core.Step();
        return (cpu, ram);
    }

    [Theory]
    // Decimal mode: 58 + 46 = 104, 46 - 12 = 34, 12 - 21 borrows to 91. Flags: capital = set, small = clear.
    [InlineData("F8 18 A9 58 69 46", 0x04, -1, -1, -1, "C")]
    [InlineData("F8 38 A9 46 E9 12", 0x34, -1, -1, -1, "C")]
    [InlineData("F8 38 A9 12 E9 21", 0x91, -1, -1, -1, "c")]
    // Undocumented opcodes of the table: LAX, SAX, DCP, ISB, SLO, RLA, SRE, RRA, ANC, ALR, ARR, AXS, LAS, SBC $EB, NOP abs.
    [InlineData("A9 5A 85 10 A9 00 A7 10", 0x5A, 0x5A, -1, -1, "nz")]
    [InlineData("A9 F0 A2 3C 87 11", 0xF0, 0x3C, 0x11, 0x30, "nz")]
    [InlineData("A9 05 85 12 A9 04 C7 12", 0x04, -1, 0x12, 0x04, "nZC")]
    [InlineData("A9 0F 85 13 38 A9 20 E7 13", 0x10, -1, 0x13, 0x10, "nvzC")]
    [InlineData("A9 41 85 14 A9 01 07 14", 0x83, -1, 0x14, 0x82, "Nzc")]
    [InlineData("A9 81 85 15 38 A9 FF 27 15", 0x03, -1, 0x15, 0x03, "nzC")]
    [InlineData("A9 03 85 16 A9 FF 47 16", 0xFE, -1, 0x16, 0x01, "NzC")]
    [InlineData("A9 02 85 17 38 A9 10 67 17", 0x91, -1, 0x17, 0x81, "Nvzc")]
    [InlineData("A9 FF 0B 80", 0x80, -1, -1, -1, "NzC")]
    [InlineData("A9 FF 4B 03", 0x01, -1, -1, -1, "nzC")]
    [InlineData("38 A9 FF 6B FF", 0xFF, -1, -1, -1, "NvzC")]
    [InlineData("A9 0F A2 F3 CB 02", 0x0F, 0x01, -1, -1, "nzC")]
    [InlineData("A9 F0 8D 10 03 A0 10 A2 00 BB 00 03", 0xF0, 0xF0, -1, -1, "Nz")]
    [InlineData("38 A9 10 EB 01", 0x0F, -1, -1, -1, "nzC")]
    [InlineData("A9 07 0C 34 12", 0x07, -1, -1, -1, "nz")]
    public void M6502_DecimalModeAndUndocumentedOpcodes(string program, int a, int x, int addr, int value, string flags)
    {
        var (cpu, ram) = Run6502(program);

        Assert.False(cpu.Jammed);
        Assert.Equal(a, cpu.A);
        if (x >= 0) Assert.Equal(x, cpu.X);
        if (addr >= 0) Assert.Equal(value, ram[addr]);
        foreach (char f in flags)
        {
            bool set = char.ToUpperInvariant(f) switch { 'N' => cpu.N, 'V' => cpu.V, 'Z' => cpu.Z, _ => cpu.C };
            Assert.True(set == char.IsUpper(f), $"flag {f}");
        }
    }

    [Theory]
    [InlineData("A9 01 02 A9 02", true)]   // JAM halts in either mode
    [InlineData("A9 01 A7 10 A9 02", false)] // LAX jams when undocumented opcodes are off
    public void M6502_JamStopsTheCpu(string program, bool undocumented)
    {
        var (cpu, _) = Run6502(program, undocumented);

        Assert.True(cpu.Jammed);
        Assert.Equal(0x01, cpu.A);
    }

    // ---------------------------------------------------------------- 6809

    [Fact]
    public void M6809_FirqStacksPcAndCcOnlyIrqStacksEverything()
    {
        var (bus, ram) = Memory64K();
        // LDS #8000, LDA #11, LDB #22, LDX #3333, ANDCC #AF (clear I and F), BRA *
        Hex("10CE 8000 86 11 C6 22 8E 3333 1C AF 20 FE").CopyTo(ram, 0x1000);
        Hex("86 99 3B").CopyTo(ram, 0x2000); // handlers: LDA #99, RTI
        ram[0xFFFE] = 0x10; ram[0xFFFF] = 0x00;
        ram[0xFFF6] = 0x20; ram[0xFFF7] = 0x00;
        ram[0xFFF8] = 0x20; ram[0xFFF9] = 0x00;
        var cpu = new M6809Cpu(bus);
        var core = new M6809CpuCore(cpu);
        core.Reset();
        for (int i = 0; i < 6; i++) core.Step();
        Assert.Equal(0x100D, cpu.PC);

        core.SetLine(CpuLine.Firq, true);
        core.Step();
        Assert.Equal(0b100, core.AcceptedInterrupts);
        Assert.Equal(0x2000, cpu.PC);
        Assert.Equal(0x8000 - 3, cpu.S);
        Assert.Equal(0, ram[0x7FFD] & M6809Cpu.FlagE);   // stacked CC: E clear
        Assert.Equal(0x100D, (ram[0x7FFE] << 8) | ram[0x7FFF]);
        Assert.True(cpu.F && cpu.I);
        core.SetLine(CpuLine.Firq, false);
        core.Step(); core.Step();                        // LDA #99, RTI
        Assert.Equal(0x8000, cpu.S);
        Assert.Equal(0x99, cpu.A);                       // FIRQ saved no A
        Assert.Equal(0x100D, cpu.PC);

        cpu.A = 0x11;
        core.SetLine(CpuLine.Irq, true);
        core.Step();
        Assert.Equal(0b001, core.AcceptedInterrupts);
        Assert.Equal(0x8000 - 12, cpu.S);
        Assert.NotEqual(0, ram[0x7FF4] & M6809Cpu.FlagE); // stacked CC: E set
        Assert.Equal(Hex("11 22 00 33 33"), ram[0x7FF5..0x7FFA]); // A, B, DP, X
        Assert.Equal(0x100D, (ram[0x7FFE] << 8) | ram[0x7FFF]);
        Assert.True(cpu.I);
        Assert.False(cpu.F);
        core.SetLine(CpuLine.Irq, false);
        core.Step(); core.Step();
        Assert.Equal(0x8000, cpu.S);
        Assert.Equal(0x11, cpu.A);                       // IRQ's RTI gave A back
        Assert.Equal(0x100D, cpu.PC);

        // An NMI taken while FIRQ is asserted and unmasked acknowledges nothing.
        ram[0xFFFC] = 0x20; ram[0xFFFD] = 0x00;
        core.SetLine(CpuLine.Firq, true);
        core.SetLine(CpuLine.Nmi, true);
        core.Step();
        Assert.Equal(0x2000, cpu.PC);
        Assert.Equal(0, core.AcceptedInterrupts);
    }

    // ---------------------------------------------------------------- 8088

    private sealed class Bus1M : IBus8088
    {
        public readonly byte[] Mem = new byte[1 << 20];
        public byte ReadMem(int address) => Mem[address];
        public void WriteMem(int address, byte value) => Mem[address] = value;
        public byte ReadPort(int port) => 0xFF;
        public void WritePort(int port, byte value) { }
    }

    [Fact]
    public void I8088_SegmentsWrapAt1MAndStringOpsRepeat()
    {
        var bus = new Bus1M();
        Hex("EA 0000 0001").CopyTo(bus.Mem, 0xFFFF0); // reset: JMP 0100:0000
        Hex("4D 4F 56 45 21").CopyTo(bus.Mem, 0x2000); // "MOVE!" at 0200:0000
        Hex(
            "B8 FFFF 8E D8 C6 06 1000 5A" +      // MOV AX,FFFF; MOV DS,AX; MOV BYTE [0010],5A -> linear 0x00000
            "B8 0002 8E D8 B8 0003 8E C0" +      // DS=0200, ES=0300
            "FC BE 0000 BF 0400 B9 0500 F3 A4" + // CLD; SI=0; DI=4; CX=5; REP MOVSB
            "FD BF 0E00 B8 ABCD B9 0200 F3 AB" + // STD; DI=0E; AX=CDAB; CX=2; REP STOSW
            "FC BE 0000 BF 0400 B9 0500 F3 A6" + // CLD; REPE CMPSB over the copy
            "F4").CopyTo(bus.Mem, 0x1000);
        var cpu = new I8088Cpu(bus);
        var core = new I8088CpuCore(cpu);
        core.Reset();
        for (int i = 0; i < 100 && !cpu.Halted; i++) core.Step();

        Assert.True(cpu.Halted);
        Assert.Equal(0x5A, bus.Mem[0x00000]);
        Assert.Equal(Hex("4D 4F 56 45 21"), bus.Mem[0x3004..0x3009]);
        Assert.Equal(0x0009, cpu.GetReg(I8088Cpu.DI)); // after REPE CMPSB: 4 + 5
        Assert.Equal(Hex("AB CD AB CD"), bus.Mem[0x300C..0x3010]);
        Assert.Equal(0, cpu.GetReg(I8088Cpu.CX));
        Assert.True(cpu.ZF);
    }

    [Fact]
    public void I8088_AnEdgeIrqIsTakenOnceAndClearedByItsAcknowledge()
    {
        var bus = new Bus1M();
        Hex("EA 0000 0001").CopyTo(bus.Mem, 0xFFFF0); // reset: JMP 0100:0000
        Hex("FB EB FE").CopyTo(bus.Mem, 0x1000);       // STI; JMP $
        Hex("0000 0002").CopyTo(bus.Mem, 0x40 * 4);    // vector 40 -> 0200:0000
        Hex("FE 06 0030 CF").CopyTo(bus.Mem, 0x2000);  // INC BYTE [3000]; IRET
        var machine = new MachineScheduler("8088");
        var main = machine.AddCpu("main", new I8088CpuCore(new I8088Cpu(bus)), 5_000_000);
        var edge = main.AddInterrupt("edge", CpuLine.Irq, InterruptMode.Edge);
        edge.Vector = () => 0x40;
        machine.Reset();
        machine.RunFor(MachineTime.FromSeconds(0.0001));

        edge.Assert();
        machine.RunFor(MachineTime.FromSeconds(0.0001));

        Assert.Equal(1, bus.Mem[0x3000]);
        Assert.False(edge.IsAsserted);
    }
}
