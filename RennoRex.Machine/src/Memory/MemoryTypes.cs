namespace RennoRex.Machine.Memory;

/// <summary>Read handler: offset within the handler's range.</summary>
public delegate byte ReadHandler(int offset);

/// <summary>Write handler: offset within the handler's range.</summary>
public delegate void WriteHandler(int offset, byte value);
