// Stand-in for Gemstone.ComponentModel.DataAnnotations, which no registry serves: only the members the parts call.
namespace Gemstone.ComponentModel.DataAnnotations;

[AttributeUsage(AttributeTargets.Property)]
public sealed class LabelAttribute : Attribute
{
    public LabelAttribute(string label)
    {
    }
}
