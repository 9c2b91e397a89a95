using RennoRex.Platform;

namespace RennoRex.App.Graphics;

/// <summary>RGBA8 vector drawing for overlay menus — round rects (filled and stroked), soft
/// glow halos, bitmap blits and blur, drawn onto an <see cref="IOverlayCanvas"/>.</summary>
public static class MenuPaint
{
    /// <summary>Alpha-composites a straight-alpha colour over an RGBA8 pixel in place.
    /// <paramref name="index"/> is the pixel start index; <paramref name="a"/> is 0-1.</summary>
    public static void Over(Span<byte> px, int index, Rgba c, float a)
    {
        if (a <= 0) return;
        if (a > 1) a = 1;
        float dstA = px[index + 3] / 255f;
        // Source-over with straight alpha; dividing by outA un-premultiplies. Over a transparent
        // pixel, k is 0 and the result is the source colour at alpha a.
        float outA = a + dstA * (1 - a);
        if (outA <= 0) return;
        float k = dstA * (1 - a);
        px[index + 0] = (byte)((c.R * a + px[index + 0] * k) / outA + 0.5f);
        px[index + 1] = (byte)((c.G * a + px[index + 1] * k) / outA + 0.5f);
        px[index + 2] = (byte)((c.B * a + px[index + 2] * k) / outA + 0.5f);
        px[index + 3] = (byte)(outA * 255 + 0.5f);
    }

    /// <summary>Signed distance from a point to a rounded rectangle's edge; negative inside.</summary>
    public static float Distance(float x, float y, float rx, float ry, float rw, float rh, float radius)
    {
        float cx = rx + rw / 2, cy = ry + rh / 2;
        // Folds the point into one quadrant. For a 100×50 rectangle with radius 10, its centre
        // gives −25, the distance to the long edges.
        float qx = MathF.Abs(x - cx) - rw / 2 + radius;
        float qy = MathF.Abs(y - cy) - rh / 2 + radius;
        float ox = MathF.Max(qx, 0), oy = MathF.Max(qy, 0);
        return MathF.Sqrt(ox * ox + oy * oy) + MathF.Min(MathF.Max(qx, qy), 0) - radius;
    }

    /// <summary>Fills a rounded rectangle. The fill is a horizontal gradient from
    /// <paramref name="left"/> to <paramref name="right"/>, scaled by <paramref name="alpha"/>.</summary>
    public static void FillRoundRect(IOverlayCanvas canvas, float x, float y, float w, float h,
        float radius, Rgba left, Rgba right, float alpha)
    {
        int cw = canvas.Width, ch = canvas.Height;
        // Bounds grow by one pixel for the anti-aliased fringe and are clamped to the canvas.
        int x0 = Math.Max(0, (int)MathF.Floor(x) - 1), y0 = Math.Max(0, (int)MathF.Floor(y) - 1);
        int x1 = Math.Min(cw, (int)MathF.Ceiling(x + w) + 1), y1 = Math.Min(ch, (int)MathF.Ceiling(y + h) + 1);
        var px = canvas.Pixels;
        for (int cyp = y0; cyp < y1; cyp++)
            for (int cxp = x0; cxp < x1; cxp++)
            {
                float d = Distance(cxp + 0.5f, cyp + 0.5f, x, y, w, h, radius);
                // A one-pixel ramp: a pixel centre exactly on the edge gets coverage 0.5.
                float cov = Math.Clamp(0.5f - d, 0, 1);
                if (cov <= 0) continue;
                // Math.Max guards against a zero width. t runs 0 to 1 across the shape.
                float t = Math.Clamp((cxp + 0.5f - x) / Math.Max(1, w), 0, 1);
                var c = new Rgba((byte)(left.R + (right.R - left.R) * t),
                                 (byte)(left.G + (right.G - left.G) * t),
                                 (byte)(left.B + (right.B - left.B) * t), 255);
                // The gradient's interpolated alpha scales coverage too, so left.A and right.A
                // matter.
                Over(px, (cyp * cw + cxp) * 4, c, cov * alpha * (left.A + (right.A - left.A) * t) / 255f);
            }
        canvas.MarkDirty();
    }

    public static void FillRoundRect(IOverlayCanvas canvas, float x, float y, float w, float h, float radius, Rgba color, float alpha)
        => FillRoundRect(canvas, x, y, w, h, radius, color, color, alpha);

    /// <summary>Anti-aliased rounded-rectangle outline, blended over the canvas.</summary>
    public static void StrokeRoundRect(IOverlayCanvas canvas, float x, float y, float w, float h, float radius, float thickness, Rgba color, float alpha)
    {
        int cw = canvas.Width, ch = canvas.Height;
        int x0 = Math.Max(0, (int)MathF.Floor(x) - 1), y0 = Math.Max(0, (int)MathF.Floor(y) - 1);
        int x1 = Math.Min(cw, (int)MathF.Ceiling(x + w) + 1), y1 = Math.Min(ch, (int)MathF.Ceiling(y + h) + 1);
        var px = canvas.Pixels;
        for (int cyp = y0; cyp < y1; cyp++)
            for (int cxp = x0; cxp < x1; cxp++)
            {
                // The stroke is centred thickness/2 inside the edge, so it never spills past the
                // filled shape. With thickness 2, SDF −1 gives full coverage and SDF 0 gives 0.5.
                float d = Distance(cxp + 0.5f, cyp + 0.5f, x, y, w, h, radius) + thickness / 2;
                float cov = Math.Clamp(0.5f - MathF.Abs(d) + thickness / 2, 0, 1);
                if (cov > 0) Over(px, (cyp * cw + cxp) * 4, color, cov * alpha);
            }
        canvas.MarkDirty();
    }

