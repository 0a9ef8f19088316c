// Stand-in for Gemstone.Data, which no registry serves: opens the SQLite database that Settings.Instance names.
using Gemstone.Configuration;
using Microsoft.Data.Sqlite;

namespace Gemstone.Data;

public sealed class AdoDataConnection : IDisposable
{
    public AdoDataConnection(Settings settings)
    {
        Connection = new SqliteConnection(settings.ConnectionString);
        Connection.Open();
    }

    internal SqliteConnection Connection { get; }

    public void Dispose() => Connection.Dispose();
}
