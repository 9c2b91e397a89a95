namespace RennoRex.Core;

/// <summary>The memory a CPU reads and writes: 64 KB of 16-bit addresses.</summary>
public interface IMemoryBus
{
    byte Read(ushort address);
    void Write(ushort address, byte value);
}

/// <summary>The I/O ports of a CPU with a separate port space (the Z80's IN and OUT).</summary>
public interface IPortBus
{
    byte In(ushort port);
    void Out(ushort port, byte value);
}
