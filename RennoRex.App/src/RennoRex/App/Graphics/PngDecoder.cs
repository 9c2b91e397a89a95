/*
 * Decodes PNG bytes into a flat, row-major RGBA8 array and encodes 8-bit RGB or RGBA pixels back
 * into a minimal PNG. Decode walks the chunk list, keeping the header fields, palette and
 * transparency data, and joins every IDAT body into one stream. It then decompresses that stream
 * and gives each pass to DecodePass. DecodePass unfilters each row against the row above it and
 * writes every pixel through WritePixel into the full-size buffer. Interlaced images decode as
 * seven passes that share one running offset into the decompressed bytes. Encode writes the
 * signature, IHDR, a single IDAT and IEND, and each chunk's CRC-32 comes from one shared table.
 */
namespace RennoRex.App.Graphics;

using System;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Decodes PNG files into non-premultiplied RGBA8 pixels, for Singe's
/// LoadImage2D/DrawImage2D overlay sprites.
/// Handles all colour types, bit depths 1-16, interlacing and tRNS transparency.
/// </summary>
public sealed class PngImage
{
    /// <summary>
    /// Stores the values as given; Decode always passes a buffer of width * height * 4 bytes.
    /// </summary>
    public PngImage(int width, int height, byte[] rgba)
    {
        Width = width;
        Height = height;
        Rgba = rgba;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Rgba { get; }
}

public static class PngDecoder
{
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    public static PngImage Load(string path) => Decode(File.ReadAllBytes(path));

    /// <summary>
    /// Big-endian read, the byte order PNG uses for every multi-byte integer.
    /// </summary>
    private static uint ReadU32(byte[] b, int at) =>
        (uint)((b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]);

    private static PngImage Decode(byte[] data)
    {
        if (data.Length < 8 || data.AsSpan(0, 8).SequenceEqual(Signature) == false)
            throw new InvalidDataException("Not a PNG file.");

        int width = 0, height = 0, depth = 0, colorType = 0, interlace = 0;
        var idat = new MemoryStream();
        byte[]? palette = null, trns = null;

        int at = 8;
        // Twelve bytes cover a chunk's length, type and CRC, so a tail shorter than that ends the
        // walk.
        while (at + 12 <= data.Length)
        {
            // A length with its top bit set turns negative after the cast and is rejected below.
            // The long sum keeps at + 12 + length from overflowing.
            int length = (int)ReadU32(data, at);
            var type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
            if (length < 0 || (long)at + 12 + length > data.Length)
                throw new InvalidDataException($"PNG {type} chunk is truncated.");
            int body = at + 8;

            // Any other chunk type matches no case and is stepped over by the offset update after
            // the switch.
            switch (type)
            {
                case "IHDR":
                    if (length < 13) throw new InvalidDataException("PNG IHDR is too short.");
                    width = (int)ReadU32(data, body);
                    height = (int)ReadU32(data, body + 4);
                    depth = data[body + 8];
                    colorType = data[body + 9];
                    interlace = data[body + 12];
                    // Bytes 10 and 11 of IHDR are the compression and filter methods, and only 0
                    // is accepted for either; interlace may be 0 or 1.
                    if (data[body + 10] != 0 || data[body + 11] != 0 ||
                        interlace is < 0 or > 1)
                        throw new InvalidDataException("PNG uses an unsupported method.");
                    if (width <= 0 || height <= 0)
                        throw new InvalidDataException($"PNG image has invalid dimensions {width}x{height}.");
                    break;
                case "PLTE":
                    // The palette holds at most 256 entries of three bytes each.
                    if (length % 3 != 0 || length == 0 || length > 768)
                        throw new InvalidDataException($"PNG PLTE chunk has invalid length {length}.");
                    palette = new byte[length];
                    Array.Copy(data, body, palette, 0, length);
                    break;
                case "tRNS":
                    // The bytes are stored raw because their meaning depends on the colour type;
                    // WritePixel reads them later. A repeated PLTE or tRNS chunk replaces the
                    // earlier one.
                    trns = new byte[length];
                    Array.Copy(data, body, trns, 0, length);
                    break;
                case "IDAT":
                    // The zlib stream may span several IDAT chunks, so their bodies are appended
                    // in file order.
                    idat.Write(data, body, length);
                    break;
                case "IEND":
                    // This value makes the loop condition false, and continue skips the offset
                    // update that would otherwise overwrite it.
                    at = int.MaxValue - 12; // stop
                    continue;
            }
            // The four CRC bytes are stepped over, not read.
            at = body + length + 4; // skip the CRC
        }

        // Width and height are still zero when no IHDR chunk was seen.
        if (width <= 0 || height <= 0) throw new InvalidDataException("PNG has no image data.");
        bool depthOk = colorType switch
        {
            0 => depth is 1 or 2 or 4 or 8 or 16,
            3 => depth is 1 or 2 or 4 or 8,
            2 or 4 or 6 => depth is 8 or 16,
            _ => false,
        };
        if (!depthOk) throw new InvalidDataException("Unsupported PNG colour type/depth.");
        var raw = ZlibStreamDecoder.Decompress(idat.ToArray());

        // Colour type 2 has three channels, type 4 has two, type 6 has four, and types 0 and 3
        // have one. For example, 16-bit RGBA gives 64 bits per pixel and a bpp of 8.
        int channels = colorType is 2 ? 3 : colorType is 4 ? 2 : colorType is 6 ? 4 : 1;
        int bitsPerPixel = depth * channels;
        // This is the byte distance the filters look back; sub-byte depths still look back one
        // byte.
        int bpp = Math.Max((bitsPerPixel + 7) / 8, 1);
        var rgba = new byte[width * height * 4];

        var ctx = new Ctx(depth, colorType, channels, palette, trns);

        if (interlace == 0)
            DecodePass(raw, 0, width, height, bitsPerPixel, bpp, ctx, rgba, width, 0, 0, 1, 1);
        else
        {
            // Adam7 layout: the start column, start row, column step and row step of each of the
            // seven passes.
            ReadOnlySpan<byte> sx = stackalloc byte[] { 0, 4, 0, 2, 0, 1, 0 };
            ReadOnlySpan<byte> sy = stackalloc byte[] { 0, 0, 4, 0, 2, 0, 1 };
            ReadOnlySpan<byte> dx = stackalloc byte[] { 8, 8, 4, 4, 2, 2, 1 };
            ReadOnlySpan<byte> dy = stackalloc byte[] { 8, 8, 8, 4, 4, 2, 2 };
            int offset = 0;
            for (int p = 0; p < 7; p++)
            {
                // A pass's width is the ceiling of (width - start) / step. With width 10, pass
                // index 1 (start 4, step 8) gives (10 - 4 + 7) / 8 = 1 column; with width 3 it
                // gives 0, and the pass is skipped.
                int pw = (width - sx[p] + dx[p] - 1) / dx[p];
                int ph = (height - sy[p] + dy[p] - 1) / dy[p];
                if (pw <= 0 || ph <= 0) continue;
                // Each pass starts where the previous pass ended; an empty pass uses no bytes.
                offset = DecodePass(raw, offset, pw, ph, bitsPerPixel, bpp, ctx,
                                    rgba, width, sx[p], sy[p], dx[p], dy[p]);
            }
        }

        return new PngImage(width, height, rgba);
    }

