// Stand-in for Gemstone.IO, which no registry serves: only the members the parts call.
namespace Gemstone.IO;

public static class FilePath
{
    public static string GetAbsolutePath(string filePath) => Path.Combine(AppContext.BaseDirectory, filePath);
}
