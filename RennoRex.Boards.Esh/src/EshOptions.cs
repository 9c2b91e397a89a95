using RennoRex.Laserdisc;

namespace RennoRex.Boards.Esh;

public sealed class EshOptions
{
    /// <summary>
    /// Seven bytes, one per SettingsCount slot, written to 0xE45F..0xE465.
    /// </summary>
    public static readonly byte[] DefaultSettings = { 1, 1, 1, 1, 4, 0, 0 };

    /// <summary>RAM address of the seven settings bytes, 58463..58469.</summary>
    public const int SettingsAddress = 0xE45F;
    public const int SettingsCount = 7;

    public long CpuClockHz { get; set; } = 3_072_000;

    /// <summary>The laserdisc strobe's period, <see cref="FieldPeriodNum"/> /
    /// <see cref="FieldPeriodDen"/> seconds: 1001/60000, i.e. 59.94 Hz.</summary>
    public long FieldPeriodNum { get; set; } = 1001;
    public long FieldPeriodDen { get; set; } = 60000;

    public PlayerTiming Timing { get; set; } = PlayerTiming.Fixed(0.9);
    /// <summary>
    /// EshPlayerPort raises anything below 2 to 2.
    /// </summary>
    public int BusyStrobes { get; set; } = 3;

    /// <summary>
    /// Cloned so that edits to Settings never change DefaultSettings.
    /// </summary>
    public byte[] Settings { get; set; } = (byte[])DefaultSettings.Clone();
}
