// Stand-in for the WinRT PDF renderer (Windows.Storage part), which this machine lacks.
// A StorageFile only remembers the path of an existing file.
namespace Windows.Storage;

public sealed class StorageFile
{
    private StorageFile(string path)
    {
        Path = path;
    }

    public string Path { get; }

    public static Task<StorageFile> GetFileFromPathAsync(string path) =>
        File.Exists(path)
            ? Task.FromResult(new StorageFile(System.IO.Path.GetFullPath(path)))
            : Task.FromException<StorageFile>(new FileNotFoundException("File not found.", path));
}
