// Stands in for the iOS platform: the MAUI Essentials members and the ObjCRuntime event that the
// diagnostics library calls, reporting the running process and this machine.
using System.Reflection;

namespace Microsoft.Maui.ApplicationModel
{
    public sealed class AppInfo
    {
        private static readonly AssemblyName Entry = Assembly.GetEntryAssembly()!.GetName();
        private static readonly Version Version = Entry.Version ?? new Version(0, 0, 0, 0);

        public static AppInfo Current { get; } = new();
        public string PackageName => Entry.Name!;
        public string VersionString => Version.ToString(3);
        public string BuildString => Version.Build.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace Microsoft.Maui.Devices
{
    public enum DeviceType { Physical, Virtual }

    public sealed class DeviceInfo
    {
        public static DeviceInfo Current { get; } = new();
        public string Model => Environment.MachineName;
        public DeviceType DeviceType => DeviceType.Physical;
        public string VersionString => Environment.OSVersion.Version.ToString();
    }
}

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        public static string AppDataDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            Microsoft.Maui.ApplicationModel.AppInfo.Current.PackageName);
    }
}

namespace ObjCRuntime
{
    public enum MarshalManagedExceptionMode { Default, Abort }

    public sealed class MarshalManagedExceptionEventArgs : EventArgs
    {
        public required Exception Exception { get; init; }
        public MarshalManagedExceptionMode ExceptionMode { get; init; }
    }

    public static class Runtime
    {
        // Raised by the iOS runtime when a managed exception crosses into native code; no such
        // crossing happens off iOS, so nothing raises it here.
#pragma warning disable CS0067
        public static event EventHandler<MarshalManagedExceptionEventArgs>? MarshalManagedException;
#pragma warning restore CS0067
    }
}
