// Stand-in for Gemstone.EnumExtensions, which no registry serves: only the members the parts call.
namespace Gemstone.EnumExtensions;

public static class EnumExtensions
{
    public static string GetFormattedName(this Enum value) => value.ToString();
}
