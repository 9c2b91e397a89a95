namespace RennoRex.Machine.Scheduling;

/// <summary>
/// A device driven by the scheduler's event heap rather than by the frame loop itself.
/// </summary>
public interface IDevice
{
    string Name { get; }
    void Attach(MachineScheduler machine);
    void Reset();
}
