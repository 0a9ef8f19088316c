// Stand-in for Gemstone.EnumExtensions, which no registry serves: only the members the parts call.
using System.ComponentModel;
using System.Reflection;

namespace Gemstone.EnumExtensions;

public static class EnumExtensions
{
    public static string GetFormattedName(this Enum value) => value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
}
