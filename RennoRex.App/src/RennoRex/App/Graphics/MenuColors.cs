/*
 * Fixed colours for the pause menu and notice card, used as panel fill, edge, gradient ends, glow
 * and text tones.
 */
using RennoRex.Platform;

namespace RennoRex.App.Graphics;

/// <summary>The Laserdisc player's UI palette, in 8-bit RGB.</summary>
public static class MenuColors
{
    public static readonly Rgba Panel   = new(0x16, 0x0B, 0x28);
    /// <summary>
    /// Holds the same values as Cyan, so changing one leaves the other as it is.
    /// </summary>
    public static readonly Rgba PanelEdge = new(0x3D, 0xF2, 0xFF);     // neon cyan
    public static readonly Rgba Magenta = new(0xFF, 0x3D, 0xF2);
    public static readonly Rgba Cyan    = new(0x3D, 0xF2, 0xFF);
    public static readonly Rgba Text    = new(0xF2, 0xEA, 0xFF);
    public static readonly Rgba Dim     = new(0x9C, 0x8F, 0xB8);
    public static readonly Rgba BarText = new(0x0D, 0x06, 0x18);
    public static readonly Rgba Backdrop = new(0x08, 0x03, 0x12);
}
