/*
 * Called once per update, this compares flags in the board's RAM with their values from the
 * previous call and logs only the changes: a move record opening, an answer being taken while it
 * is open, the record closing, and the failure scene arming or releasing. When a record opens, it
 * decodes that record from the program bytes. Before the first update the stored flags are false,
 * so any flag already set counts as a new change.
 */
using RennoRex.Boards.Sdq;

namespace RennoRex.App.Rom;

/// <summary>Logs the program's handling of move prompts: when a move record
/// opens, whether the program took an answer, when it closes, and when the
/// failure scene is armed or released.</summary>
internal sealed class SdqMoveTrace
{
    private readonly byte[] _program;
    private readonly Action<string> _log;
    private bool _open, _decided, _armed;

    public SdqMoveTrace(byte[] program, Action<string> log)
    {
        _program = program;
        _log = log;
    }

    public void Update(SdqBoard board)
    {
        var ram = board.Ram;
        int disc = board.Player.CurrentFrame;
        // The record address is little-endian: E0 holds the low byte and E1 the high byte, so 0x34
        // and 0x12 give 0x1234.
        int rom = ram[0xE0] | (ram[0xE1] << 8);
        bool open = ram[0xD3] != 0, decided = ram[0x86] != 0;
        bool armed = ram[0xD0] != 0 || ram[0xD1] != 0;
        if (open && !_open)
        {
            string rec = "?";
            // The decode reads up to rom+10. A record that would run past the program's end is
            // logged as "?".
            if (rom + 11 <= _program.Length)
            {
                byte p = _program[rom + 4], b = _program[rom + 5];
                var handed = new List<string>();
                if ((p & 0x80) != 0) handed.Add("up");
                if ((p & 0x20) != 0) handed.Add("right");
                if ((p & 0x08) != 0) handed.Add("down");
                if ((p & 0x02) != 0) handed.Add("left");
                if ((b & 0x30) != 0) handed.Add("button");
                rec = $"type {_program[rom] & 15}, asks for {string.Join(" + ", handed)}, judged at frame {Bcd(_program[rom + 8], _program[rom + 9], _program[rom + 10])}";
            }
            _log($"move: open, record {rom:X4} ({rec}); disc frame {disc}, score {ram[0x1B7]:X2}{ram[0x1B8]:X2}{ram[0x1B9]:X2}");
        }
        if (open && decided && !_decided)
            _log($"move: the program took an answer (disc frame {disc}, wrong-flag {ram[0x00B8]})");
        if (!open && _open)
            _log($"move: closed (disc frame {disc}, answered {(decided ? "yes" : "NO")})");
        if (armed && !_armed) _log($"move: failure scene armed (disc frame {disc})");
        if (!armed && _armed) _log($"move: failure scene cancelled or sent (disc frame {disc})");
        // These are stored only after every check, so each check compares against the previous
        // call's values.
        _open = open;
        _decided = decided;
        _armed = armed;
    }

    /// <summary>
    /// Each byte holds two decimal digits. For example, 0x01, 0x23 and 0x45 give 12345.
    /// </summary>
    private static int Bcd(byte h, byte m, byte s)
        => ((h >> 4) * 10 + (h & 15)) * 10000 + ((m >> 4) * 10 + (m & 15)) * 100 + (s >> 4) * 10 + (s & 15);
}
