namespace RennoRex.Platform;

/// <summary>A straight (non-premultiplied) RGBA colour. Alpha 255 is opaque, 0 is transparent.</summary>
public readonly record struct Rgba(byte R, byte G, byte B, byte A = 255)
{
    /// <summary>Fully transparent black (R=G=B=0, A=0).</summary>
    public static readonly Rgba Transparent = new(0, 0, 0, 0);
    /// <summary>Opaque black.</summary>
    public static readonly Rgba Black = new(0, 0, 0, 255);
    /// <summary>Opaque white.</summary>
    public static readonly Rgba White = new(255, 255, 255, 255);
}
