namespace RennoRex.Codecs.Vorbis;

internal static partial class Window
{
    /// <summary>
    /// The rising half of the Vorbis window over n samples, sin(pi/2 * sin^2((i + 0.5) / n * pi/2)); powers of two are built once and kept.
    /// </summary>
    public static float[] Slope(int n)
    {
        bool power = n > 0 && (n & (n - 1)) == 0 && n < 1 << Slopes.Length;
        int log = power ? System.Numerics.BitOperations.Log2((uint)n) : 0;
        if (power && Slopes[log] is { } cached)
        {
            return cached;
        }

        float[] slope = new float[n];
        for (int i = 0; i < n; i++)
        {
            double s = Math.Sin((i + 0.5) / n * Math.PI / 2);
            slope[i] = (float)Math.Sin(Math.PI / 2 * s * s);
        }

        if (power)
        {
            Slopes[log] = slope;
        }

        return slope;
    }
}
