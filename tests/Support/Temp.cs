namespace Agenda.Tests;

internal static class Temp
{
    /// <summary>A new empty folder under the system's temporary folder.</summary>
    public static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "agenda-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
