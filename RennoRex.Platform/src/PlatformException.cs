namespace RennoRex.Platform;

/// <summary>
/// The exception type thrown for native/SDL failures.
/// </summary>
public sealed class PlatformException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="PlatformException"/> class.</summary>
    public PlatformException(string message) : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="PlatformException"/> class.</summary>
    public PlatformException(string message, Exception inner) : base(message, inner)
    {
    }
}
