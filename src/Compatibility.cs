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

internal static class Sha1Compatibility
{
    extension(SHA1)
    {
        public static byte[] HashData(byte[] data)
        {
            using var hash = SHA1.Create();
            return hash.ComputeHash(data);
        }
    }
}

internal static class EncodingCompatibility
{
    extension(System.Text.Encoding)
    {
        public static System.Text.Encoding Latin1 => System.Text.Encoding.GetEncoding(28591);
    }
}

internal static class StringCompatibility
{
    extension(string text)
    {
        public string[] Split(string separator, StringSplitOptions options = StringSplitOptions.None) =>
            text.Split(new[] { separator }, options);

        public string[] Split(string separator, int count, StringSplitOptions options = StringSplitOptions.None) =>
            text.Split(new[] { separator }, count, options);

        public string[] Split(char separator, StringSplitOptions options) => text.Split(new[] { separator }, options);
    }
}

internal static class DictionaryCompatibility
{
    extension<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
    {
        public bool Remove(TKey key, out TValue value) => dictionary.TryGetValue(key, out value) && dictionary.Remove(key);
    }

    extension<TKey, TValue>(IReadOnlyDictionary<TKey, TValue> dictionary)
    {
        public TValue GetValueOrDefault(TKey key, TValue defaultValue = default) =>
            dictionary.TryGetValue(key, out TValue value) ? value : defaultValue;
    }
}

internal static class TextBoxCompatibility
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> Placeholders = new();

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);

    extension(TextBox box)
    {
        /// <summary>The hint shown while the box is empty: on Windows the edit control's cue banner; Mono only keeps it.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out string text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value ?? "");
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                // EM_SETCUEBANNER, sent again whenever the control gets a new handle.
                void Send(object sender, EventArgs e) => SendMessage(box.Handle, 0x1501, IntPtr.Zero, value ?? "");
                if (box.IsHandleCreated) Send(box, EventArgs.Empty);
                box.HandleCreated += Send;
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>The builder of interpolated strings that net48 lacks (called by name in HearingTools).</summary>
    public struct DefaultInterpolatedStringHandler
    {
        private Text.StringBuilder builder;
        private readonly IFormatProvider provider;

        public DefaultInterpolatedStringHandler(int literalLength, int formattedCount) : this(literalLength, formattedCount, null) { }

        public DefaultInterpolatedStringHandler(int literalLength, int formattedCount, IFormatProvider provider)
        {
            builder = new Text.StringBuilder(literalLength + formattedCount * 11);
            this.provider = provider;
        }

        public void AppendLiteral(string value) => builder.Append(value);

        public void AppendFormatted<T>(T value) => AppendFormatted(value, 0, null);

        public void AppendFormatted<T>(T value, string format) => AppendFormatted(value, 0, format);

        public void AppendFormatted<T>(T value, int alignment) => AppendFormatted(value, alignment, null);

        public void AppendFormatted<T>(T value, int alignment, string format)
        {
            string text = value is IFormattable formattable ? formattable.ToString(format, provider) : value?.ToString();
            builder.Append(alignment < 0 ? (text ?? "").PadRight(-alignment) : (text ?? "").PadLeft(alignment));
        }

        public void AppendFormatted(string value) => builder.Append(value);

        public override string ToString() => builder.ToString();

        public string ToStringAndClear()
        {
            string text = builder.ToString();
            builder = null;
            return text;
        }
    }

    /// <summary>Array slices (array[a..b]) in net48: the compiler calls this member by name.</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            T[] slice = new T[length];
            Array.Copy(array, offset, slice, 0, length);
            return slice;
        }
    }
}
