namespace RennoRex.Codecs.Vorbis;

/// <summary>
///     Vorbis-Fensterform und Ueberlappungs-Addition.
/// </summary>
internal static partial class Window
{
    private static readonly float[][] Slopes = new float[13][];

    public static float[] Vorbis(int n)
    {
        float[] window = new float[n];
        Shape(n, n, n, window);
        return window;
    }

    /// <summary>Fensterform eines Blocks der Groesse n abhaengig von den Nachbarblockgroessen.</summary>
    public static void Shape(int n, int prevBlockSize, int nextBlockSize, Span<float> w)
    {
        // The left slope is centred at n/4 and the right at 3n/4, each half the smaller of n and
        // the neighbour size wide. Example: n=2048, prev=256 gives left=128, leftStart=448.
        int left = Math.Min(n, prevBlockSize) / 2;
        int right = Math.Min(n, nextBlockSize) / 2;
        int leftStart = n / 4 - left / 2;
        int rightStart = n * 3 / 4 - right / 2;

        float[] ls = Slope(left);
        float[] rs = Slope(right);
        for (int i = 0; i < leftStart; i++)
        {
            w[i] = 0f;
        }

        for (int i = 0; i < left; i++)
        {
            w[leftStart + i] = ls[i];
        }

        for (int i = leftStart + left; i < rightStart; i++)
        {
            w[i] = 1f;
        }

        for (int i = 0; i < right; i++)
        {
            // Mirrored so the right edge falls from 1 to 0.
            w[rightStart + i] = rs[right - 1 - i];
        }

        for (int i = rightStart + right; i < n; i++)
        {
            w[i] = 0f;
        }
    }

    /// <summary>
    ///     Addiert die gefensterte linke Blockhaelfte zur gespeicherten Ueberlappung und legt die gefensterte
    ///     rechte Haelfte in <paramref name="overlapState"/> ab. Ohne Vorgaengerblock werden keine Samples geliefert.
    /// </summary>
    public static void ApplyAndOverlapAdd(
        ReadOnlySpan<float> block, int blockSize, int prevBlockSize, int nextBlockSize,
        Span<float> overlapState, Span<float> output, out int produced)
    {
        // The first half of the block completes the previous block's second half; the block's
        // second half becomes the new overlap.
        int n = blockSize;
        int half = n / 2;
        int filled;
        if (prevBlockSize <= 0)
        {
            produced = 0; // Erster Block: nur die Ueberlappung speichern
        }
        else
        {
            int prevHalf = prevBlockSize / 2;
            // Example: prev 2048, n 256 gives produced 576 and offset -448. The new block's left
            // half lands at output 448 to 575.
            produced = prevBlockSize / 4 + n / 4;
            int offset = n / 4 - prevBlockSize / 4;

            // Gespeicherte Ueberlappung uebernehmen, den Rest nullen.
            int reuse = Math.Min(prevHalf, produced);
            // The stored overlap holds at most prevHalf frames; anything past that starts from
            // zero.
            overlapState.Slice(0, reuse).CopyTo(output);
            filled = reuse;
            output.Slice(filled, produced - filled).Clear();

            // Linke Haelfte des neuen Blocks gefenstert hinzuaddieren.
            int left = Math.Min(n, prevBlockSize) / 2;
            int leftStart = n / 4 - left / 2;
            float[] prevSlope = Slope(left);
            for (int j = 0; j < left; j++)
            {
                output[leftStart + j - offset] += block[leftStart + j] * prevSlope[j];
            }

            // The flat part of the window is 1, so it is added unscaled.
            for (int j = leftStart + left; j < half; j++)
            {
                output[j - offset] += block[j];
            }
        }

        // leftover remaining samples become part of right overlap state.
        int right = Math.Min(n, nextBlockSize) / 2;
        // rightStart is measured from the block's second half. Samples before it are kept
        // unwindowed, and those after the slope are zeroed.
        int rightStart = n / 4 - right / 2;
        float[] nextSlope = Slope(right);
        for (int i = 0; i < rightStart; i++)
        {
            overlapState[i] = block[half + i];
        }

        for (int i = 0; i < right; i++)
        {
            overlapState[rightStart + i] = block[half + rightStart + i] * nextSlope[right - 1 - i];
        }

        filled = rightStart + right;
        overlapState.Slice(filled, half - filled).Clear();
    }
}
