using System.Collections.Generic;
using RennoRex.Video;

namespace RennoRex.App.Cli;

/// <summary>A stored disc fingerprint: the picture size, rate and picture count of a known game variant.</summary>
/// <param name="Pictures">Total picture count in the stream.</param>
/// <param name="CountTolerance">How far off <paramref name="Pictures"/> a disc may be; -1 means no count constraint.</param>
public sealed record DiscFingerprint(string GameId, string VariantId, string Label, int Width, int Height, Rational FrameRate, int Pictures, string Notes, int CountTolerance = -1, bool NoWeakHint = false)
{
    /// <summary>True when the picture count is constrained (a tolerance of 0 or more).</summary>
    public bool Strict => CountTolerance >= 0;
    /// <summary>Frame rate as a double.</summary>
    public double Fps => FrameRate.ToDouble();
    /// <summary>A <see cref="VideoInfo"/> matching the fingerprint's picture size, rate and count.</summary>
    public VideoInfo Info => new(Width, Height, FrameRate, Pictures, new Rational(Width, Height).Reduced(), false, FieldOrder.Unknown);
}

/// <summary>A game variant a disc may belong to, with a confidence, a score and the reason.</summary>
public sealed record DiscCandidate(string GameId, string VariantId, string Label, string Confidence, double Score, bool? Supported, string Reason);

/// <summary>A game suggested by a name, with the evidence for it.</summary>
public sealed record NameHint(string GameId, string Title, string Evidence);

/// <summary>The outcome of recognising a disc: the best candidate, all candidates, name hints, and whether it is ambiguous.</summary>
public sealed record Recognition(
    DiscCandidate? Best,
    IReadOnlyList<DiscCandidate> Candidates,
    IReadOnlyList<NameHint> Hints,
    bool Ambiguous);
