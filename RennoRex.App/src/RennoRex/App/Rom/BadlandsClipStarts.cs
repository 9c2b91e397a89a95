using System.Collections.Generic;

namespace RennoRex.App.Rom;

/// <summary>
/// Badlands' branch points do not all begin at the frame the script names; some start a few
/// frames later, and those are moved forward by a fixed offset.
/// </summary>
public static class BadlandsClipStarts
{
    /// <summary>
    /// Frames not in the table come back unchanged; a listed one moves forward, so 8647 becomes
    /// 8652.
    /// </summary>
    public static int Adjust(int frame)
    {
        if (!Offsets.TryGetValue(frame, out int offset))
        {
            return frame;
        }
        return frame + offset;
    }

    /// <summary>
    /// Keys are the exact frame numbers the script names, and values are how many frames later the
    /// clip really starts.
    /// </summary>
    private static readonly Dictionary<int, int> Offsets = new Dictionary<int, int>
    {
        [3857] = 1,
        [4441] = 1,
        [4749] = 1,
        [5191] = 1,
        [6265] = 1,
        [6531] = 1,
        [6705] = 1,
        [7033] = 1,
        [7341] = 1,
        [8065] = 1,
        [8095] = 1,
        [8647] = 5,
        [8855] = 1,
        [9563] = 1,
        [10274] = 1,
        [10426] = 1,
        [10582] = 1,
        [10778] = 1,
        [10948] = 4,
        [11215] = 1,
        [11543] = 1,
        [12343] = 3,
        [12344] = 2,
        [12771] = 1,
        [14215] = 1,
        [16487] = 1,
        [17123] = 2,
        [17533] = 1,
        [18105] = 3,
        [18775] = 1,
        [19723] = 1,
        [20489] = 1,
        [21975] = 1,
        [39112] = 2,
        [39644] = 4,
        [41287] = 6,
    };
}
