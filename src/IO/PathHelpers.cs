/*
 * Builds a FileInfo from a path and reads a file's text asynchronously.
 */
namespace QuaraNo.Common.IO;

public static class PathHelpers
{
    public static FileInfo FileInfo(string path) => new(path);

    public static Task<string> ReadAllTextAsync(this FileInfo file) => File.ReadAllTextAsync(file.FullName);
}
