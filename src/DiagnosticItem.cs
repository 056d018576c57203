/*
 * Declares immutable records for one diagnostic report and the native crash frames it may carry,
 * leaving optional trailing fields null when omitted.
 */
namespace MelneVex.Diagnostics;

internal sealed record DiagnosticItem(
    Guid Id,
    Guid SessionId,
    DateTimeOffset Timestamp,
    string Package,
    string Version,
    int BuildNumber,
    string Level,
    string Message,
    string CrashType,
    string Stack,
    NativeCrashFrame[] NativeFrames = null,
    string DeviceModel = null,
    string PlatformVersion = null);

/// <summary>
/// One native stack entry, and Function stays null unless a name is supplied.
/// </summary>
internal sealed record NativeCrashFrame(
    string Format,
    string Architecture,
    string Module,
    string DebugId,
    ulong Address,
    string Function = null);
