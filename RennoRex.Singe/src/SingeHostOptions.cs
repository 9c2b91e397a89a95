/*
 * Settings read by SingeHost. Sandboxing, I/O redirection, undefined-read reporting, the os.clock
 * override and extensions take effect only while the host is being constructed. The remaining
 * settings are read on each call.
 */
using System;

namespace RennoRex.Singe;

public sealed class SingeHostOptions
{
    public double SingeVersion { get; set; } = 1.14;
    public string? ResourceRoot { get; set; }
    public bool StrictArguments { get; set; }              // default lenient
    public MissingAssetPolicy MissingAsset { get; set; }
    public InvalidHandlePolicy InvalidHandle { get; set; }
    public bool SeekStartsPlayback { get; set; } = true;
    public bool HostHandlesPauseKey { get; set; } = true;
    /// <summary>
    /// This code is also among the host's used codes, so the pause key still reaches the script
    /// when unused codes are filtered.
    /// </summary>
    public int PauseKeyCode { get; set; } = 19;
    public bool DeliverUnusedInputCodes { get; set; } = true;
    public bool DeliverMouseEvents { get; set; } = true;
    public bool DeliverInputImmediately { get; set; }
    public bool ContinueAfterScriptError { get; set; } = true;
    public bool ReleaseHeldKeysOnShutdown { get; set; }
    /// <summary>
    /// The limit applies only while ContinueAfterScriptError is true; with it false, the first
    /// update error disables updates.
    /// </summary>
    public int MaxConsecutiveUpdateErrors { get; set; }    // 0 = never disable
    public bool OsClockUsesServiceClock { get; set; } = true;
    public bool SandboxLibraries { get; set; } = true;
    public string? IoWriteRedirectDirectory { get; set; }
    public bool ReportUndefinedGlobalReads { get; set; }
    public bool EnableAppendixExtensions { get; set; } = true;
    /// <summary>Called with (name, formatted args) for
    /// every host Lua function invocation. When null, arguments are not
    /// formatted.</summary>
    public Action<string, string>? Trace { get; set; }
    public Action<string>? DebugPrint { get; set; }
    public Action<string>? Log { get; set; }
}
