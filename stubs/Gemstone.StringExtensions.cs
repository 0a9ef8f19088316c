// Stand-in for Gemstone.StringExtensions, which no registry serves: only the members the parts call.
namespace Gemstone.StringExtensions;

public static class StringExtensions
{
    public static string RemoveInvalidFileNameCharacters(this string value) => string.Concat(value.Where(character => !Path.GetInvalidFileNameChars().Contains(character)));
}
