namespace RennoRex.Codecs.Vorbis;

/// <summary>Floor type 1: the posts of a piecewise-linear curve in the dB domain, decoded from a packet and rendered into a linear curve.</summary>
internal static class Floor1
{
    /// <summary>The Y range by multiplier 1 to 4.</summary>
    private static readonly int[] Ranges = [256, 128, 86, 64];

    /// <summary>The curve values by rendered Y, 0 to 255: a geometric series from about 1.065e-7 up to 1.</summary>
    private static readonly float[] InverseDb = BuildInverseDb();

    private static float[] BuildInverseDb()
    {
        var table = new float[256];
        for (int i = 0; i < 256; i++)
            table[i] = (float)Math.Pow(1.0649863e-07, (255 - i) / 255.0);
        return table;
    }

    /// <summary>Reads the posts' Y values of one channel into <paramref name="floorY" />, in X-list order.</summary>
    public static FloorStatus Decode(ref LsbBitReader r, Floor1Config f, Codebook[] books, int[] floorY)
    {
        if (!r.ReadBit())
            return r.IsPastEnd ? FloorStatus.EndOfPacket : FloorStatus.Unused;

        int bits = LsbBitReader.Ilog((uint)(Ranges[f.Multiplier - 1] - 1));
        floorY[0] = (int)r.ReadBits(bits);
        floorY[1] = (int)r.ReadBits(bits);
        int offset = 2;
        foreach (int cls in f.PartitionClassList)
        {
            int dimensions = f.ClassDimensions[cls];
            int subBits = f.ClassSubclasses[cls];
            int mask = (1 << subBits) - 1;
            int value = 0;
            if (subBits > 0)
            {
                value = books[f.ClassMasterbooks[cls]].DecodeScalar(ref r);
                if (value < 0)
                    return FloorStatus.EndOfPacket;
            }

            for (int j = 0; j < dimensions; j++)
            {
                int book = f.SubclassBooks[cls][value & mask];
                value >>= subBits;
                int y = 0;
                if (book >= 0)
                {
                    y = books[book].DecodeScalar(ref r);
                    if (y < 0)
                        return FloorStatus.EndOfPacket;
                }

                floorY[offset + j] = y;
            }

            offset += dimensions;
        }

        return r.IsPastEnd ? FloorStatus.EndOfPacket : FloorStatus.Used;
    }

    /// <summary>
    /// Renders the curve of the first <paramref name="n" /> bins into <paramref name="curve" />: the posts' amplitudes unwrapped against
    /// their neighbours' prediction into <paramref name="finalY" />, then lines drawn between the posts in X order into <paramref name="lineY" />.
    /// </summary>
    public static void Synthesize(Floor1Config f, int[] floorY, int[] finalY, bool[] step2, int[] lineY, float[] curve, int n)
    {
        int range = Ranges[f.Multiplier - 1];
        int[] xs = f.XList;
        int values = xs.Length;
        step2[0] = step2[1] = true;
        finalY[0] = floorY[0];
        finalY[1] = floorY[1];
        for (int i = 2; i < values; i++)
        {
            int low = f.LowNeighbor[i], high = f.HighNeighbor[i];
            int predicted = RenderPoint(xs[low], finalY[low], xs[high], finalY[high], xs[i]);
            int val = floorY[i];
            int highRoom = range - predicted;
            int lowRoom = predicted;
            int room = highRoom < lowRoom ? highRoom * 2 : lowRoom * 2;
            if (val != 0)
            {
                step2[low] = step2[high] = step2[i] = true;
                if (val >= room)
                    finalY[i] = highRoom > lowRoom ? val - lowRoom + predicted : predicted - val + highRoom - 1;
                else
                    finalY[i] = (val & 1) != 0 ? predicted - (val + 1) / 2 : predicted + val / 2;
            }
            else
            {
                step2[i] = false;
                finalY[i] = predicted;
            }
        }

        int lx = 0, ly = finalY[f.SortedOrder[0]] * f.Multiplier, hx = 0, hy = 0;
        for (int k = 1; k < values; k++)
        {
            int i = f.SortedOrder[k];
            if (!step2[i])
                continue;
            hx = xs[i];
            hy = finalY[i] * f.Multiplier;
            RenderLine(lx, ly, hx, hy, lineY, n);
            lx = hx;
            ly = hy;
        }

        if (hx < n)
            RenderLine(hx, hy, n, hy, lineY, n);

        for (int i = 0; i < n; i++)
            curve[i] = InverseDb[Math.Clamp(lineY[i], 0, 255)];
    }

    private static int RenderPoint(int x0, int y0, int x1, int y1, int x)
    {
        int dy = y1 - y0;
        int adx = x1 - x0;
        int offset = Math.Abs(dy) * (x - x0) / adx;
        return dy < 0 ? y0 - offset : y0 + offset;
    }

    /// <summary>The specification's integer line from (x0, y0) up to but not including x1, clipped at n.</summary>
    private static void RenderLine(int x0, int y0, int x1, int y1, int[] v, int n)
    {
        int dy = y1 - y0;
        int adx = x1 - x0;
        int ady = Math.Abs(dy);
        int b = dy / adx;
        int sy = dy < 0 ? b - 1 : b + 1;
        int y = y0, err = 0;
        ady -= Math.Abs(b) * adx;
        if (x0 < n)
            v[x0] = y;
        for (int x = x0 + 1; x < x1 && x < n; x++)
        {
            err += ady;
            if (err >= adx)
            {
                err -= adx;
                y += sy;
            }
            else
            {
                y += b;
            }

            v[x] = y;
        }
    }
}
