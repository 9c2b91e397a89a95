namespace RennoRex.Laserdisc;

/// <summary>Kinds of decoded player commands.</summary>
public enum LdpCommandKind : byte
{
    None = 0,
    Digit,
    Enter,
    Search,
    Play,
    PreSeek,
    AudioChannel,
    Unknown
}

public readonly record struct LdpCommand(LdpCommandKind Kind, int Digit)
{
    public override string ToString() => Kind == LdpCommandKind.Digit ? $"digit {Digit}" : Kind.ToString();
}

public static partial class LdpCodes
{
    /// <summary>
    /// Digit bytes from Digit0 to Digit0+9 carry their offset as the digit value. Both
    /// audio-channel codes collapse into one kind, so the raw byte is kept separately in
    /// LastAudioCommand. Decode never returns None; anything unmatched is Unknown.
    /// </summary>
    public static LdpCommand Decode(byte b) => b switch
    {
        >= LdpCodes.Digit0 and <= (byte)(LdpCodes.Digit0 + 0x9) => new LdpCommand(LdpCommandKind.Digit, b - LdpCodes.Digit0),
        LdpCodes.Enter => new LdpCommand(LdpCommandKind.Enter, 0),
        LdpCodes.Search => new LdpCommand(LdpCommandKind.Search, 0),
        LdpCodes.Play => new LdpCommand(LdpCommandKind.Play, 0),
        LdpCodes.PreSeek => new LdpCommand(LdpCommandKind.PreSeek, 0),
        LdpCodes.AudioChan1 or LdpCodes.AudioChan2 => new LdpCommand(LdpCommandKind.AudioChannel, 0),
        _ => new LdpCommand(LdpCommandKind.Unknown, 0)
    };
}
