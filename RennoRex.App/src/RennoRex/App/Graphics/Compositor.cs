using RennoRex.Platform;

namespace RennoRex.App.Graphics;

/// <summary>Packs the committed YUV 4:2:0 video frame and the menu overlay into one RGB24 image
/// of the output size: the video is scaled to fill it and the overlay composites over everything.</summary>
/// <remarks>
/// A clear fixed-point loop. The converter is the ITU-R BT.601 studio-swing matrix. It samples
/// rather than filtering (nearest neighbour).
/// </remarks>
public static class Compositor
{
    /// <param name="y">Y plane of the committed video frame: videoW × videoH, row-major.</param>
    /// <param name="u">U plane at half resolution: ceil(videoW/2) × ceil(videoH/2).</param>
    /// <param name="v">V plane at half resolution.</param>
    /// <param name="overlayRgba">RGBA8 overlay at overlayW × overlayH; its alpha channel coverage.</param>
    /// <param name="rgb">Receives outW × outH × 3 bytes.</param>
    public static void Compose(ReadOnlySpan<byte> y, ReadOnlySpan<byte> u, ReadOnlySpan<byte> v,
                               int videoW, int videoH,
                               ReadOnlySpan<byte> overlayRgba, int overlayW, int overlayH,
                               int outW, int outH, Span<byte> rgb)
    {
        // Without a full Y plane (or with a zero size) the video is treated as absent and the
        // output is black under the overlay.
        bool hasVideo = videoW > 0 && videoH > 0 && y.Length >= videoW * videoH;
        // Chroma row width rounds up for odd widths: videoW 721 gives 361 samples per U/V row.
        int cw = (videoW + 1) / 2;

        for (int oy = 0; oy < outH; oy++)
        {
            // Nearest-neighbour row pick. With videoH 480 and outH 720, oy 719 maps to 479, so the
            // index never reaches videoH.
            int vy = hasVideo ? oy * videoH / outH : 0;
            int oby = overlayH > 0 ? oy * overlayH / outH : 0;

            for (int ox = 0; ox < outW; ox++)
            {
                int vx = hasVideo ? ox * videoW / outW : 0;
                int r, g, b;

                if (hasVideo)
                {
                    // BT.601 studio swing: Y is offset by 16 and chroma by 128. The coefficients
                    // are scaled by 256 (298 ≈ 1.164 × 256, 409 ≈ 1.596 × 256), and +128 rounds
                    // before the >> 8. Y 235 with neutral chroma gives (65262 + 128) >> 8 = 255.
                    int c = y[vy * videoW + vx] - 16;
                    // Chroma is shared by each 2×2 block of luma, so both coordinates are halved.
                    int d = u[(vy >> 1) * cw + (vx >> 1)] - 128;
                    int e = v[(vy >> 1) * cw + (vx >> 1)] - 128;
                    int t = (298 * c);
                    r = Clamp((t + 409 * e + 128) >> 8);
                    g = Clamp((t - 100 * d - 208 * e + 128) >> 8);
                    b = Clamp((t + 516 * d + 128) >> 8);
                }
                else
                {
                    r = g = b = 0;
                }

                // The overlay is alpha-blended over the video.
                if (overlayW > 0 && overlayH > 0)
                {
                    int obx = ox * overlayW / outW;
                    int oi = (oby * overlayW + obx) * 4;
                    int a = overlayRgba[oi + 3];
                    if (a != 0)
                    {
                        // Adding 127 before dividing by 255 rounds to nearest. At a = 255 the
                        // result is exactly the overlay colour.
                        r = (overlayRgba[oi + 0] * a + r * (255 - a) + 127) / 255;
                        g = (overlayRgba[oi + 1] * a + g * (255 - a) + 127) / 255;
                        b = (overlayRgba[oi + 2] * a + b * (255 - a) + 127) / 255;
                    }
                }

                int di = (oy * outW + ox) * 3;
                rgb[di + 0] = (byte)r;
                rgb[di + 1] = (byte)g;
                rgb[di + 2] = (byte)b;
            }
        }
    }

    static int Clamp(int v) => v < 0 ? 0 : v > 255 ? 255 : v;
}
