namespace RennoRex.Codecs.Mpeg2;

/// <summary>Fixed tables of ISO/IEC 13818-2: the coefficient scans, the default matrices and the non-linear quantiser scale.</summary>
internal static class Tables
{
    /// <summary>The zigzag scan (figure 7-2): entry k is the raster index of the k-th coefficient.</summary>
    public static readonly byte[] ZigzagScan =
    [
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
        12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
    ];

    /// <summary>The alternate scan (figure 7-3), indexed like <see cref="ZigzagScan" />.</summary>
    public static readonly byte[] AlternateScan =
    [
        0, 8, 16, 24, 1, 9, 2, 10, 17, 25, 32, 40, 48, 56, 57, 49,
        41, 33, 26, 18, 3, 11, 4, 12, 19, 27, 34, 42, 50, 58, 35, 43,
        51, 59, 20, 28, 5, 13, 6, 14, 21, 29, 36, 44, 52, 60, 37, 45,
        53, 61, 22, 30, 7, 15, 23, 31, 38, 46, 54, 62, 39, 47, 55, 63,
    ];

    /// <summary>The default intra matrix in raster order.</summary>
    public static readonly byte[] DefaultIntraMatrix =
    [
        8, 16, 19, 22, 26, 27, 29, 34,
        16, 16, 22, 24, 27, 29, 34, 37,
        19, 22, 26, 27, 29, 34, 34, 38,
        22, 22, 26, 27, 29, 34, 37, 40,
        22, 26, 27, 29, 32, 35, 40, 48,
        26, 27, 29, 32, 35, 40, 48, 58,
        26, 27, 29, 34, 38, 46, 56, 69,
        27, 29, 35, 38, 46, 56, 69, 83,
    ];

    /// <summary>The default non-intra matrix, flat 16.</summary>
    public static readonly byte[] DefaultNonIntraMatrix = Enumerable.Repeat((byte)16, 64).ToArray();

    /// <summary>quantiser_scale by quantiser_scale_code when q_scale_type is set (table 7-6).</summary>
    public static readonly byte[] NonLinearQuantiserScale =
    [
        0, 1, 2, 3, 4, 5, 6, 7, 8, 10, 12, 14, 16, 18, 20, 22,
        24, 28, 32, 36, 40, 44, 48, 52, 56, 64, 72, 80, 88, 96, 104, 112,
    ];
}
