namespace RennoRex.Codecs.Mpeg2;

using System;

/// <summary>
/// A decoded 4:2:0 frame at its coded size - the Y, U and V planes surrounded by a replicated border of 16 luma and 8 chroma pels on every side,
/// so motion vectors may point past the picture edge.
/// </summary>
internal sealed class Picture
{
    /// <summary>The border around the luma plane; the chroma border is half of it.</summary>
    public const int Border = 16;

    /// <summary>Creates a picture of the coded size, a whole number of macroblocks.</summary>
    public Picture(int width, int height)
    {
        Width = width;
        Height = height;
        Stride = width + (2 * Border);
        ChromaStride = (width / 2) + Border;
        YOffset = (Border * Stride) + Border;
        COffset = (Border / 2 * ChromaStride) + (Border / 2);
        Y = new byte[Stride * (height + (2 * Border))];
        U = new byte[ChromaStride * ((height / 2) + Border)];
        V = new byte[U.Length];
    }

    /// <summary>Coded width and height in pels.</summary>
    public int Width { get; }
    public int Height { get; }

    /// <summary>Displayed width and height, from the sequence header.</summary>
    public int DisplayWidth { get; set; }
    public int DisplayHeight { get; set; }

    public byte[] Y { get; }
    public byte[] U { get; }
    public byte[] V { get; }

    /// <summary>Bytes per luma line and per chroma line.</summary>
    public int Stride { get; }
    public int ChromaStride { get; }

    /// <summary>Index of pel (0, 0) in the luma plane and in each chroma plane.</summary>
    public int YOffset { get; }
    public int COffset { get; }

    /// <summary>The caller's tag of the coded picture.</summary>
    public long Tag { get; set; }

    /// <summary>The picture coding type, 1 to 3 as <see cref="PictureCodingType" />.</summary>
    public int CodingType { get; set; }

    /// <summary>Whether the frame is interlaced (progressive_frame clear), and its field order.</summary>
    public bool Interlaced { get; set; }
    public bool TopFieldFirst { get; set; }

    /// <summary>Copies the outermost pels of each plane into its border, edge lines first, then the corners with them.</summary>
    public void ReplicateEdges()
    {
        Replicate(Y, Stride, YOffset, Width, Height, Border);
        Replicate(U, ChromaStride, COffset, Width / 2, Height / 2, Border / 2);
        Replicate(V, ChromaStride, COffset, Width / 2, Height / 2, Border / 2);
    }

    private static void Replicate(byte[] plane, int stride, int origin, int width, int height, int border)
    {
        for (var row = 0; row < height; row++)
        {
            var line = origin + (row * stride);

            plane.AsSpan(line - border, border).Fill(plane[line]);
            plane.AsSpan(line + width, border).Fill(plane[line + width - 1]);
        }

        // Whole lines, borders included, so the corners repeat the corner pels.
        var first = plane.AsSpan(origin - border, stride);
        var last = plane.AsSpan(origin - border + ((height - 1) * stride), stride);

        for (var row = 1; row <= border; row++)
        {
            first.CopyTo(plane.AsSpan(origin - border - (row * stride), stride));
            last.CopyTo(plane.AsSpan(origin - border + ((height - 1 + row) * stride), stride));
        }
    }
}
