using System;
using System.Collections.Generic;
using System.Linq;
using RennoRex.Boards.Lair;

namespace RennoRex.App.Rom;

// Plays the game by itself: for each step it picks the longest window that
// gives a good answer, then holds the matching directions or button for a
// moment once the step's counter reaches that window.
public sealed class LairBot
{
    private readonly LairFamilyBoard _board;
    private readonly List<StepInfo> _steps;

    private bool _pressed;
    private double _pressedAt;
    private long _decisions;
    private readonly int _failEvery;   // 0 off, else mistake every nth decision
    private readonly Action<string> _log;
    private int _plannedCode;

    public LairBot(LairFamilyBoard board, GameProfile profile, byte[] rom,
                   int failEvery, Action<string> log)
    {
        _board = board;
        _steps = StepTable.Decode(profile, rom);
        _failEvery = failEvery;
        _log = log;
    }

    // Raised on each press with the step's frame and the code sent.
    public event Action<int, int>? Pressed;   // StepInfo.Frame, code
    public long Presses { get; private set; }
    public long Skipped { get; private set; }
    public long Unplanned { get; private set; }

    // "good", "1", "good,fail=3" – or anything empty, which is the switch off.
    // Only the first word has to be there, so other options are free.
    public static bool TryParse(string text, out int failEvery)
    {
        failEvery = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split(',', System.StringSplitOptions.TrimEntries |
                                     System.StringSplitOptions.RemoveEmptyEntries);
        // && binds tighter than ||, so this rejects an empty list or a first word that is neither
        // "good" nor "1".
        if (parts.Length == 0 || parts[0] != "good" && parts[0] != "1")
            return false;
        foreach (var p in parts.Skip(1))
            if (p.StartsWith("fail=", System.StringComparison.Ordinal))
                int.TryParse(p.AsSpan(5), out failEvery);
        return true;
    }

    // Maps a joystick bit to its input, as the board's wiring has it.
    private LairInput? InputOfBit(int bit)
    {
        var j = _board.Options.Joystick;
        if (j.UpBit    == bit) return LairInput.Up;
        if (j.DownBit  == bit) return LairInput.Down;
        if (j.LeftBit  == bit) return LairInput.Left;
        if (j.RightBit == bit) return LairInput.Right;
        // Bits not wired to any direction give null, and Update then presses nothing for them.
        return null;
    }

    private void Release()
    {
        if (!_pressed) return;
        _pressed = false;
        _board.SetInput(LairInput.Sword, false);
        foreach (var i in new[] { LairInput.Up, LairInput.Down,
                                  LairInput.Left, LairInput.Right })
            _board.SetInput(i, false);
    }

    // Whether a window's response is a good one. A reported step has to exist
    // in the script and not be a failure.
    private bool IsGood(StepInfo step, int response)
    {
        // 0xFF is never good; any other response with the high bit set counts as good without a
        // script lookup.
        if (response == 0xFF) return false;
        if ((response & 0x80) != 0) return true;
        var named = _steps.FirstOrDefault(s => s.Scene == step.Scene &&
                                               s.Step == response);
        return named != null && !named.IsFailure;
    }

    // Longest window of this step that returns a good answer, pressed a
    // little before its middle: the counter value to send at, and the bits
    // to send.
    private int _pressAt = -1;
    private long _serial = -1;
    private int[] _bits = Array.Empty<int>();

    private void Plan(StepCalibEntry cur)
    {
        _pressAt = -1;
        _bits    = Array.Empty<int>();
        // The calibration entry matches a step only if all five fields agree; no match or no moves
        // leaves _pressAt at -1, so nothing is pressed.
        var step = _steps.FirstOrDefault(s =>
                        s.Frame    == cur.Frame    &&
                        s.Length   == cur.Length   &&
                        s.Entries  == cur.Entries  &&
                        s.Head0    == cur.Head0    &&
                        s.Timeout  == cur.Timeout);
        if (step == null || step.Moves.Count == 0) return;

        var bestWindow = 0;
        var bestTimer  = 0;
        var bestCode   = -1;
        foreach (var move in step.Moves)
        {
            // Timers[0] is where the first window starts and Timers[w + 1] is window w's length,
            // so Timers needs Windows + 1 entries.
            var timer = move.Timers[0];
            for (int w = 0; w < move.Windows; w++)
            {
                var len = move.Timers[w + 1];
                // Strict > keeps the first window found when lengths tie.
                if (len > bestWindow && IsGood(step, move.WindowResponses[w]))
                {
                    bestWindow = len; bestTimer = timer; bestCode = move.Code;
                }
                timer += len;
            }
        }
        // No good window found: pressing nothing is better than guessing.
        if (bestCode < 0) { Unplanned++; return; }
        // Only steps with a good window count as decisions, e.g. fail=3 leaves the 3rd, 6th,
        // 9th... alone.
        if (_failEvery > 0 && ++_decisions % _failEvery == 0)
        {
            Skipped++;
            _log($"bot: leaving step {cur.Frame} alone on purpose");
            return;
        }
        // 40% into the window, at least 1, e.g. start 20 and length 10 give 24, and length 1 gives
        // 21.
        _pressAt = bestTimer + Math.Max(1, bestWindow * 2 / 5);
        // Code 0 means the button (-1 stands for it); otherwise each of the low four bits is a
        // joystick bit, e.g. 5 gives bits 0 and 2.
        _bits = bestCode == 0 ? new[] { -1 }
              : Enumerable.Range(0, 4).Where(b => (bestCode & (1 << b)) != 0).ToArray();
        _plannedCode = bestCode;
    }

    // Once per frame, with the current step's calibration entry (null when
    // there is none), its counter and a serial that changes per step.
    public void Update(double now, StepCalibEntry? cur, int counter, long serial)
    {
        // With no step the serial becomes -1, so leaving a step releases, and the next step always
        // replans.
        if (cur == null) serial = -1;
        if (serial != _serial)
        {
            Release();
            _serial = serial;
            if (cur != null) Plan(cur);
        }
        if (cur == null) return;

        // Length - counter is how far the counter has gone from Length; clearing _pressAt makes
        // this one press per step.
        if (!_pressed && _pressAt >= 0 && cur.Length - counter >= _pressAt)
        {
            _pressed   = true;
            _pressedAt = now;
            _pressAt   = -1;
            foreach (var bit in _bits)
                if (bit < 0) _board.SetInput(LairInput.Sword, true);
                else if (InputOfBit(bit) is { } i) _board.SetInput(i, true);
            Presses++;
            Pressed?.Invoke(cur.Frame, _plannedCode);
        }
        else if (_pressed && now - _pressedAt >= 0.2)
            Release();
    }
}
