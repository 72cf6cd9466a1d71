// Stand-in for the WinRT PDF renderer (Windows.Storage.Streams part), which this machine lacks.
// The in-memory stream is a MemoryStream, and AsStream hands out that same stream.
namespace Windows.Storage.Streams;

public sealed class InMemoryRandomAccessStream : IDisposable
{
    internal MemoryStream Data { get; } = new();

    public void Dispose() => Data.Dispose();
}

public static class WindowsRuntimeStreamExtensions
{
    public static Stream AsStream(this InMemoryRandomAccessStream stream) => stream.Data;
}
