// Stand-in for Gemstone.Timeseries.Adapters, which no registry serves: the adapter base a host loads, configures
// from its connection string, starts and listens to, and the attributes the parts carry.
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;
using Gemstone.Diagnostics;

namespace Gemstone.Timeseries.Adapters;

public abstract class AdapterBase
{
    public event EventHandler<EventArgs<MessageLevel, string>>? StatusMessage;
    public event EventHandler<EventArgs<MessageLevel, Exception>>? ProcessException;
    public event EventHandler<EventArgs<ICollection<IMeasurement>>>? NewMeasurements;

    public string Name { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public Dictionary<string, string> Settings { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    public virtual DataSet? DataSource { get; set; }
    public bool Initialized { get; set; }
    public virtual MeasurementKey[] InputMeasurementKeys { get; set; } = [];
    public virtual IMeasurement[] OutputMeasurements { get; set; } = [];

    public virtual string Status =>
        $"{"Name:",27} {Name}\n{"Initialized:",27} {Initialized}\n{"Input measurements:",27} {InputMeasurementKeys.Length}\n{"Output measurements:",27} {OutputMeasurements?.Length ?? 0}\n";

    public virtual void Initialize()
    {
        Settings = ParseKeyValuePairs(ConnectionString);

        foreach (PropertyInfo property in GetType().GetProperties())
        {
            if (property.GetCustomAttribute<ConnectionStringParameterAttribute>() is not { IgnoreWhenParsing: false })
                continue;

            if (Settings.TryGetValue(property.Name, out string? setting))
                property.SetValue(this, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(setting));
            else if (property.GetCustomAttribute<DefaultValueAttribute>() is { } defaultValue)
                property.SetValue(this, defaultValue.Value);
        }

        if (Settings.TryGetValue(nameof(InputMeasurementKeys), out string? inputs))
            InputMeasurementKeys = ParseInputMeasurementKeys(DataSource, true, inputs);

        if (Settings.TryGetValue(nameof(OutputMeasurements), out string? outputs))
            OutputMeasurements = ParseInputMeasurementKeys(DataSource, true, outputs).Select(key => (IMeasurement)new Measurement { Metadata = key.Metadata }).ToArray();
    }

    public virtual void Start()
    {
    }

    public virtual void Stop()
    {
    }

    public virtual void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
    }

    protected virtual void OnNewMeasurements(ICollection<IMeasurement> measurements) => NewMeasurements?.Invoke(this, new(measurements));

    protected void OnStatusMessage(MessageLevel level, string status) => StatusMessage?.Invoke(this, new(level, status));

    protected void OnProcessException(MessageLevel level, Exception exception) => ProcessException?.Invoke(this, new(level, exception));

    // "FILTER <table> WHERE <expression>", or ";"-separated measurement keys (SOURCE:N), signal IDs or point tags.
    public static MeasurementKey[] ParseInputMeasurementKeys(DataSet? dataSource, bool allowSelect, string value, string measurementTable = "ActiveMeasurements")
    {
        Match filter = Regex.Match(value.Trim(), @"^FILTER\s+(\w+)\s+WHERE\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        DataRow[] rows = (filter.Success ? dataSource?.Tables[filter.Groups[1].Value]?.Select(filter.Groups[2].Value) : dataSource?.Tables[measurementTable]?.Select()) ?? [];

        if (!filter.Success)
            rows = value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(token => rows.FirstOrDefault(row => new[] { "ID", "SignalID", "PointTag" }.Any(column => string.Equals(row[column].ToString(), token, StringComparison.OrdinalIgnoreCase))))
                .OfType<DataRow>().ToArray();

        return rows.Select(row => MeasurementKey.Register(Guid.Parse(row["SignalID"].ToString()!), row["ID"].ToString()!, row["PointTag"].ToString()!)).ToArray();
    }

    // Case-insensitive "key=value" pairs split at ";" outside braces; a value in braces loses its outer braces.
    internal static Dictionary<string, string> ParseKeyValuePairs(string connectionString)
    {
        Dictionary<string, string> settings = new(StringComparer.OrdinalIgnoreCase);
        int depth = 0, start = 0;

        for (int index = 0; index <= connectionString.Length; index++)
        {
            char character = index < connectionString.Length ? connectionString[index] : ';';
            depth += character == '{' ? 1 : character == '}' ? -1 : 0;

            if (character != ';' || depth > 0)
                continue;

            string[] pair = connectionString[start..index].Split('=', 2, StringSplitOptions.TrimEntries);
            start = index + 1;

            if (pair.Length == 2)
                settings[pair[0]] = pair[1].StartsWith('{') && pair[1].EndsWith('}') ? pair[1][1..^1].Trim() : pair[1];
        }

        return settings;
    }
}

public interface IEventType;

public enum ProtocolType { Subscriber }

public enum UIVisibility { Normal }

public enum Application { CentralSubscriber }

[AttributeUsage(AttributeTargets.Property)]
public sealed class ConnectionStringParameterAttribute : Attribute
{
    public bool IgnoreWhenParsing { get; set; }
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class AdapterCommandAttribute : Attribute
{
    /// <summary>
    /// This stub drops the description, while the library's attribute keeps it as a property.
    /// </summary>
    public AdapterCommandAttribute(string description)
    {
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class AdapterProtocolAttribute : Attribute
{
    /// <summary>
    /// The arguments are dropped here, while the library's attribute exposes them as properties.
    /// </summary>
    public AdapterProtocolAttribute(string acronym, string name, ProtocolType type, UIVisibility visibility, bool supportsConnectionTest, int loadOrder, Application application)
    {
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class UIAdapterProtocolAttribute(string acronym, string assemblyName, string resourceName) : Attribute
{
    public string Acronym { get; } = acronym;
    public string AssemblyName { get; } = assemblyName;
    public string ResourceName { get; } = resourceName;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class UIResourceAttribute(string assemblyName, string resourceName) : Attribute
{
    public string AssemblyName { get; } = assemblyName;
    public string ResourceName { get; } = resourceName;
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class EventTypeAttribute : Attribute
{
    public EventTypeAttribute(string name)
    {
    }
}
