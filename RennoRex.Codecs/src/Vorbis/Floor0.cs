namespace RennoRex.Codecs.Vorbis;

/// <summary>Floor type 0: line spectral pair coefficients and an amplitude, rendered on a Bark-scale map of the bins.</summary>
internal static class Floor0
{
    /// <summary>The bark map of <paramref name="n" /> bins, each bin's index into the Bark scale of the floor; entry n is -1.</summary>
    public static int[] BuildMap(Floor0Config f, int n)
    {
        var map = new int[n + 1];
        double scale = f.BarkMapSize / Bark(0.5 * f.Rate);
        for (int i = 0; i < n; i++)
            map[i] = Math.Min(f.BarkMapSize - 1, (int)Math.Floor(Bark((double)f.Rate * i / (2.0 * n)) * scale));
        map[n] = -1;
        return map;
    }

    /// <summary>Reads the amplitude and the coefficients of one channel; a zero amplitude leaves the floor unused.</summary>
    public static FloorStatus Decode(ref LsbBitReader r, Floor0Config f, Codebook[] books, float[] coefficients, float[] vectorTemp, out int amplitude)
    {
        amplitude = (int)r.ReadBits(f.AmplitudeBits);
        if (r.IsPastEnd)
            return FloorStatus.EndOfPacket;
        if (amplitude == 0)
            return FloorStatus.Unused;

        int bookNumber = (int)r.ReadBits(LsbBitReader.Ilog((uint)f.Books.Length));
        if (bookNumber >= f.Books.Length || r.IsPastEnd)
            return FloorStatus.EndOfPacket;
        var book = books[f.Books[bookNumber]];
        var temp = vectorTemp.AsSpan(0, book.Dimensions);
        float last = 0;
        // Whole vectors are read until the order is covered; each is offset by the last value of the one before.
        for (int count = 0; count < f.Order;)
        {
            if (!book.DecodeVector(ref r, temp))
                return FloorStatus.EndOfPacket;
            for (int j = 0; j < temp.Length && count < coefficients.Length; j++)
                coefficients[count++] = temp[j] + last;
            last = coefficients[count - 1];
        }

        return FloorStatus.Used;
    }

    /// <summary>Renders the curve of the first <paramref name="n" /> bins from the coefficients, constant over the bins of one map value.</summary>
    public static void Synthesize(Floor0Config f, float[] coefficients, int amplitude, int[] map, float[] curve, int n)
    {
        int order = f.Order;
        for (int i = 0; i < n;)
        {
            double omega = Math.PI * map[i] / f.BarkMapSize;
            double cosOmega = Math.Cos(omega);
            double p, q;
            if ((order & 1) != 0)
            {
                p = 1 - cosOmega * cosOmega;
                q = 0.25;
                for (int j = 0; j <= (order - 3) / 2; j++)
                    p *= 4 * Square(Math.Cos(coefficients[2 * j + 1]) - cosOmega);
                for (int j = 0; j <= (order - 1) / 2; j++)
                    q *= 4 * Square(Math.Cos(coefficients[2 * j]) - cosOmega);
            }
            else
            {
                p = (1 - cosOmega) / 2;
                q = (1 + cosOmega) / 2;
                for (int j = 0; j <= (order - 2) / 2; j++)
                {
                    p *= 4 * Square(Math.Cos(coefficients[2 * j + 1]) - cosOmega);
                    q *= 4 * Square(Math.Cos(coefficients[2 * j]) - cosOmega);
                }
            }

            float value = (float)Math.Exp(0.11512925 * (amplitude * f.AmplitudeOffset
                / (((1 << f.AmplitudeBits) - 1) * Math.Sqrt(p + q)) - f.AmplitudeOffset));
            int condition = map[i];
            do
            {
                curve[i++] = value;
            }
            while (i < n && map[i] == condition);
        }
    }

    private static double Square(double x) => x * x;

    private static double Bark(double x)
        => 13.1 * Math.Atan(0.00074 * x) + 2.24 * Math.Atan(0.0000000185 * x * x) + 0.0001 * x;
}
