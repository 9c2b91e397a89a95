namespace RennoRex.I8088;

/// <summary>Port and memory interface supplied to the CPU core.</summary>
public interface IBus8088
{
    /// <summary>
    /// Each call moves one byte, so wider values take several calls.
    /// </summary>
    byte ReadMem(int address);
    void WriteMem(int address, byte value);
    byte ReadPort(int port);
    void WritePort(int port, byte value);
}
