// Stand-in for Gemstone.Configuration, which no registry serves: the host sets the database connection string.
namespace Gemstone.Configuration;

public class Settings
{
    public static Settings Instance { get; } = new();

    public string ConnectionString { get; set; } = string.Empty;
}
