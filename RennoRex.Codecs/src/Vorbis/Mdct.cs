/*
 * Turns n/2 spectral coefficients into n time samples through an n/4-point complex FFT. The
 * constructor checks the size once and precomputes the bit-reversal table, the FFT twiddles and
 * the pre- and post-rotations. It also allocates scratch buffers that every Inverse call reuses,
 * so one instance must not run two Inverse calls at once. InverseReference evaluates the cosine
 * sum directly at quadratic cost, allocating a table on each call.
 */
namespace RennoRex.Codecs.Vorbis;

/// <summary>
/// Inverse MDCT by the published shortcut: an n/4-point complex FFT, a
/// pre-twiddle, a bit-reversal, the transform, a post-twiddle and a rotation.
/// mdct_size is a power of two.
/// </summary>
internal sealed class Mdct
{
    /// <summary>
    /// _n is the output length, _m the coefficient count and _l the FFT length; for n = 256 they
    /// are 256, 128 and 64.
    /// </summary>
    private readonly int _n;
    private readonly int _m;
    private readonly int _l;
    private readonly int[] _bitrev;
    private readonly float[] _fftCos, _fftSin;
    private readonly float[] _preCos, _preSin, _postCos, _postSin;
    private readonly float[] _re, _im, _y;

    public Mdct(int n)
    {
        if (n < 64 || n > 8192 || (n & (n - 1)) != 0)
            throw new ArgumentOutOfRangeException(nameof(n), n, "MDCT size must be a power of two in 64..8192.");
        _n = n;
        _m = n / 2;
        _l = n / 4;

        // Each index's lowest levels bits are mirrored, so for l = 16 index 1 (0001) maps to 8
        // (1000).
        int levels = System.Numerics.BitOperations.Log2((uint)_l);
        _bitrev = new int[_l];
        for (int i = 0; i < _l; i++)
        {
            int j = 0;
            for (int b = 0; b < levels; b++)
                j |= ((i >> b) & 1) << (levels - 1 - b);
            _bitrev[i] = j;
        }

        // Half a turn of twiddles is enough: the largest index a butterfly reads, (half - 1) *
        // step, stays below l/2.
        _fftCos = new float[_l / 2];
        _fftSin = new float[_l / 2];
        for (int i = 0; i < _l / 2; i++)
        {
            double angle = 2.0 * Math.PI * i / _l;
            _fftCos[i] = (float)Math.Cos(angle);
            _fftSin[i] = (float)Math.Sin(angle);
        }
        _preCos = new float[_l];
        _preSin = new float[_l];
        _postCos = new float[_l];
        _postSin = new float[_l];
        for (int i = 0; i < _l; i++)
        {
            double a = Math.PI * i / _m;
            _preCos[i] = (float)Math.Cos(a);
            _preSin[i] = (float)Math.Sin(a);
            double a2 = Math.PI * (i + 0.25) / _m;
            _postCos[i] = (float)Math.Cos(a2);
            _postSin[i] = (float)Math.Sin(a2);
        }
        _re = new float[_l];
        _im = new float[_l];
        _y = new float[_m];
    }

    public int Size => _n;

    /// <summary>Transforms n/2 coefficients into n time-domain samples.</summary>
    public void Inverse(ReadOnlySpan<float> input, Span<float> output)
    {
        int m = _m, l = _l;
        if (input.Length < m)
            throw new ArgumentException("Input must hold n/2 coefficients.", nameof(input));
        if (output.Length < _n)
            throw new ArgumentException("Output must hold n samples.", nameof(output));

        float[] re = _re, im = _im;

        // Pre-twiddle folded with the bit-reversal, which also reads the two
        // ends of the input working inwards.
        for (int i = 0; i < l; i++)
        {
            // An even coefficient from the front and one from the back form a + ib, which is
            // multiplied by e^(-i pi i/m). The result goes straight to its bit-reversed slot, so
            // the FFT needs no separate reorder pass.
            float a = input[2 * i];
            float b = input[m - 1 - 2 * i];
            float c = _preCos[i], s = _preSin[i];
            int r = _bitrev[i];
            re[r] = a * c + b * s;
            im[r] = b * c - a * s;
        }

        // Iterative radix-2 FFT, in place. Bit-reversed input gives
        // natural output order.
        for (int stride = 2; stride <= l; stride <<= 1)
        {
            int half = stride >> 1;
            // step spreads the table index so k * step gives angle 2 pi k/stride; for l = 16 and
            // stride 4, k = 1 reads entry 4.
            int step = l / stride;
            for (int block = 0; block < l; block += stride)
            {
                for (int k = 0, twiddle = 0; k < half; ++k, twiddle += step)
                {
                    int i = block + k;
                    int j = i + half;
                    float c = _fftCos[twiddle], s = _fftSin[twiddle];
                    float tre = re[j] * c + im[j] * s;
                    float tim = im[j] * c - re[j] * s;
                    float ure = re[i], uim = im[i];
                    re[i] = ure + tre;
                    im[i] = uim + tim;
                    re[j] = ure - tre;
                    im[j] = uim - tim;
                }
            }
        }

        // Post-twiddle and the fold that unrolls n/4..3n/4 into the output.
        var y = _y;
        for (int i = 0; i < l; i++)
        {
            float c = _postCos[i], s = _postSin[i];
            float a = re[i], b = im[i];
            // Real parts fill even slots from the front and negated imaginary parts fill odd slots
            // from the back, covering all m entries of y.
            y[2 * i] = a * c + b * s;
            y[m - 1 - 2 * i] = -(b * c - a * s);
        }
        // The first quarter copies y[l..2l), the middle half is y reversed and negated, and the
        // last quarter is y[0..l) negated.
        for (int i = 0; i < l; i++)
            output[i] = y[i + l];
        for (int i = l; i < 3 * l; i++)
            output[i] = -y[3 * l - 1 - i];
        for (int i = 3 * l; i < 4 * l; i++)
            output[i] = -y[i - 3 * l];
    }

    /// <summary>Direct inverse transform, the slow reference.</summary>
    public static void InverseReference(ReadOnlySpan<float> input, Span<float> output)
    {
        int n = input.Length * 2;
        int fourN = 4 * n;
        var cosTable = new double[fourN];
        for (int i = 0; i < fourN; i++)
            cosTable[i] = Math.Cos(2.0 * Math.PI * i / fourN);

        for (int x = 0; x < n; x++)
        {
            // The argument is 2 pi (2x + 1 + n/2)(2i + 1) / 4n. The integer product is reduced
            // modulo 4n before lookup, which keeps the angle exact, and it is held in a long.
            long twiceX = 2L * x + 1 + n / 2;
            double acc = 0;
            for (int i = 0; i < n / 2; i++)
                acc += input[i] * cosTable[(int)(twiceX * (2L * i + 1) % fourN)];
            output[x] = (float)acc;
        }
    }
}
