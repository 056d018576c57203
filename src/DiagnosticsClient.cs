/*
 * Queues diagnostic items as JSON files under the app data directory and posts them in batches
 * from a background loop to a configured endpoint. Start creates at most one client per process.
 * It registers a native capture file whose name carries the session, build, version and device
 * labels, hooks terminating managed exceptions, and launches SendLoopAsync. TryWrite adds to the
 * crash and log directories and ReadBatch reads from them, both holding _queueGate and an
 * exclusive queue.lock stream. MakeQueueSpace keeps the queue under _maxStorageBytes by deleting
 * temporaries and logs before crashes. On later launches, capture files left by other sessions are
 * parsed into crash items and queued like managed crashes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ObjCRuntime;

namespace MelneVex.Diagnostics;

/// <summary>Small crash-safe diagnostics backend for the .NET MAUI iOS/Mac Catalyst app.
/// Native crashes record build/session ownership in the file name.</summary>
internal sealed partial class DiagnosticsClient : ILoggerProvider
{
    /// <summary>
    /// Guards _instance so that concurrent Start calls build at most one client.
    /// </summary>
    private static readonly object StartLock = new();
    /// <summary>
    /// Largest number of queue files read and posted per request; crash files are taken before log
    /// files.
    /// </summary>
    private const int BatchSize = 24;
    /// <summary>
    /// Delay after a pass that found no queue files.
    /// </summary>
    private static readonly TimeSpan EmptyQueueWait = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Longer delay after any exception in a pass, so a refused or failing endpoint is retried less
    /// often.
    /// </summary>
    private static readonly TimeSpan FailedSendWait = TimeSpan.FromSeconds(5);
    private static DiagnosticsClient? _instance;
    private readonly string _package;
    private readonly string _version;
    private readonly int _build;
    private readonly string? _deviceModel;
    private readonly string? _platformVersion;
    private readonly object _queueGate = new();
    private readonly Uri _endpoint;
    private readonly Guid _key;
    private readonly HttpClient _http;
    /// <summary>
    /// _root holds the native, logs and crashes directories and the queue.lock file; only JSON and
    /// temporary files in logs and crashes count toward the size limit.
    /// </summary>
    private readonly string _root, _logs, _crashes;
    private readonly long _maxStorageBytes;

    /// <summary>
    /// Statically linked native entry point; it receives a NUL-terminated UTF-8 path, and
    /// RegisterNativeCrashes treats any nonzero return as failure.
    /// </summary>
    [DllImport("__Internal", EntryPoint = "hub_record_crashes", ExactSpelling = true)]
    internal static extern unsafe int RecordCrashes(byte* path);
    private static Guid SessionId => HubDiagnostics.SessionId;

    /// <summary>
    /// Creates the logs and crashes directories; the native directory is created later by
    /// StartNativeCapture.
    /// </summary>
    private DiagnosticsClient(Uri endpoint, Guid key, int build, long maxStorageBytes)
    {
        _endpoint = endpoint;
        _key = key;
        _build = build;
        _maxStorageBytes = maxStorageBytes;
        _package = Microsoft.Maui.ApplicationModel.AppInfo.Current.PackageName;
        _version = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
        var device = Microsoft.Maui.Devices.DeviceInfo.Current;
        var model = device.Model;
        // On a simulator, the environment variable's model identifier replaces the reported model
        // when it is set.
        if (device.DeviceType == Microsoft.Maui.Devices.DeviceType.Virtual)
            model = Environment.GetEnvironmentVariable("SIMULATOR_MODEL_IDENTIFIER") ?? model;
        _deviceModel = DeviceField(model, 120);
        _platformVersion = DeviceField(device.VersionString, 40);
        _root = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "hub-diagnostics");
        _logs = Directory.CreateDirectory(Path.Combine(_root, "logs")).FullName;
        _crashes = Directory.CreateDirectory(Path.Combine(_root, "crashes")).FullName;
        // Redirects and cookies are off and each request times out after ten seconds; the key
        // travels as a header on every request.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        { Timeout = TimeSpan.FromSeconds(10) };
        _http.DefaultRequestHeaders.Add("X-Diagnostics-Key", key.ToString("D"));
    }

    /// <summary>
    /// Returns the existing client only when endpoint, key and size limit all match, and throws on
    /// any mismatch. It returns null when directory or native setup fails with an I/O or access
    /// error.
    /// </summary>
    internal static DiagnosticsClient? Start(Uri endpoint, Guid key, long maxStorageBytes)
    {
        lock (StartLock)
        {
            if (_instance is { } existing)
            {
                if (existing._endpoint != endpoint || existing._key != key)
                    throw new InvalidOperationException("Hub diagnostics are already configured for this app process.");
                if (existing._maxStorageBytes != maxStorageBytes)
                    throw new InvalidOperationException("Hub diagnostics are already configured with a different local queue size.");
                return existing;
            }
            // NumberStyles.None accepts digits only, so "42" passes while " 42", "+42" or "1.0"
            // throw, and so does "0".
            if (!int.TryParse(Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var build) || build < 1)
                throw new InvalidOperationException("Hub diagnostics require a positive integer application build number.");

            try
            {
                var diagnostics = new DiagnosticsClient(endpoint, key, build, maxStorageBytes);
                // Runs before the handlers are attached, so if it throws, no handler is
                // registered, _instance stays null and a later Start can try again.
                diagnostics.StartNativeCapture();
                // Only a terminating exception is saved; a handled or non-terminating one is
                // ignored here.
                AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                {
                    if (args.IsTerminating && args.ExceptionObject is Exception exception)
                        diagnostics.SaveManagedCrash(exception);
                };
                // Saves an exception only when the runtime will abort rather than convert it into
                // a native exception.
                ObjCRuntime.Runtime.MarshalManagedException += (_, args) =>
                {
                    if (args.ExceptionMode == MarshalManagedExceptionMode.Abort)
                        diagnostics.SaveManagedCrash(args.Exception);
                };
                // Published only after every setup step has succeeded.
                _instance = diagnostics;
                _ = Task.Run(diagnostics.SendLoopAsync);
                return diagnostics;
            }
            // A diagnostics failure must never prevent the installed app from starting.
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    private void SaveManagedCrash(Exception exception)
    {
        var type = exception.GetType().FullName ?? nameof(Exception);
        // Passing true asks for file and line information where it is available.
        var stack = new System.Diagnostics.StackTrace(exception, true).ToString();
        SaveCrash(SessionId, _version, _build, DateTimeOffset.UtcNow, type, stack,
            deviceModel: _deviceModel, platformVersion: _platformVersion);
    }

    /// <summary>
    /// The session ID is also the item ID, so every crash for one session maps to the same file
    /// name; TryWrite then keeps the first one and reports success for the rest.
    /// </summary>
    private bool SaveCrash(Guid session, string version, int build, DateTimeOffset timestamp, string type, string? stack,
        NativeCrashFrame[]? nativeFrames = null, string? deviceModel = null, string? platformVersion = null)
    {
        // The truncated type fills two consecutive item fields, and the stack is capped at 8192
        // characters.
        type = Limit(type, 200);
        return TryWrite(new DiagnosticItem(
            session,
            session,
            timestamp,
            _package,
            version,
            build,
            "fatal",
            type,
            type,
            stack is null ? null : Limit(stack, 8192),
            nativeFrames,
            deviceModel,
            platformVersion), isCrash: true);
    }

    /// <summary>
    /// Each log gets a fresh ID, so repeated messages are all queued. Trace never reaches here
    /// because IsEnabled excludes it, and Error and any other level map to "error".
    /// </summary>
    private void SaveLog(LogLevel level, string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        var severity = level switch { LogLevel.Debug => "debug", LogLevel.Information => "info", LogLevel.Warning => "warning", LogLevel.Critical => "fatal", _ => "error" };
        TryWrite(new DiagnosticItem(Guid.NewGuid(), SessionId, DateTimeOffset.UtcNow, _package, _version, _build, severity,
            Limit(message, 2048), null, null, null, _deviceModel, _platformVersion), false);
    }

    /// <summary>
    /// Byte cap on the UTF-8 form of the full capture name that includes device labels.
    /// </summary>
    private const int MaxProcessStateBytes = 128;
    /// <summary>
    /// Produces "session|build|version", or with "|model|platform" appended. For example, 32 hex
    /// digits, "7" and "1.2.3" give 40 bytes, and adding "|iPhone15,2|17.4" brings it to 56, under
    /// 128, so the full form is used.
    /// </summary>
    private string BuildState
    {
        get
        {
            var capture = string.Create(CultureInfo.InvariantCulture, $"{SessionId:N}|{_build}|{_version}");
            // A label with characters outside the allowed set, such as '|' or '/', would break
            // field splitting or the file path, so the short form is used.
            if (!IsStateLabel(_deviceModel) || !IsStateLabel(_platformVersion))
                return capture;
            var full = $"{capture}|{_deviceModel}|{_platformVersion}";
            return Encoding.UTF8.GetByteCount(full) <= MaxProcessStateBytes ? full : capture;
        }
    }
    /// <summary>
    /// Null is accepted; it becomes an empty field, which DeviceField later turns back into null.
    /// </summary>
    private static bool IsStateLabel(string? value) => value is null || value.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or ',' or '-' or '.' or '_');
    /// <summary>
    /// Split stops at five fields, so extra '|' characters stay in the last one. Only three or five
    /// fields are accepted, with a non-empty session, a digit-only build of at least 1 and a
    /// version of 1 to 150 characters.
    /// </summary>
    private static bool TryReadBuildState(string state, out (Guid Session, int Build, string Version, string? Model, string? Platform) capture)
    {
        capture = default;
        var fields = state.Split('|', 5);
        if ((fields.Length != 3 && fields.Length != 5) || !Guid.TryParseExact(fields[0], "N", out var session) || session == Guid.Empty ||
            !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var build) || build < 1 || fields[2] is not { Length: >= 1 and <= 150 })
            return false;
        capture = (session, build, fields[2], fields.Length == 5 ? DeviceField(fields[3], 120) : null, fields.Length == 5 ? DeviceField(fields[4], 40) : null);
        return true;
    }
    /// <summary>
    /// The current session's capture file is registered at startup, so recovery must skip it by
    /// name.
    /// </summary>
    private void StartNativeCapture()
    {
        var captureDirectory = Directory.CreateDirectory(Path.Combine(_root, "native")).FullName;
        RegisterNativeCrashes(Path.GetFullPath(Path.Combine(captureDirectory, BuildState + ".bin")));
    }
    private static unsafe void RegisterNativeCrashes(string path)
    {
        // The NUL terminator is appended because native code reads a C string; fixed pins the
        // array for the duration of the call.
        var bytes = Encoding.UTF8.GetBytes(path + "\0");
        fixed (byte* pointer = bytes)
            if (RecordCrashes(pointer) != 0)
                throw new IOException("Native crash capture could not open " + path);
    }
    /// <summary>
    /// Recovery and cleanup run once before the loop, and their failures are ignored so that
    /// sending still starts.
    /// </summary>
    private async Task SendLoopAsync()
    {
        try
        {
            RecoverNativeCrashes();
            RemoveStaleTemporaryFiles();
        }
        catch (Exception) { }
        while (true)
        {
            var wait = EmptyQueueWait;
            try
            {
                var (files, items) = ReadBatch();
                // Files can be present with no valid items when every file was invalid or expired.
                // ReadBatch has already deleted those, so nothing is posted and the loop
                // continues.
                if (files.Length > 0)
                {
                    if (items.Length > 0)
                    {
                        using var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(items, DiagnosticsJson.Default.DiagnosticItemArray));
                        content.Headers.ContentType = new("application/json");
                        using var response = await _http.PostAsync(_endpoint, content);
                        response.EnsureSuccessStatusCode();
                    }
                    // Reached only after a success status, because EnsureSuccessStatusCode throws
                    // otherwise; the loop then goes straight to the next batch without waiting.
                    foreach (var file in files)
                        TryDelete(file.FullName);
                    continue;
                }
            }
            // A refused batch, a network error or a time-out keeps the files for the next try.
            catch (Exception) { wait = FailedSendWait; }
            await Task.Delay(wait);
        }
    }
    /// <summary>
    /// ArgumentOutOfRangeException covers, for example, a seconds value that FromUnixTimeSeconds
    /// rejects. Any of these exceptions ends recovery for the remaining files on this launch.
    /// </summary>
    private void RecoverNativeCrashes()
    {
        try { RecoverIosCrashes(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException) { }
    }
    private void RecoverIosCrashes()
    {
        var directory = Path.Combine(_root, "native");
        var current = BuildState + ".bin";
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*.bin"))
        {
            // The file for the running session is still open for native writes.
            if (file.Name == current) continue;
            // Files shorter than 40 or longer than 8208 bytes, or with an unparsable name, are
            // deleted. The largest layout with frames is 40 + 48 × 96 = 4648 bytes.
            if (file.Length is < 40 or > 8208 || !TryReadBuildState(Path.GetFileNameWithoutExtension(file.Name), out var state))
            {
                TryDelete(file.FullName);
                continue;
            }

            var data = File.ReadAllBytes(file.FullName);
            // A marker at offset 0 selects the frame layout: signal at 8, code at 16, seconds at
            // 24, frame count at 32, frames from 40. Without it the file must be exactly 40 bytes:
            // signal at 0, code at 8, seconds at 16, PC at 24 and LR at 32.
            var v2 = BinaryPrimitives.ReadUInt64LittleEndian(data) == 0x485542535441434Bul;
            if (!v2 && data.Length != 40)
            {
                TryDelete(file.FullName);
                continue;
            }
            var signal = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(v2 ? 8 : 0));
            var signalName = signal switch
            {
                4 => "SIGILL",
                6 => "SIGABRT",
                8 => "SIGFPE",
                10 => "SIGBUS",
                11 => "SIGSEGV",
                _ => null,
            };
            // Signals outside the mapping are discarded rather than queued.
            if (signalName is null)
            {
                TryDelete(file.FullName);
                continue;
            }
            var code = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(v2 ? 16 : 8));
            var seconds = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(v2 ? 24 : 16));
            // A non-positive seconds value falls back to the file's last write time.
            var timestamp = seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds) : new DateTimeOffset(file.LastWriteTimeUtc);
            var stack = $"{signalName} ({signal}) Code {code}";
            NativeCrashFrame[]? nativeFrames = null;
            if (v2)
            {
                var frameCount = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(32));
                const int maxFrames = 48;
                const int recordSize = 8 + 16 + 64 + 8;
                // For example, three frames need 40 + 3 × 96 = 328 bytes. A count of zero, above
                // 48, or longer than the data leaves the item with only the signal line.
                if (frameCount is > 0 and <= maxFrames && data.Length >= 40 + (int)frameCount * recordSize)
                    nativeFrames = ReadIosFrames(data.AsSpan(40), (int)frameCount);
            }
            else
            {
                var pc = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(24));
                var lr = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(32));
                stack += $"\nPC 0x{pc:x} LR 0x{lr:x}";
            }
            // The item carries the session, build and version from the file name rather than the
            // running app. The file is deleted only once the item is queued, so a full queue
            // leaves it for a later launch.
            if (SaveCrash(state.Session, state.Version, state.Build, timestamp, $"iOS native crash {signalName}", stack, nativeFrames, state.Model, state.Platform))
                TryDelete(file.FullName);
        }
    }

    /// <summary>
    /// Each 96-byte record holds an address, a 16-byte debug ID, an architecture code at offset 24
    /// (2 gives arm64e, 3 gives x86_64, anything else arm64) and a NUL-padded 64-byte image name at
    /// offset 32.
    /// </summary>
    private static NativeCrashFrame[] ReadIosFrames(ReadOnlySpan<byte> data, int count)
    {
        var frames = new NativeCrashFrame[count];
        for (var index = 0; index < count; index++)
        {
            var address = BinaryPrimitives.ReadUInt64LittleEndian(data);
            var debugId = data.Slice(8, 16);
            var architecture = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(24)) switch
            {
                2 => "arm64e",
                3 => "x86_64",
                _ => "arm64",
            };
            var imageSlice = data.Slice(32, 64);
            var terminator = imageSlice.IndexOf((byte)0);
            var image = Encoding.UTF8.GetString(terminator < 0 ? imageSlice : imageSlice[..terminator]);
            // An empty or control-character name is replaced by "unknown".
            if (string.IsNullOrWhiteSpace(image) || image.Any(char.IsControl))
                image = "unknown";
            frames[index] = new NativeCrashFrame(
                "macho",
                architecture,
                image,
                debugId.IndexOfAnyExcept((byte)0) < 0 ? null : Convert.ToHexStringLower(debugId),
                address,
                null);
            // Advances by one record, the same 96 as recordSize in RecoverIosCrashes.
            data = data[96..];
        }
        return frames;
    }

    private static string? DeviceField(string? value, int length)
    {
        // Control characters are removed before trimming; an empty result becomes null.
        var trimmed = new string((value ?? string.Empty).Where(character => !char.IsControl(character)).ToArray()).Trim();
        return trimmed.Length == 0 ? null : Limit(trimmed, length);
    }
    private static string Limit(string text, int length)
    {
        if (text.Length > length)
            text = text[..(char.IsHighSurrogate(text[length - 1]) ? length - 1 : length)];
        // NUL is replaced on every call, truncated or not.
        return text.Replace('\0', ' ');
    }

    /// <summary>
    /// Returns true when the item is queued or already present, and false when MakeQueueSpace
    /// cannot make room.
    /// </summary>
    private bool TryWrite(DiagnosticItem item, bool isCrash)
    {
        // One queue lock and a stable item ID avoid duplicate queue files.
        var path = Path.Combine(isCrash ? _crashes : _logs, item.Id.ToString("N") + ".json");
        // Writing to a unique temporary name and then moving it means a .json file is never seen
        // half-written.
        var temp = path + "-" + Guid.NewGuid().ToString("N") + ".tmp";
        var payload = JsonSerializer.SerializeToUtf8Bytes(item, DiagnosticsJson.Default.DiagnosticItem);
        // _queueGate serializes threads in this process; the FileShare.None lock stream also
        // refuses any other open handle to queue.lock.
        lock (_queueGate)
        {
            try
            {
                using (OpenQueueLock())
                {
                    if (File.Exists(path))
                        return true;
                    // A retained crash is never displaced by a current log on limited storage.
                    if (!MakeQueueSpace(payload.Length, isCrash))
                        return false;
                    try
                    {
                        File.WriteAllBytes(temp, payload);
                        File.Move(temp, path);
                    }
                    finally { TryDelete(temp); }

                    return true;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Another accepted event may win an opportunistic cleanup race.
                return File.Exists(path);
            }
        }
    }

    /// <summary>
    /// Trims the queue to the limit first, then takes up to 24 files, crashes oldest first and then
    /// logs oldest first. The returned file list includes files that were rejected and already
    /// deleted.
    /// </summary>
    private (FileInfo[] Files, DiagnosticItem[] Items) ReadBatch()
    {
        lock (_queueGate)
        {
            using (OpenQueueLock())
            {
                MakeQueueSpace(0, null);
                var files = Queue(_crashes).Concat(Queue(_logs)).Take(BatchSize).ToArray();
                var items = new List<DiagnosticItem>(files.Length);
                foreach (var file in files)
                {
                    try
                    {
                        var item = JsonSerializer.Deserialize(File.ReadAllBytes(file.FullName), DiagnosticsJson.Default.DiagnosticItem);
                        // Drops null items and items dated more than twelve hours in the future.
                        if (item is not null && item.Timestamp < DateTimeOffset.UtcNow.AddHours(12))
                            items.Add(item);
                        else
                            TryDelete(file.FullName);
                    }
                    catch (JsonException)
                    {
                        TryDelete(file.FullName);
                    }
                }
                return (files, items.ToArray());
            }
        }
    }

    private FileStream OpenQueueLock()
    {
        // Makes up to 21 attempts with 5 ms sleeps between them, about 100 ms; the IOException
        // from the last attempt propagates to the caller.
        for (var attempt = 0; ; attempt++)
            try { return File.Open(Path.Combine(_root, "queue.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 20) { Thread.Sleep(5); }
    }

    /// <summary>
    /// Only temporary files older than a day are removed, so a write still in progress keeps its
    /// file.
    /// </summary>
    private void RemoveStaleTemporaryFiles()
    {
        foreach (var directory in new[] { _logs, _crashes })
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*.tmp"))
            if (file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1))
                TryDelete(file.FullName);
    }

    private static IEnumerable<FileInfo> Queue(string directory) => OldestFirst(new DirectoryInfo(directory).EnumerateFiles("*.json"));
    /// <summary>
    /// Last write time orders the files, and an ordinal name comparison breaks ties so that the
    /// order is stable.
    /// </summary>
    private static IEnumerable<FileInfo> OldestFirst(IEnumerable<FileInfo> files) => files.OrderBy(file => file.LastWriteTimeUtc).ThenBy(file => file.Name, StringComparer.Ordinal);

    /// <summary>
    /// isCrash is true for an incoming crash, false for a log and null for a trim. For example, a
    /// limit of 1000 with 100 incoming gives a target of 900; with logs at 500, crashes at 300 and
    /// temporaries at 200, deleting a 200-byte temporary reaches 800 and returns true.
    /// </summary>
    private bool MakeQueueSpace(int incomingBytes, bool? isCrash)
    {
        var targetBytes = _maxStorageBytes - incomingBytes;
        // A negative target means the payload alone exceeds the limit.
        if (targetBytes < 0) return false;
        var logDirectory = new DirectoryInfo(_logs);
        var crashDirectory = new DirectoryInfo(_crashes);
        var logs = logDirectory.GetFiles("*.json");
        var crashes = crashDirectory.GetFiles("*.json");
        var crashBytes = crashes.Sum(file => file.Length);

        // A full crash set never deletes a crash for a plain incoming log.
        if (isCrash is false && crashBytes > targetBytes) return false;

        var temp = logDirectory.GetFiles("*.tmp").Concat(crashDirectory.GetFiles("*.tmp")).ToArray();
        var total = logs.Sum(file => file.Length) + crashBytes + temp.Sum(file => file.Length);
        if (total <= targetBytes) return true;

        // Delete temporary files and logs before crash evidence; crashes are only touched for an incoming crash or a trim.
        var victims = OldestFirst(temp).Concat(OldestFirst(logs));
        if (isCrash is not false)
            victims = victims.Concat(OldestFirst(crashes));
        foreach (var victim in victims)
        {
            // Bytes are subtracted only when the delete succeeded.
            if (TryDelete(victim.FullName)) total -= victim.Length;
            if (total <= targetBytes) return true;
        }
        return false;
    }

    /// <summary>
    /// Also returns true when the file does not exist, since File.Delete does not throw for a
    /// missing file.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only the "MelneVex.Mobile" category is recorded; other loggers are created but disabled.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new AppLogger(this, categoryName == HubDiagnostics.LogCategory);

    /// <summary>
    /// Enabled is fixed at creation from the category. Scopes are not supported, and Trace and None
    /// are never enabled.
    /// </summary>
    private sealed class AppLogger(DiagnosticsClient diagnostics, bool enabled) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => enabled && level is >= LogLevel.Debug and < LogLevel.None;
        public void Log<TState>(LogLevel level, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The exception is seen only through the formatter's output; no stack is recorded for
            // log entries.
            if (IsEnabled(level)) diagnostics.SaveLog(level, formatter(state, exception));
        }
    }

    /// <summary>
    /// Nothing is released here; the HttpClient and the send loop stay in use by the instance held
    /// in _instance.
    /// </summary>
    public void Dispose() { }
}
