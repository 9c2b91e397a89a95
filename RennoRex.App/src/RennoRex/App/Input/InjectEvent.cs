using RennoRex.Platform;

namespace RennoRex.App.Input
{
    /// <summary>
    /// One replayed host event: a keyboard key or, when `PadButton` is not
    /// negative, a joystick button.
    /// </summary>
    public readonly record struct InjectEvent(double Time, bool Down, int Scancode,
        int PadButton = -1)
    {
        /// <summary>
        /// A negative PadButton means a key event, carrying Scancode. Otherwise a pad event carries
        /// only Button. Time never reaches the platform event.
        /// </summary>
        public PlatformEvent ToPlatformEvent() => PadButton < 0
            ? new PlatformEvent { Kind = Down ? PlatformEventKind.KeyDown : PlatformEventKind.KeyUp, Scancode = Scancode }
            : new PlatformEvent { Kind = Down ? PlatformEventKind.GamepadButtonDown : PlatformEventKind.GamepadButtonUp, Button = PadButton };
    }
}
