namespace RennoRex.Video;

/// <summary>What a frame's two fields are, which is what a field-rate deinterlacer needs to know.</summary>
public enum FieldOrder
{
    Unknown,
    /// <summary>
    /// Progressive frames need no deinterlacing; both fields come from one instant.
    /// </summary>
    Progressive,
    TopFieldFirst,
    BottomFieldFirst
}
