// .NET APIs that .NET Framework 4.8 lacks and the program calls, as C# 14 extension members,
// so the files can call them as they are written.
using System.Security.Cryptography;

namespace System.Windows.Forms
{
    /// <summary>DPI modes of Application.SetHighDpiMode; net48 takes its DPI awareness from the manifest.</summary>
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }
}

internal static class ApplicationCompatibility
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}

internal static class ConvertCompatibility
{
    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => ToHexString(bytes, 0, bytes.Length);

        public static string ToHexString(byte[] bytes, int offset, int length) =>
            BitConverter.ToString(bytes, offset, length).Replace("-", "");
    }
}

internal static class Sha256Compatibility
{
    extension(SHA256)
    {
        public static byte[] HashData(byte[] data)
        {
            using var hash = SHA256.Create();
            return hash.ComputeHash(data);
        }
    }
}

internal static class Sha512Compatibility
{
    extension(SHA512)
    {
        public static byte[] HashData(byte[] data)
        {
            using var hash = SHA512.Create();
            return hash.ComputeHash(data);
        }
    }
}

internal static class EnvironmentCompatibility
{
    extension(Environment)
    {
        public static int ProcessId => System.Diagnostics.Process.GetCurrentProcess().Id;
    }
}

internal static class FileCompatibility
{
    extension(File)
    {
        public static void Move(string source, string destination, bool overwrite)
        {
            if (overwrite && File.Exists(destination)) File.Delete(destination);
            File.Move(source, destination);
        }

        public static Task WriteAllBytesAsync(string path, byte[] bytes) => Task.Run(() => File.WriteAllBytes(path, bytes));
    }
}

internal static class DateTimeCompatibility
{
    extension(DateTime)
    {
        public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}

internal static class ControlCompatibility
{
    extension(Control control)
    {
        /// <summary>Mono's Windows Forms has no per-control DPI: every control is at the 96 DPI of its layout.</summary>
        public int DeviceDpi => 96;
    }
}
