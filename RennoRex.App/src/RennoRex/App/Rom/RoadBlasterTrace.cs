namespace RennoRex.App.Rom;

using System;
using RennoRex.Boards.Cobra;

/// <summary>
/// Reports changes to the control byte and to the prompt state kept in RAM
/// (window flag 0x42, flags 0x44 and 0x69, and the credits or cars count at
/// 0x79), each with the disc frame at which it was seen.
/// </summary>
sealed class RoadBlasterTrace
{
    private readonly Action<string> _log;
    private byte _f42;
    private byte _f44;
    private byte _f69;
    /// <summary>
    /// Inputs are active-low, since a clear bit logs "down". Starting at 0xFF reports only controls
    /// already held on the first update.
    /// </summary>
    private byte _controls = 0xFF;
    /// <summary>
    /// 0xFF marks no earlier reading, so the first value is stored without a log line.
    /// </summary>
    private byte _cars = 0xFF;

    public RoadBlasterTrace(Action<string> log) => _log = log;

    public void Update(CobraBoard board)
    {
        var ram = board.Ram;
        int disc = board.Player.FrameNumber;

        byte controls = board.ReadControls();
        if (controls != _controls)
        {
            for (int i = 0; i < 8; i++)
            {
                int bit = 1 << i;
                if ((controls & bit) != (_controls & bit))
                    _log($"input: {Names[i]} {((controls & bit) == 0 ? "down" : "up")} (disc frame {disc})");
            }
            _controls = controls;
        }

        byte f42 = ram[0x0042], f44 = ram[0x0044], f69 = ram[0x0069], cars = ram[0x0079];

        if ((f42 & 1) != (_f42 & 1))
            _log($"prompt: window {((f42 & 1) != 0 ? "open" : "closed")} (disc frame {disc}, flags 42={f42:X2} 44={f44:X2})");
        // Only the rising edge of bit 0x40 is logged, once per judgement rather than every update.
        if ((f42 & 0x40) != 0 && (_f42 & 0x40) == 0)
            _log($"prompt: judged (disc frame {disc}, flags 69={f69:X2})");
        if (f69 != _f69)
            _log($"event flags 69: {_f69:X2} -> {f69:X2} (disc frame {disc})");
        if (cars != _cars && _cars != 0xFF)
            _log($"credits or cars (RAM 0x79): {_cars:X2} -> {cars:X2} (disc frame {disc})");

        // Saved last, so every check above compares against the previous update.
        _f42 = f42; _f44 = f44; _f69 = f69; _cars = cars;
    }

    static readonly string[] Names =
    {
        "up", "down", "left", "right", "accelerator (bit 4)", "brake (bit 5)", "button 3 (bit 6)", "tilt"
    };
}
