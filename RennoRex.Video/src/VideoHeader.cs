namespace RennoRex.Video;

/// <summary>Display header values of a video, for the UI before the picture arrives.</summary>
public sealed record VideoHeader(
    int Width, int Height, Rational FrameRate, Rational DisplayAspectRatio,
    bool ProgressiveSequence, string? UnsupportedReason = null);