    /// <summary>Decodes one (possibly interlaced) sub-image into the full canvas.</summary>
    private static int DecodePass(byte[] raw, int offset, int w, int h, int bitsPerPixel,
        int bpp, Ctx c, byte[] rgba, int fullWidth, int x0, int y0, int dx, int dy)
    {
        // Bytes per row, not counting the filter byte. A 10-pixel row at 1 bit is (10 + 7) / 8 = 2
        // bytes.
        int stride = (w * bitsPerPixel + 7) / 8;
        // The size of the whole pass is checked up front, so the row loop never reads past raw.
        if ((long)offset + (long)h * (stride + 1) > raw.Length)
            throw new InvalidDataException("PNG image data is too short.");
        // prev starts as zeros, so the first row's Up, Average and Paeth filters see an all-zero
        // row above. New buffers are made for each pass.
        var prev = new byte[stride];
        var cur = new byte[stride];
        for (int row = 0; row < h; row++)
        {
            byte filter = raw[offset++];
            Buffer.BlockCopy(raw, offset, cur, 0, stride);
            offset += stride;
            // Unfiltering happens in place and needs prev to hold the previous row already
            // reconstructed.
            Unfilter(filter, cur, prev, bpp);

            int destRow = y0 + row * dy;
            for (int col = 0; col < w; col++)
            {
                // Pixel col of this pass lands at column x0 + col * dx of row destRow in the full
                // image.
                int o = (destRow * fullWidth + x0 + col * dx) * 4;
                WritePixel(c, cur, col, rgba, o);
            }
            (cur, prev) = (prev, cur);
        }
        // The returned offset is where the next interlace pass begins.
        return offset;
    }

