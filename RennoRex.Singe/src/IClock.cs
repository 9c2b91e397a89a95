namespace RennoRex.Singe;

/// <summary>Host timebase injected into the core.</summary>
public interface IClock
{
    /// <summary>
    /// Feeds os.clock and the default seed of random.new.
    /// </summary>
    double Seconds { get; }
}
