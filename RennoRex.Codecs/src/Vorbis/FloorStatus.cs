namespace RennoRex.Codecs.Vorbis;

/// <summary>
/// Unused is 0, so a default FloorStatus reads as Unused.
/// </summary>
internal enum FloorStatus
{
    /// <summary>The channel's floor is unused (no_residue) for this frame.</summary>
    Unused,

    /// <summary>The floor decoded and multiplies this frame.</summary>
    Used,

    /// <summary>The packet ran out of bits while decoding the floor: nothing is decoded this frame.</summary>
    EndOfPacket,
}
