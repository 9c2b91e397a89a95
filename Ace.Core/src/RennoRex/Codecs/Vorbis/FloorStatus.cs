namespace RennoRex.Codecs.Vorbis;

/// <summary>
/// Floor output for one channel.
/// </summary>
internal enum FloorStatus
{
    Unused = 0,
    Used = 1,         // decode the residue
    /// <summary>
    /// Kept apart from Unused so a packet that ran out can be told apart.
    /// </summary>
    EndOfPacket = 2
}