    private static void Unfilter(int filter, byte[] cur, byte[] prev, int bpp)
    {
        switch (filter)
        {
            case 0: break;
            case 1: // Sub
                // Each byte adds the byte bpp positions earlier; the first bpp bytes have no left
                // neighbour and stay as they are.
                for (int i = bpp; i < cur.Length; i++) cur[i] = (byte)(cur[i] + cur[i - bpp]);
                break;
            case 2: // Up
                for (int i = 0; i < cur.Length; i++) cur[i] = (byte)(cur[i] + prev[i]);
                break;
            case 3: // Average
                for (int i = 0; i < cur.Length; i++)
                {
                    int left = i < bpp ? 0 : cur[i - bpp];
                    // The predictor is the floor of the mean of left and up, added modulo 256.
                    cur[i] = (byte)(cur[i] + ((left + prev[i]) >> 1));
                }
                break;
            case 4: // Paeth
                for (int i = 0; i < cur.Length; i++)
                {
                    int left = i < bpp ? 0 : cur[i - bpp];
                    int up = prev[i];
                    int upLeft = i < bpp ? 0 : prev[i - bpp];
                    cur[i] = (byte)(cur[i] + Paeth(left, up, upLeft));
                }
                break;
            default:
                throw new InvalidDataException($"Unknown PNG filter type {filter}.");
        }
    }

    /// <summary>
    /// This is the Paeth predictor: it returns whichever neighbour is closest to a + b - c, and
    /// ties favour a, then b. For a=10, b=20, c=5: p=25, pa=15, pb=5, pc=20, so it returns b.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>
    /// For depths below 8, samples are packed from the high bit down. With bits 2 and index 5, it
    /// reads byte 1, shifts right by 8 - 2 - 2 = 4 and masks with 3. 16-bit samples are big-endian.
    /// </summary>
    private static int Sample(byte[] row, int index, int bits) => bits switch
    {
        8 => row[index],
        16 => (row[index * 2] << 8) | row[index * 2 + 1],
        _ => (row[index * bits >> 3] >> (8 - bits - (index * bits & 7))) & ((1 << bits) - 1),
    };

    private static void WritePixel(Ctx c, byte[] row, int x, byte[] rgba, int o)
    {
        int depth = c.Depth;
        switch (c.ColorType)
        {
            case 0: // grayscale
            {
                int v = Sample(row, x, depth);
                byte g = Scale(v, depth);
                byte a = 255;
                byte[]? t = c.Trns;
                // The tRNS key is a 16-bit value compared with the unscaled sample; only an exact
                // match becomes fully transparent.
                if (t is { Length: >= 2 } && v == ((t[0] << 8) | t[1])) a = 0;
                rgba[o] = rgba[o + 1] = rgba[o + 2] = g;
                rgba[o + 3] = a;
                break;
            }
            case 2: // RGB
            {
                int r = Sample(row, x * 3, depth), g = Sample(row, x * 3 + 1, depth), b = Sample(row, x * 3 + 2, depth);
                byte a = 255;
                byte[]? t = c.Trns;
                // A pixel is transparent only when all three samples equal the tRNS key.
                if (t is { Length: >= 6 } && r == ((t[0] << 8) | t[1])
                    && g == ((t[2] << 8) | t[3]) && b == ((t[4] << 8) | t[5])) a = 0;
                rgba[o] = Scale(r, depth);
                rgba[o + 1] = Scale(g, depth);
                rgba[o + 2] = Scale(b, depth);
                rgba[o + 3] = a;
                break;
            }
            case 3: // palette
            {
                int idx = Sample(row, x, depth);
                byte[] plt = c.Palette!;
                // A palette index beyond the palette gives black instead of throwing.
                if (idx * 3 + 2 < plt.Length)
                {
                    rgba[o] = plt[idx * 3];
                    rgba[o + 1] = plt[idx * 3 + 1];
                    rgba[o + 2] = plt[idx * 3 + 2];
                }
                else rgba[o] = rgba[o + 1] = rgba[o + 2] = 0;
                // For palette images, tRNS lists an alpha per entry, and entries past its end stay
                // opaque.
                rgba[o + 3] = (c.Trns is not null && idx < c.Trns.Length) ? c.Trns[idx] : (byte)255;
                break;
            }
            case 4: // grayscale + alpha
            {
                byte g = Scale(Sample(row, x * 2, depth), depth);
                rgba[o] = rgba[o + 1] = rgba[o + 2] = g;
                rgba[o + 3] = Scale(Sample(row, x * 2 + 1, depth), depth);
                break;
            }
            // Only colour type 6 reaches this branch, because the depth check admitted only types
            // 0, 2, 3, 4 and 6.
            default: // RGBA
                rgba[o] = Scale(Sample(row, x * 4, depth), depth);
                rgba[o + 1] = Scale(Sample(row, x * 4 + 1, depth), depth);
                rgba[o + 2] = Scale(Sample(row, x * 4 + 2, depth), depth);
                rgba[o + 3] = Scale(Sample(row, x * 4 + 3, depth), depth);
                break;
        }
    }

