namespace RennoRex.App.Graphics;

using System.IO;
using System.IO.Compression;

/// <summary>
/// Inflates a zlib stream (the joined IDAT data of a PNG). Damaged data raises
/// <see cref="InvalidDataException"/>, as the rest of the PNG decoder does.
/// </summary>
public static class ZlibStreamDecoder
{
    public static byte[] Decompress(byte[] data)
    {
        using var output = new MemoryStream();
        using (var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
            z.CopyTo(output);
        return output.ToArray();
    }
}
