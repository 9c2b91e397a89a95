namespace RennoRex.Machine.Scheduling;

/// <summary>How an interrupt line behaves.</summary>
public enum InterruptMode
{
    /// <summary>Asserted while the source demands service.</summary>
    Level,
    /// <summary>Latched: one acceptance per assert, regardless of how long the line stays
    /// high.</summary>
    Edge,
}
