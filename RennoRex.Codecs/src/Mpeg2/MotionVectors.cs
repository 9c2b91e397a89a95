namespace RennoRex.Codecs.Mpeg2;

using System;

/// <summary>
/// The running motion vector predictors - indexed by direction, vector and component.
/// </summary>
internal struct MotionState
{
    /// <summary>
    /// Copies of this struct share one array. Reset and CopyFirstToSecond can therefore be readonly
    /// and still change the predictors every copy sees.
    /// </summary>
    public readonly int[,,] Pmv;

    public MotionState()
    {
        // Only this constructor allocates; default(MotionState) leaves Pmv null.
        Pmv = new int[2, 2, 2];
    }

    public readonly void Reset()
        => Array.Clear(Pmv);

    /// <summary>Copies the first vector's predictors of a direction into the second's.</summary>
    public readonly void CopyFirstToSecond(int dir)
    {
        Pmv[dir, 1, 0] = Pmv[dir, 0, 0];
        Pmv[dir, 1, 1] = Pmv[dir, 0, 1];
    }
}

/// <summary>
/// Frame, field and dual-prime motion vector decoding - the same component decode for all, the vertical predictor of a field vector halved into
/// field units and stored back doubled.
/// </summary>
internal static class MotionVectors
{
    /// <summary>Decodes one vector into the state of the given direction and vector; <paramref name="readFieldSelect" /> reads its field select bit first.</summary>
    public static bool Read(ref BitReader r, in PictureHeader p, int dir, int rIndex, bool fieldFormat, bool readFieldSelect, ref MotionState s, out int mvx, out int mvy, out int fieldSelect)
    {
        // The field select bit is read before the vector's components.
        fieldSelect = readFieldSelect ? (int)r.ReadBits(1) : 0;

        return Read(ref r, in p, dir, rIndex, fieldFormat, dualPrime: false, ref s, out mvx, out mvy, out _, out _);
    }

    /// <summary>The dual-prime vector with its differentials.</summary>
    public static bool ReadDualPrime(ref BitReader r, in PictureHeader p, ref MotionState s, out int mvx, out int mvy, out int dmx, out int dmy)
        => Read(ref r, in p, 0, 0, fieldFormat: true, dualPrime: true, ref s, out mvx, out mvy, out dmx, out dmy);

    /// <summary>
    /// Each field's vector derived from the dual-prime vector - <paramref name="mvx" />, <paramref name="mvy" /> scaled by the field distance and
    /// halved with rounding away from zero, the differentials <paramref name="dmx" />, <paramref name="dmy" /> added and the vertical component
    /// offset by one line toward the other field.
    /// </summary>
    public static void DualPrimeVectors(int mvx, int mvy, int dmx, int dmy, bool topFieldFirst, out int topX, out int topY, out int bottomX, out int bottomY)
    {
        // With the top field first, the top field's vector is weighted by 1 and the bottom's by 3,
        // and the reverse otherwise. With mvx 5 the halved products are 3 and 8.
        var topWeight = topFieldFirst ? 1 : 3;
        var bottomWeight = topFieldFirst ? 3 : 1;

        topX = HalfRounded(mvx * topWeight) + dmx;
        topY = HalfRounded(mvy * topWeight) - 1 + dmy;
        bottomX = HalfRounded(mvx * bottomWeight) + dmx;
        bottomY = HalfRounded(mvy * bottomWeight) + 1 + dmy;
    }

    /// <summary>The chroma vector component of a luma one - half of it, truncated toward zero.</summary>
    public static int ChromaVector(int luma)
        => luma / 2;

    /// <summary>
    /// Halves with rounding away from zero: 5 gives 3, -5 gives -3, -4 gives -2.
    /// </summary>
    private static int HalfRounded(int n)
        => n >= 0 ? (n + 1) >> 1 : -((1 - n) >> 1);

    private static bool Read(ref BitReader r, in PictureHeader p, int dir, int rIndex, bool fieldFormat, bool dualPrime, ref MotionState s, out int mvx, out int mvy, out int dmx, out int dmy)
    {
        // Every out value is assigned before any return. On failure the predictors are left as
        // they were.
        mvy = dmy = 0;

        if (!Component(ref r, p.FCode[(2 * dir)], s.Pmv[dir, rIndex, 0], out mvx))
        {
            dmx = 0;

            return false;
        }

        dmx = dualPrime ? Vlc.DmVector(ref r) : 0;

        var pmvY = s.Pmv[dir, rIndex, 1];

        if (fieldFormat)
        {
            // Field vertical predictors are stored in frame units. A stored 7 is predicted as 3,
            // and a decoded 4 is stored back as 8.
            pmvY >>= 1;
        }

        if (!Component(ref r, p.FCode[(2 * dir) + 1], pmvY, out mvy))
        {
            return false;
        }

        dmy = dualPrime ? Vlc.DmVector(ref r) : 0;
        s.Pmv[dir, rIndex, 0] = mvx;
        s.Pmv[dir, rIndex, 1] = fieldFormat ? mvy * 2 : mvy;

        // The predictors are updated even when the reader ran out, but the vector is reported as
        // failed.
        return !r.IsPastEnd;
    }

    private static bool Component(ref BitReader r, int fCode, int prediction, out int vector)
    {
        vector = 0;

        if (fCode is < 1 or > 9)
        {
            return false;
        }

        var motionCode = Vlc.MotionCode(ref r);

        // int.MinValue marks a code that did not decode.
        if (motionCode == Vlc.InvalidMotionCode)
        {
            return false;
        }

        var residualBits = fCode - 1;
        var scale = 1 << residualBits;
        int delta;

        if (scale == 1 || motionCode == 0)
        {
            delta = motionCode;
        }
        else
        {
            var residual = (int)r.ReadBits(residualBits);

            // With fCode 3, motion code -2 and residual 1: (1 x 4) + 1 + 1 = 6, negated to -6.
            delta = ((Math.Abs(motionCode) - 1) * scale) + residual + 1;

            if (motionCode < 0)
            {
                delta = -delta;
            }
        }

        // Prediction-relative, wrapped into the coded range - the predictor and the delta both stay within it.

        var max = (16 * scale) - 1;
        var min = -16 * scale;
        var range = 32 * scale;

        // With fCode 3 the range is -64 to 63, so 60 + 10 = 70 wraps to -58.
        vector = prediction + delta;

        if (vector < min)
        {
            vector += range;
        }

        if (vector > max)
        {
            vector -= range;
        }

        return true;
    }
}