    /// <summary>Scales a sample of the given bit depth to 8 bits.</summary>
    private static byte Scale(int v, int depth) => depth switch
    {
        8 => (byte)v,
        16 => (byte)(v >> 8),
        1 => (byte)(v * 255),
        2 => (byte)(v * 85),
        4 => (byte)(v * 17),
        _ => (byte)v,
    };

    /// <summary>
    /// Bundles the decode settings that are passed unchanged to every WritePixel call.
    /// </summary>
    private sealed class Ctx
    {
        public readonly int Depth, ColorType, Channels;
        public readonly byte[]? Palette, Trns;

        public Ctx(int depth, int colorType, int channels, byte[]? palette, byte[]? trns)
        {
            Depth = depth;
            ColorType = colorType;
            Channels = channels;
            Palette = palette;
            Trns = trns;
        }
    }
}

/// <summary>
/// Encodes RGBA or RGB pixels as a PNG, using the fastest zlib compression
/// level. Used for the per-frame PNG captures and single screenshots.
/// </summary>
public static class PngEncoder
{
    private static readonly uint[] CrcTable = BuildTable();

    private static uint[] BuildTable()
    {
        var t = new uint[256];
        // Each table entry is the reflected CRC-32 remainder of one byte value.
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    /// <summary>CRC-32 (reflected 0xEDB88320), continuing from a prior crc.</summary>
    public static uint Crc32(ReadOnlySpan<byte> data, uint crc = 0)
    {
        // Inverting before and after lets a previous result be passed back in, so Crc32(b,
        // Crc32(a)) equals the CRC of a followed by b.
        uint c = ~crc;
        foreach (byte b in data)
            c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return ~c;
    }

    /// <summary>
    /// Encodes <paramref name="pixels"/>, non-premultiplied 8-bit RGBA or RGB
    /// (<c>width * height</c> pixels of <paramref name="bytesPerPixel"/> bytes),
    /// as a PNG. Filter byte per row is 0 (none).
    /// </summary>
    public static byte[] Encode(int width, int height, ReadOnlySpan<byte> pixels, int bytesPerPixel = 4)
    {
        // Only 8-bit RGB (3 bytes) or RGBA (4 bytes) can be written.
        if (bytesPerPixel is not (3 or 4))
            throw new ArgumentOutOfRangeException(nameof(bytesPerPixel));
        if (pixels.Length != width * height * bytesPerPixel)
            throw new ArgumentException("Pixel data has the wrong length.", nameof(pixels));

        // Filter-0 scanlines: each row is prefixed by a zero byte.
        var scan = new byte[height * (width * bytesPerPixel + 1)];
        // For example, a width of 2 in RGBA makes rowLen 8, and each row takes 9 bytes in scan.
        int rowLen = width * bytesPerPixel;
        for (int y = 0; y < height; y++)
        {
            scan[y * (rowLen + 1)] = 0;
            pixels.Slice(y * rowLen, rowLen).CopyTo(scan.AsSpan(y * (rowLen + 1) + 1));
        }

        // zlib stream of the scanlines.
        using var idat = new MemoryStream();
        // Disposing the ZLibStream flushes the compressed data before idat.ToArray; leaveOpen
        // keeps idat readable after that.
        using (var z = new ZLibStream(idat, CompressionLevel.Fastest, leaveOpen: true))
            z.Write(scan);

        using var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }); // signature
        var ihdr = new byte[13];
        WriteU32(ihdr, 0, (uint)width);
        WriteU32(ihdr, 4, (uint)height);
        ihdr[8] = 8;                                 // bit depth
        // Colour type 6 is RGBA and 2 is RGB; bytes 10 to 12 are left at zero.
        ihdr[9] = (byte)(bytesPerPixel == 4 ? 6 : 2); // colour type
        // interlace 0, compression 0, filter 0
        WriteChunk(png, "IHDR", ihdr);
        WriteChunk(png, "IDAT", idat.ToArray());
        WriteChunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>
    /// A chunk is laid out as length, type, data and CRC. The CRC covers the type and data but not
    /// the length, which is why it starts at offset 4.
    /// </summary>
    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        var len = new byte[8];
        WriteU32(len, 0, (uint)data.Length);
        // Each character is cast to a byte, which matches the four ASCII letters of a chunk type.
        for (int i = 0; i < 4; i++) len[4 + i] = (byte)type[i];
        s.Write(len);
        s.Write(data);
        uint crc = Crc32(len.AsSpan(4));
        crc = Crc32(data, crc);
        var c = new byte[4];
        WriteU32(c, 0, crc);
        s.Write(c);
    }

    private static void WriteU32(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24);
        b[at + 1] = (byte)(v >> 16);
        b[at + 2] = (byte)(v >> 8);
        b[at + 3] = (byte)v;
    }
}
