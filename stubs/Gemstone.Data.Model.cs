// Stand-in for Gemstone.Data.Model, which no registry serves: a table named after T, one column per property,
// ID the generated key; the table is created when missing, and {0}-style values are bound as parameters.
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace Gemstone.Data.Model;

public class TableOperations<T> where T : class, new()
{
    private static readonly PropertyInfo[] s_properties = typeof(T).GetProperties();
    private static readonly PropertyInfo s_id = s_properties.First(property => property.Name == "ID");
    private static readonly PropertyInfo[] s_fields = s_properties.Where(property => property != s_id).ToArray();
    private static readonly string s_table = typeof(T).Name;
    private static readonly string s_columns = string.Join(", ", s_fields.Select(property => property.Name));
    private readonly SqliteConnection m_connection;

    public TableOperations(AdoDataConnection connection)
    {
        m_connection = connection.Connection;
        // This stub creates the table when it is missing, while the library's TableOperations maps
        // to a table that must already exist.
        Execute($"CREATE TABLE IF NOT EXISTS {s_table} (ID INTEGER PRIMARY KEY AUTOINCREMENT, {s_columns})", []);
    }

    public T NewRecord() => new();

    public IEnumerable<T> QueryRecords() => QueryRecordsWhere("1 = 1");

    public T? QueryRecordWhere(string filterExpression, params object[] parameters) => QueryRecordsWhere(filterExpression, parameters).FirstOrDefault();

    public IEnumerable<T> QueryRecordsWhere(string filterExpression, params object[] parameters)
    {
        using SqliteCommand command = CreateCommand($"SELECT * FROM {s_table} WHERE {Bind(filterExpression, parameters)} ORDER BY ID", parameters);
        using SqliteDataReader reader = command.ExecuteReader();
        List<T> records = [];

        while (reader.Read())
        {
            T record = new();

            foreach (PropertyInfo property in s_properties)
                property.SetValue(record, FromColumn(reader[property.Name], property.PropertyType));

            records.Add(record);
        }

        return records;
    }

    public void UpdateRecord(T record) => Execute($"UPDATE {s_table} SET {string.Join(", ", s_fields.Select((property, index) => $"{property.Name} = @p{index}"))} WHERE ID = @p{s_fields.Length}", [.. s_fields.Select(property => property.GetValue(record)), s_id.GetValue(record)]);

    public void AddNewOrUpdateRecord(T record)
    {
        if (Convert.ToInt64(s_id.GetValue(record)) > 0)
        {
            UpdateRecord(record);
            return;
        }

        Execute($"INSERT INTO {s_table} ({s_columns}) VALUES ({string.Join(", ", s_fields.Select((_, index) => $"@p{index}"))})", [.. s_fields.Select(property => property.GetValue(record))]);
        using SqliteCommand command = CreateCommand("SELECT last_insert_rowid()", []);
        s_id.SetValue(record, Convert.ChangeType(command.ExecuteScalar(), s_id.PropertyType));
    }

    private static string Bind(string filterExpression, object?[] parameters) => string.Format(filterExpression, parameters.Select((_, index) => (object)$"@p{index}").ToArray());

    private void Execute(string sql, object?[] parameters)
    {
        using SqliteCommand command = CreateCommand(sql, parameters);
        command.ExecuteNonQuery();
    }

    private SqliteCommand CreateCommand(string sql, object?[] parameters)
    {
        SqliteCommand command = new(sql, m_connection);

        // Guids are stored as text and times as UTC ticks, so equality and order hold in SQL.
        for (int index = 0; index < parameters.Length; index++)
            command.Parameters.AddWithValue($"@p{index}", parameters[index] switch { null => DBNull.Value, Guid guid => guid.ToString("D"), DateTime time => time.Ticks, object value => value });

        return command;
    }

    private static object? FromColumn(object value, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;

        return value is DBNull ? null
            : type == typeof(Guid) ? Guid.Parse((string)value)
            : type == typeof(DateTime) ? new DateTime((long)value, DateTimeKind.Utc)
            : Convert.ChangeType(value, type);
    }
}
