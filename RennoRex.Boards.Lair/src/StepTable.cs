namespace RennoRex.Boards.Lair;

/// <summary>
/// One step of a level: why the disc advanced, and for which inputs it waits.
/// </summary>
/// <param name="Scene">Level this step belongs to.</param>
/// <param name="Step">Position within the level.</param>
/// <param name="Pointer">ROM address of the step's record.</param>
/// <param name="Entries">Number of move entries, at most 17.</param>
/// <param name="Frame">Frame span of the step.</param>
/// <param name="Length">Two-byte value read two bytes into the step's trailer.</param>
/// <param name="Head0">First trailer byte; bit 4 marks a failure step.</param>
/// <param name="Timeout">Second trailer byte.</param>
/// <param name="Flags">Fifth trailer byte; bit 7 chains without a search.</param>
public sealed record StepInfo(int Scene, int Step, int Pointer, int Entries, int Frame,
    int Length, byte Head0, byte Timeout, byte Flags)
{
    public bool IsFailure => (Head0 & 0x10) != 0;

    public bool ChainsWithoutSearch => (Flags & 0x80) != 0;
    public IReadOnlyList<MoveEntryInfo> Moves { get; init; } = Array.Empty<MoveEntryInfo>();
}

/// <param name="Code">Low nibble of the entry's head byte.</param>
/// <param name="WindowResponses">One sensor byte per window the entry declares.</param>
/// <param name="Extra">Present only when bit 4 of the head is set, otherwise -1.</param>
/// <param name="Timers">The bytes following the sensors (and extra), one more than the
/// window count.</param>
public sealed record MoveEntryInfo(int Code, int[] WindowResponses, int Extra, int[] Timers)
{
    public int Windows => WindowResponses.Length;
}

/// <summary>
/// Decodes the game's level/step table from the program ROM.
/// </summary>
public static class StepTable
{
    /// <summary>ROM address of the level pointer table.</summary>
    public static int FirstLevelAddress(GameProfile game)
        => game.Name == "ace" ? 0x2183 : 0x2108;

    /// <summary>
    /// Walks every level's step pointers and decodes each plausible step record with its
    /// move entries.
    /// </summary>
    public static List<StepInfo> Decode(GameProfile game, byte[] rom)
    {
        bool ace = game.Name == "ace";
        int limit = ace ? 0x9FF0 : 0x7FF0;
        int maxFrame = ace ? 60000 : 54000;
        int maxEntries = ace ? 20 : 16;
        // Reads past either end of the ROM give 0, whose bit 7 is clear, so entry walks stop there
        // instead of throwing.
        int Peek(int a) => a < 0 || a >= rom.Length ? 0 : rom[a];
        int W(int a) => Peek(a) | Peek(a + 1) << 8;

        bool Plausible(int p)
        {
            if (p < 0x2200 || p >= limit)
            {
                return false;
            }
            int q = p;
            int n = 0;
            while ((Peek(q) & 0x80) != 0)
            {
                int head = Peek(q);
                int tail = Peek(q + 1);
                // Entry size is two head bytes, 1-4 sensor bytes, one extra byte if head bit 4 is
                // set, then window count plus one timer bytes. Head 0xB0 with tail 0x02 gives
                // 2+2+1+3 = 8.
                q += 2 + (head >> 5 & 3) + 1 + ((head & 0x10) != 0 ? 1 : 0) + (tail & 3) + 1;
                if (++n > maxEntries)
                {
                    return false;
                }
            }
            int value = Peek(q + 2) | Peek(q + 3) << 8;
            int span = Peek(q + 5) | Peek(q + 6) << 8;
            // The trailer after the entries needs a frame span at +5 from 1 to maxFrame and a word
            // at +2 no higher than 0x7D0.
            return span >= 1 && span <= maxFrame && value <= 0x7D0 && (Peek(q) & 0x80) == 0;
        }

        int tableStart = FirstLevelAddress(game);
        int count;
        var pointers = new List<int>();
        if (ace)
        {
            // The ace table ends at a fixed 0x21C5, giving 33 slots; slot 0 is forced to 0 and
            // level decoding starts at 1.
            count = (0x21C5 - tableStart) / 2;
            for (int index = 0; index < count; index++)
            {
                pointers.Add(index == 0 ? 0 : W(tableStart + index * 2));
            }
        }
        else
        {
            // The table is taken to end where the first level's step list starts, so a first word
            // of 0x2140 gives 28 levels.
            count = (W(tableStart) - tableStart) / 2;
            for (int index = 0; index < count; index++)
            {
                pointers.Add(W(tableStart + index * 2));
            }
        }
        var sorted = pointers
            .Where(value => value != 0)
            .Distinct()
            .OrderBy(value => value)
            .ToList();

        var steps = new List<StepInfo>();
        for (int level = ace ? 1 : 0; level < count; level++)
        {
            int from = pointers[level];
            // A level's step pointers run up to the next higher level pointer, or to 0xA000 or
            // 0x8000 for the highest one.
            int next = sorted.FirstOrDefault(value => value > from, game.RomSize);
            int pointer = from;
            int stepIndex = 0;
            while (pointer < next)
            {
                int value = W(pointer);
                if (!Plausible(value))
                {
                    break;
                }
                int entry = value;
                int entries = 0;
                while ((Peek(entry) & 0x80) != 0)
                {
                    int head = Peek(entry);
                    int tail = Peek(entry + 1);
                    entry += 2 + (head >> 5 & 3) + 1 + ((head & 0x10) != 0 ? 1 : 0) + (tail & 3) + 1;
                    // Counting stops at 17 entries, the most a StepInfo reports, even where
                    // Plausible allowed up to maxEntries.
                    if (entries < 17)
                    {
                        entries++;
                    }
                }
                var moves = new List<MoveEntryInfo>();
                for (int p = value, n = 0; (Peek(p) & 0x80) != 0 && n < entries; n++)
                {
                    int head = Peek(p);
                    int tail = Peek(p + 1);
                    int sensors = (head >> 5 & 3) + 1;
                    int windows = tail & 3;
                    int cursor = p + 2 + sensors;
                    int extra = (head & 0x10) != 0 ? Peek(cursor++) : -1;
                    var timers = new int[windows + 1];
                    for (int w = 0; w <= windows; w++)
                    {
                        timers[w] = Peek(cursor + w);
                    }
                    var wanted = new int[windows];
                    for (int j = 0; j < windows; j++)
                    {
                        // Two-bit tail fields from bit 2 up pick the sensor byte each window
                        // wants, clamped to the last sensor; tail 0x1A picks 2, then 1.
                        wanted[j] = Peek(p + 2 + Math.Min(sensors - 1, tail >> (2 + j * 2) & 3));
                    }
                    // Wanted sensor bytes go into WindowResponses and the timer bytes into Timers.
                    moves.Add(new MoveEntryInfo(head & 0xF, wanted, extra, timers));
                    p = cursor + windows + 1;
                }
                // Trailer layout from entry: Head0, Timeout, the Length word, Flags, then the
                // Frame word.
                steps.Add(new StepInfo(
                    level, stepIndex, value, entries, W(entry + 5), W(entry + 2),
                    (byte)Peek(entry), (byte)Peek(entry + 1), (byte)Peek(entry + 4)) { Moves = moves });
                pointer += 2;
                stepIndex++;
            }
        }

        return steps;
    }
}