    /// <summary>Soft glow around a rounded rectangle — a ring of colour that fades outward.
    /// Drawn beneath/behind content to give the neon look.</summary>
    public static void Halo(IOverlayCanvas canvas, float x, float y, float w, float h, float radius, float blur, Rgba color, float strength)
    {
        int cw = canvas.Width, ch = canvas.Height;
        int pad = (int)MathF.Ceiling(blur) + 1;
        int x0 = Math.Max(0, (int)MathF.Floor(x) - pad), y0 = Math.Max(0, (int)MathF.Floor(y) - pad);
        int x1 = Math.Min(cw, (int)MathF.Ceiling(x + w) + pad), y1 = Math.Min(ch, (int)MathF.Ceiling(y + h) + pad);
        var px = canvas.Pixels;
        for (int cyp = y0; cyp < y1; cyp++)
            for (int cxp = x0; cxp < x1; cxp++)
            {
                float d = Distance(cxp + 0.5f, cyp + 0.5f, x, y, w, h, radius);
                if (d >= blur) continue;
                // Full strength up to 0.3·blur inside the edge, falling to zero at blur outside.
                // Squaring makes the falloff soft.
                float t = 1 - Math.Clamp((d + blur * 0.3f) / (blur * 1.3f), 0, 1);
                float a = strength * t * t;
                Over(px, (cyp * cw + cxp) * 4, color, a);
            }
        canvas.MarkDirty();
    }

    /// <summary>Blits a straight-alpha RGBA bitmap onto the canvas at (<paramref name="x"/>,
    /// <paramref name="y"/>), scaling its alpha by <paramref name="alpha"/> — used for text,
    /// blurred glows and anything else that needs a whole bitmap laid down.</summary>
    public static void Blit(IOverlayCanvas canvas, RgbaBitmap bmp, int x, int y, float alpha)
    {
        var px = canvas.Pixels;
        int cw = canvas.Width, ch = canvas.Height;
        for (int v = 0; v < bmp.Height; v++)
        {
            int cy = y + v; if (cy < 0 || cy >= ch) continue;
            for (int u = 0; u < bmp.Width; u++)
            {
                int cx = x + u; if (cx < 0 || cx >= cw) continue;
                int s = (v * bmp.Width + u) * 4;
                byte a = bmp.Pixels[s + 3]; if (a == 0) continue;
                Over(px, (cy * cw + cx) * 4, new Rgba(bmp.Pixels[s], bmp.Pixels[s + 1], bmp.Pixels[s + 2]), (a / 255f) * alpha);
            }
        }
        canvas.MarkDirty();
    }

    /// <summary>Produces a blurred, tinted coverage image: two box-blur passes approximate a
    /// Gaussian, then the result is tinted with <paramref name="color"/> scaled by the blurred
    /// alpha — the classic neon/glow treatment.</summary>
    public static RgbaBitmap Blur(RgbaBitmap src, int radius, Rgba color)
    {
        radius = Math.Max(1, radius);
        // Two passes of the given radius spread coverage by 2·radius, so the result is 4·radius
        // larger in each dimension.
        int pad = radius * 2;
        int w = src.Width + pad * 2, h = src.Height + pad * 2;
        var a = new float[w * h];
        for (int y = 0; y < src.Height; y++)
            for (int x = 0; x < src.Width; x++)
                a[(y + pad) * w + x + pad] = src.Pixels[(y * src.Width + x) * 4 + 3] / 255f;

        var tmp = new float[w * h];
        for (int pass = 0; pass < 2; pass++)
        {
            BoxPass(a, tmp, w, h, radius, horizontal: true);
            BoxPass(tmp, a, w, h, radius, horizontal: false);
        }

        var o = new RgbaBitmap(w, h);
        // Intensify so the glow reads vividly rather than washing out.
        byte cr = color.R, cg = color.G, cb = color.B;
        for (int i = 0, n = w * h; i < n; i++)
        {
            o.Pixels[i * 4 + 0] = cr;
            o.Pixels[i * 4 + 1] = cg;
            o.Pixels[i * 4 + 2] = cb;
            // The 1.6 boost saturates the core of the glow to full alpha.
            o.Pixels[i * 4 + 3] = (byte)Math.Clamp(a[i] * 255f * 1.6f, 0, 255);
        }
        return o;
    }

    static void BoxPass(float[] from, float[] to, int w, int h, int radius, bool horizontal)
    {
        int lineLen = horizontal ? w : h;
        int lines = horizontal ? h : w;
        float inv = 1f / (radius * 2 + 1);

        for (int line = 0; line < lines; line++)
        {
            float sum = 0;
            // Samples outside the line count as zero, so edges darken rather than wrap.
            for (int k = -radius; k <= radius; k++)
                if (k >= 0 && k < lineLen) sum += from[Index(line, k, w, horizontal)];
            for (int i = 0; i < lineLen; i++)
            {
                to[Index(line, i, w, horizontal)] = sum * inv;
                // Sliding window: add the sample entering on the right and drop the one leaving on
                // the left, at constant cost per pixel.
                int addIdx = i + radius + 1, subIdx = i - radius;
                if (addIdx < lineLen) sum += from[Index(line, addIdx, w, horizontal)];
                if (subIdx >= 0) sum -= from[Index(line, subIdx, w, horizontal)];
            }
        }
    }

    static int Index(int line, int i, int w, bool horizontal) => horizontal ? line * w + i : i * w + line;
}
