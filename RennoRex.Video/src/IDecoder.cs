using System.Runtime.CompilerServices;

namespace RennoRex.Video;

/// <summary>Field order of the displayed pictures.</summary>
public enum FieldOrder
{
    /// <summary>
    /// As the first member, it is what default(FieldOrder) gives.
    /// </summary>
    Unknown,
    Progressive,
    TopFieldFirst,
    BottomFieldFirst,
}
